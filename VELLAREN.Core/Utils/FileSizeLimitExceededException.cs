namespace VELLAREN.Core.Utils
{
    /// <summary>A file is larger than the limit (both in bytes).</summary>
    public class FileSizeLimitExceededException : Exception
    {
        public FileSizeLimitExceededException(string filePath, long fileSizeLimit, long fileSize)
            : base($"File \"{filePath}\" is {fileSize} bytes, the limit is {fileSizeLimit}")
        {
            FileSizeLimit = fileSizeLimit;
            FileSize = fileSize;
        }

        public long FileSizeLimit { get; }
        public long FileSize { get; }
    }
}
