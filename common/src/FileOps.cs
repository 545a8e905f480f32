using System.IO;

namespace common
{
    /// <summary>
    /// Members are virtual so a subclass can replace single file operations.
    /// </summary>
    public class FileOps : IFileOps
    {
        /// <summary>
        /// Make a copy of the source file to the destination file path, overwritting existing file if present
        /// </summary>
        /// <param name="sourceFileName">The source file to copy</param>
        /// <param name="destinationFileName">The destination file</param>
        public virtual void Copy(string sourceFileName, string destinationFileName)
        {
            // Passing true overwrites an existing destination instead of throwing.
            File.Copy(sourceFileName, destinationFileName, true);
        }

        public virtual DirectoryInfo CreateDirectory(string path)
        {
            // Succeeds without error when the directory already exists.
            return Directory.CreateDirectory(path);
        }

        public virtual bool Exists(string path)
        {
            // Returns false for directories and for null or invalid paths instead of throwing.
            return File.Exists(path);
        }

        public virtual string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
    }
}
