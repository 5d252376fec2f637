namespace Misadex.IntegrationHub.Models
{
    /// <summary>
    /// Announces a file stored in a bucket.
    /// </summary>
    public record PayloadFileMetadata(string BucketName, string FileName)
    {
        public const string PayloadType = "FileMetadata";
    }
}
