using System;
using System.Collections.Generic;
using System.IO;

namespace SoftwareUnitSetupCommonActions.Util
{
    public static class DirectoryUtil
    {
        /// <summary>
        /// Copies the directory; files named in topLevelFileFilter are left out of its top level only.
        /// </summary>
        public static bool CopyDirectory(string source, string target, bool recursive, List<string> topLevelFileFilter)
        {
            try
            {
                Directory.CreateDirectory(target);
                foreach (var file in Directory.GetFiles(source))
                {
                    var name = Path.GetFileName(file);
                    if (topLevelFileFilter == null || !topLevelFileFilter.Contains(name))
                    {
                        File.Copy(file, Path.Combine(target, name), true);
                    }
                }
                if (recursive)
                {
                    foreach (var dir in Directory.GetDirectories(source))
                    {
                        if (!CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)), true, null))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Out("Copy directory {0} to {1} failed: {2}", source, target, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A directory link is removed as a link and its target left alone.
        /// </summary>
        public static bool DeleteDirectory(string path, bool recursive)
        {
            try
            {
                var isLink = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
                Directory.Delete(path, recursive && !isLink);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Out("Delete directory {0} failed: {1}", path, ex.Message);
                return false;
            }
        }

        public static void RemoveFilesReadOnlyAttribute(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            }
        }
    }
}
