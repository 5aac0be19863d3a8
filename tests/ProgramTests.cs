/*
 * Runs the built uploader as a separate process against the local storage emulator, feeding it
 * JSON request files in a queue folder, then checks the blobs, their content type and cache
 * header, and which local files remain. Each test instance copies the build output into a fresh
 * temporary folder in the constructor and deletes that folder in Dispose. A random container name
 * keeps tests apart. Start rewrites the copied config's loop setting before launching, and Run
 * launches with loop off and waits for the process to exit.
 */
using System.Diagnostics;
using System.Text.Json;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Xunit;

namespace BlobUploader.Tests
{
    // Runs the built program as a user does, against Azurite (see azurite.sh), and reads the blobs back.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Swaps tests/bin for src/bin, so both projects must build to the same configuration and
        /// framework subfolder: for example, .../tests/bin/Debug/net8.0/ becomes
        /// .../src/bin/Debug/net8.0/.
        /// </summary>
        static readonly string built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin"));
        /// <summary>
        /// The development storage connection string points at the emulator's default account,
        /// which is the "devstoreaccount1" named in every request.
        /// </summary>
        static readonly BlobServiceClient service = new BlobServiceClient("UseDevelopmentStorage=true");

        readonly string work = Directory.CreateTempSubdirectory("blobuploader").FullName;
        /// <summary>
        /// The "N" format gives 32 lowercase hex digits, and the leading "c" makes the name start
        /// with a letter, which container names require.
        /// </summary>
        readonly string container = "c" + Guid.NewGuid().ToString("N");

        string Queue => Path.Combine(work, "queue");

        // The program and its shipped config go into this test's working folder, with the queue folder beside them.
        public ProgramTests()
        {
            foreach (var file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(work, Path.GetFileName(file)));
            Directory.CreateDirectory(Queue);
        }

        public void Dispose() => Directory.Delete(work, true);

        Process Start(string loop, string args = "")
        {
            var config = Path.Combine(work, "BlobUploader.dll.config");
            // Only the exact text "loop" value="true" is replaced. If the shipped config spells it
            // any other way, the program keeps its own setting.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"loop\" value=\"true\"", $"\"loop\" value=\"{loop}\""));
            // Standard output is redirected so KeepsPollingWhileLoopIsTrue can read the program's
            // progress lines.
            return Process.Start(new ProcessStartInfo("dotnet", "BlobUploader.dll " + args) { WorkingDirectory = work, RedirectStandardOutput = true });
        }

        void Run(string args = "")
        {
            var process = Start("false", args);
            Assert.True(process.WaitForExit(60000));
        }

        string Request(string name, string source, string container, string folder, bool delAfterUpload = false)
        {
            var path = Path.Combine(Queue, name + ".txt");
            // The anonymous type's property names are serialized as written, in PascalCase, and
            // these are the keys the program reads.
            File.WriteAllText(path, JsonSerializer.Serialize(new { Source = source, StorageAccount = "devstoreaccount1", Container = container, Folder = folder, DelAfterUpload = delAfterUpload }));
            return path;
        }

        string Source(string name, string text)
        {
            var path = Path.Combine(work, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void UploadsEachRequestWithItsContentTypeAndRemovesIt()
        {
            var text = Source("a.txt", "some text");
            var html = Source("b.html", "<p>a page</p>");
            // The second request targets a second container and keeps its source, so both the
            // container handling and the DelAfterUpload flag are covered.
            var requests = new[] { Request("r1", text, container, "docs/a.txt", true), Request("r2", html, container + "x", "site/b.html") };

            Run();

            foreach (var (blobContainer, folder, content, type) in new[] { (container, "docs/a.txt", "some text", "text/plain"), (container + "x", "site/b.html", "<p>a page</p>", "text/html") })
            {
                var blob = service.GetBlobContainerClient(blobContainer).GetBlobClient(folder);
                Assert.Equal(content, blob.DownloadContent().Value.Content.ToString());
                BlobProperties properties = blob.GetProperties();
                Assert.Equal(type, properties.ContentType);
                Assert.Equal("no-cache", properties.CacheControl);
            }
            Assert.All(requests, r => Assert.False(File.Exists(r)));
            // The text source is gone because its request set DelAfterUpload, while the html
            // source stays.
            Assert.False(File.Exists(text));
            Assert.True(File.Exists(html));
        }

        [Fact]
        public void DropsARequestWhoseSourceIsGone()
        {
            var request = Request("r", Path.Combine(work, "gone.txt"), container, "gone.txt");

            Run();

            Assert.False(File.Exists(request));
            // The container is never created for a request whose source file is missing.
            Assert.False(service.GetBlobContainerClient(container).Exists());
        }

        [Fact]
        public void LeavesTheQueueAloneWhilePaused()
        {
            // An empty "~pause.txt" in the queue makes the program skip the queue and log that it
            // is paused.
            File.WriteAllText(Path.Combine(Queue, "~pause.txt"), "");
            var request = Request("r", Source("a.txt", "some text"), container, "a.txt");

            Run();

            Assert.True(File.Exists(request));
            Assert.Contains("Queue paused", File.ReadAllText(Path.Combine(work, "BlobUploader.log")));
        }

        [Fact]
        public void PutsAFailedRequestBackForAnotherTry()
        {
            var request = Path.Combine(Queue, "r.txt");
            File.WriteAllText(request, "not JSON");

            Run();

            // A request that cannot be parsed is written back with its content unchanged.
            Assert.Equal("not JSON", File.ReadAllText(request));
        }

        [Fact]
        public void KeepsPollingWhileLoopIsTrue()
        {
            var process = Start("true");
            try
            {
                // ReadLine blocks until the program prints. The first "No Files To Send" shows a
                // poll has passed before the request appears.
                Assert.Equal("No Files To Send", process.StandardOutput.ReadLine());
                Request("r", Source("a.txt", "some text"), container, "a.txt");
                Assert.StartsWith("Sending: 1/1", process.StandardOutput.ReadLine());
                // The next empty-queue line means the upload has finished, so the blob can be
                // read.
                Assert.Equal("No Files To Send", process.StandardOutput.ReadLine());
                Assert.Equal("some text", service.GetBlobContainerClient(container).GetBlobClient("a.txt").DownloadContent().Value.Content.ToString());
            }
            finally
            {
                // With loop on, the program never exits by itself.
                process.Kill();
            }
        }

        [Fact]
        public void UpdateMimeTypeSetsTheContentTypeOfEveryBlobInHeNational()
        {
            // This container name is fixed and shared between runs, so the blobs sit under this
            // test's random prefix.
            var heNational = service.GetBlobContainerClient("he-national");
            heNational.CreateIfNotExists();
            var page = heNational.GetBlobClient(container + "/page.html");
            var style = heNational.GetBlobClient(container + "/style.css");
            foreach (var blob in new[] { page, style })
                blob.Upload(BinaryData.FromString("x"), new BlobUploadOptions { HttpHeaders = new BlobHttpHeaders { ContentType = "application/octet-stream" } });

            Run("UpdateMimeType");

            foreach (var (blob, type) in new[] { (page, "text/html"), (style, "text/css") })
            {
                BlobProperties properties = blob.GetProperties();
                Assert.Equal(type, properties.ContentType);
                Assert.Equal("no-cache", properties.CacheControl);
            }
        }
    }
}
