using System.IO;
using System.Linq;

namespace CommonUtils.OsFiles
{
    /// <summary>
    /// Answers from the real file system; files are listed through the given DirectoryInfoWrapper.
    /// </summary>
    public class FileSystem : FileSystemInterface
    {
        // ========== PRIVATE INSTANCE FIELDS ========== //
        private DirectoryInfoWrapper m_directoryInfo;

        // ========== PUBLIC INSTANCE CONSTRUCTORS ========== //
        public FileSystem(DirectoryInfoWrapper directoryInfo)
        {
            m_directoryInfo = directoryInfo;
        }

        // ========== PUBLIC INSTANCE METHODS ========== //
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption)
        {
            return m_directoryInfo.GetFiles(path, searchPattern, searchOption);
        }
    }

    /// <summary>
    /// Wraps System.IO's DirectoryInfo: lists the full paths of the files under a folder.
    /// </summary>
    public class DirectoryInfoWrapper
    {
        // ========== PUBLIC INSTANCE METHODS ========== //
        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return new DirectoryInfo(path).GetFiles(searchPattern, searchOption).Select(file => file.FullName).ToArray();
        }
    }
}
