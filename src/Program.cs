/*
 * Polls a configured root folder for .txt request files, each holding JSON that names a local
 * source file, a blob container and a blob name, and uploads that file to Azure Blob Storage. A
 * request is claimed by renaming it to .INPROGRESS, deleted after the blob is confirmed, and
 * renamed back on error so a later pass retries it. Main repeats the pass every second while the
 * "loop" setting is "true", and a "~pause.txt" file in the root stops a pass. The argument
 * "UpdateMimeType" instead rewrites the content type and cache headers of every blob in one fixed
 * container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Configuration;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Newtonsoft.Json;
using log4net;
using BlobUploader.Models;
using MimeMapping;


namespace BlobUploader
{
    class Program
    {

        private static readonly ILog log = LogManager.GetLogger("DefaultAppender");
        /// <summary>
        /// Read once when the type is initialised and shared by the upload pass and UpdateMimeType.
        /// </summary>
        private static readonly string connectionString = ConfigurationManager.AppSettings["connectionString"];
        static void Main(string[] args)
        {
            // Must run before any logging, or log calls go unconfigured.
            log4net.Config.XmlConfigurator.Configure();
            if (args.Length > 0 && args[0] == "UpdateMimeType")
            {
                UpdateMimeType(args);
                return;
            }
            // The do-while runs one pass even when "loop" is not "true", and the one-second sleep
            // comes before every pass, including the first.
            do
            {
                Thread.Sleep(1000);
                UploadToBlobStorage();
            }
            while (ConfigurationManager.AppSettings.Get("loop").ToLower() == "true");
        }

        static void UploadToBlobStorage()
        {

            log.Info("Started process");


            // Kept across files in one pass, so consecutive requests for the same container reuse
            // one client; requests for A, A, B build the client twice.
            BlobContainerClient blobcontainer = null;

            var ROOT_FOLDER = ConfigurationManager.AppSettings["root"];

            log.Info("Root folder is " + ROOT_FOLDER);


            // Ensures the folder exists so GetFiles below does not throw on a fresh install.
            Directory.CreateDirectory(ROOT_FOLDER);

            string[] extensions = { ".txt" };

            log.Info("Extensions: " + string.Join(",", extensions));

            // A snapshot: files that arrive during the pass wait for the next pass.
            List<string> allFiles = Directory.GetFiles(ROOT_FOLDER, "*.txt").ToList();

            log.Info(string.Format("Files in queue: {0}", allFiles.Count));


            foreach (var file in allFiles)
            {

                // For example "job1.txt" becomes "job1.INPROGRESS".
                var inProgressFile = Path.ChangeExtension(file, ".INPROGRESS");

                var bError = false;

                try
                {
                    

                    // Checked before every file, so creating the pause file mid-pass stops the
                    // remaining files.
                    if (File.Exists(Path.Combine(ROOT_FOLDER, "~pause.txt")))
                    {

                        log.Info("Queue paused");
                        break;

                    }
                    else if (!File.Exists(file))
                    {
                        // The file may have been removed since the snapshot was taken.
                        continue;
                    }



                    //rename file to Inprogress

                    if (!renameFile(file, inProgressFile))
                    {
                        // An unclaimed file stays as .txt for a later pass.
                        continue;
                    }

                    log.Info("Request File = " + inProgressFile);


                    string JSon = File.ReadAllText(inProgressFile);
                    UploadRequest request = JsonConvert.DeserializeObject<UploadRequest>(JSon);

                    // IndexOf gives a 1-based position, so the third of five files logs "3/5".
                    log.Info(string.Format("Sending: {0}/{1}: {2}", (allFiles.IndexOf(file) + 1), allFiles.Count, request.Source));

                    Console.WriteLine(string.Format("Sending: {0}/{1}: {2}", (allFiles.IndexOf(file) + 1), allFiles.Count, request.Source));




                    // A request whose source file is missing is discarded, not retried.
                    if (File.Exists(request.Source))
                    {

                        log.Info("Request Source = " + request.Source);
                        log.Info("Request StorageAccount = " + request.StorageAccount);
                        log.Info("Request Container = " + request.Container);
                        log.Info("Request Folder = " + request.Folder);
                        log.Info(string.Format("Request DelAfterUpload = {0}", request.DelAfterUpload));

                            if (blobcontainer == null || blobcontainer.Name != request.Container)
                            {
                                log.Info("Creating container = " + request.Container);

                                blobcontainer = new BlobContainerClient(connectionString, request.Container);

                                blobcontainer.CreateIfNotExists();

                            }

                            log.Info("Getting blob reference");


                            // Folder is used as the whole blob name, for example "reports/a.pdf",
                            // not as a prefix.
                            var blob = blobcontainer.GetBlobClient(request.Folder);

                            bool Uploaded = false;

                            log.Info("Uploading file into blob");
                            // overwrite: true replaces any existing blob of that name instead of
                            // throwing.
                            blob.Upload(request.Source, overwrite: true);

                            // get proper mime type based on the file extension
                            var contenttype = MimeMapping.MimeUtility.GetMimeMapping(request.Source);

                            var headers = new BlobHttpHeaders
                            {
                                ContentType = contenttype,
                                CacheControl = "no-cache"
                            };
                            // Set in a separate call after the upload; it replaces every HTTP
                            // header of the blob, so any not given here are cleared.
                            blob.SetHttpHeaders(headers);

                            if (blob.Exists())
                            {
                                Uploaded = true;
                            }

                            if (Uploaded)
                            {
                                if (request.DelAfterUpload)
                                {
                                    log.Info("Deleting source file " + request.Source);
                                    DeleteFile(request.Source);
                                }

                                log.Info("Deleting request file " + inProgressFile);
                                // Removing the request marks it done; a failed delete is ignored.
                                DeleteFile(inProgressFile);

                        
                                continue;
                            }
                            else
                            {
                                // Marks the request for renaming back to .txt below.
                                bError = true;
                            }


                    }
                    else
                    {
                        // The request cannot succeed without its source, so only the claimed file
                        // is removed.
                        log.Info("Deleting reredundant file " + inProgressFile);
                        DeleteFile(inProgressFile);
                        continue;
                    }





                }
                catch (Exception ex)
                {

                    // Only the message is logged; the request is restored below for a retry.
                    bError = true;
                    log.Info("Error: " + ex.Message);

                }


                // For example "job1.INPROGRESS" goes back to "job1.txt".
                if (bError)
                {
                    //if any error occurs revert back to original name for reprocessing

                    if (!renameFile(inProgressFile, file))
                    {
                        continue;
                    }
                }


            }

            // Printed after every pass, even when the pass was stopped by the pause file.
            Console.WriteLine("No Files To Send");
            log.Info("No Files To Send");
        }


        /// <summary>
        /// Swallows any exception and reports it as false.
        /// </summary>
        private static bool DeleteFile(string fileToDelete)
        {
            try
            {
                File.Delete(fileToDelete);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Renames by copying and then deleting. The copy throws, giving false, when the target
        /// already exists; if the delete fails, both files remain and false is returned.
        /// </summary>
        private static bool renameFile(string file, string newFileName)
        {
            try
            {

                File.Copy(file, newFileName);

                if (!File.Exists(newFileName))
                {
                    return false;
                }

                if (!DeleteFile(file))
                {
                    return false;
                }

                return true;


            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recomputes headers for existing blobs from their names without downloading any content.
        /// </summary>
        private static void UpdateMimeType(string[] args)
        {

            var container = new BlobContainerClient(connectionString, "he-national");

            container.CreateIfNotExists();

            foreach (BlobItem blob in container.GetBlobs())
            {
                var blobReference = container.GetBlobClient(blob.Name);

                // The type comes from the last path segment, for example "c.pdf" from "a/b/c.pdf".
                var filename = Path.GetFileName(blob.Name);

                var headers = new BlobHttpHeaders
                {
                    ContentType = MimeMapping.MimeUtility.GetMimeMapping(filename),
                    CacheControl = "no-cache"
                };
                blobReference.SetHttpHeaders(headers);
            }
        }

    
    }
}
