/*
 * Declares existence checks for files and folders and a file listing filtered by search pattern
 * and depth.
 */
using System.IO;

namespace CommonUtils.OsFiles
{
    public interface FileSystemInterface
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);
        string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption);
    }
}
