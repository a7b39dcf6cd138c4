// Replacement for _3S.CoDeSys.Utilities (LongPath, LongPathFile, LongPathDirectory), which no
// registry serves: the members that the setup calls, handed on to System.IO.
using System.Collections.Generic;
using System.IO;

namespace _3S.CoDeSys.Utilities
{
    public static class LongPath
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static bool IsPathRooted(string path)
        {
            return Path.IsPathRooted(path);
        }
    }

    public static class LongPathFile
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static FileStream Open(string path, FileMode mode)
        {
            return File.Open(path, mode);
        }

        /// <summary>
        /// The two flags are accepted as the callers pass them; here they change nothing.
        /// </summary>
        public static void Delete(string path, bool removeReadOnly, bool ignoreErrors)
        {
            File.Delete(path);
        }
    }

    public static class LongPathDirectory
    {
        public static bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates missing parents too; the two flags are accepted as the callers pass them.
        /// </summary>
        public static void CreateDirectory(string path, bool recursive, bool ignoreErrors)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Only recursive is honoured; a directory link is removed as a link.
        /// </summary>
        public static void Delete(string path, bool recursive, bool removeReadOnly, bool ignoreErrors, bool wait)
        {
            Directory.Delete(path, recursive);
        }

        public static string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern ?? "*", searchOption);
        }

        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern ?? "*", searchOption);
        }

        public static IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.EnumerateDirectories(path, searchPattern ?? "*", searchOption);
        }

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.EnumerateFiles(path, searchPattern ?? "*", searchOption);
        }
    }
}
