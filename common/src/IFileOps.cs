using System.IO;

namespace common
{
    /// <summary>
    /// Seam over System.IO so file access can be substituted; FileOps forwards each member
    /// directly.
    /// </summary>
    public interface IFileOps
    {
        /// <summary>
        /// Make a copy of the source file to the destination file path, overwritting existing file if present
        /// </summary>
        /// <param name="sourceFileName">The source file to copy</param>
        /// <param name="destinationFileName">The destination file</param>
        void Copy(string sourceFileName, string destinationFileName);
        DirectoryInfo CreateDirectory(string path);
        bool Exists(string path);
        string[] GetFiles(string path, string searchPattern);
    }
}
