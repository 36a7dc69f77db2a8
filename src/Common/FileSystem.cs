using System;
using System.IO;
using System.Text;

namespace Common.FileSystemUtilities
{
    /// <summary>
    /// Folder helpers for the target repository.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// Names are compared as the file system does: without case on Windows only.
        /// </summary>
        private static readonly StringComparison _nameComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// Deletes the folder and all under it. Errors propagate.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            DeleteDirectory(path, null);
        }

        /// <summary>
        /// Deletes all under the folder, clearing read-only and hidden attributes first. The entry
        /// named saveName directly in the folder is kept, and the folder with it; with a null
        /// saveName the folder goes too. Errors propagate.
        /// </summary>
        public static void DeleteDirectory(string path, string saveName)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            ClearAttributes(directory);
            foreach (FileSystemInfo entry in directory.GetFileSystemInfos())
            {
                if (saveName != null && string.Equals(entry.Name, saveName, _nameComparison))
                {
                    continue;
                }

                DirectoryInfo subDirectory = entry as DirectoryInfo;
                if (subDirectory != null)
                {
                    DeleteDirectory(subDirectory.FullName, null);
                }
                else
                {
                    entry.Attributes = FileAttributes.Normal;
                    entry.Delete();
                }
            }

            if (saveName == null)
            {
                directory.Delete();
            }
        }

        private static void ClearAttributes(FileSystemInfo entry)
        {
            entry.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
        }

        /// <summary>
        /// Returns path relative to the folder basePath, or path itself when the two share no root.
        /// </summary>
        public static string MakePathRelative(string basePath, string path)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string[] baseParts = Path.GetFullPath(basePath).Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] pathParts = Path.GetFullPath(path).Split(separators, StringSplitOptions.RemoveEmptyEntries);

            int common = 0;
            while (common < baseParts.Length && common < pathParts.Length &&
                   string.Equals(baseParts[common], pathParts[common], _nameComparison))
            {
                common++;
            }

            if (common == 0 && Path.DirectorySeparatorChar == '\\')
            {
                return path;
            }

            StringBuilder relative = new StringBuilder();
            for (int i = common; i < baseParts.Length; i++)
            {
                relative.Append("..").Append(Path.DirectorySeparatorChar);
            }
            relative.Append(string.Join(Path.DirectorySeparatorChar.ToString(), pathParts, common, pathParts.Length - common));
            return relative.ToString();
        }
    }
}
