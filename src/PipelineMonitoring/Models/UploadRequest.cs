/*
 * Defines the JSON request that names a local file to upload, its blob target, and whether to
 * delete it afterwards.
 */
namespace BlobUploader.Models
{
    class UploadRequest
    {
        public string Source { get; set; }
        public string StorageAccount { get; set; }
        public string Container { get; set; }
        public string Folder { get; set; }
        public bool DelAfterUpload { get; set; }
    }
}
