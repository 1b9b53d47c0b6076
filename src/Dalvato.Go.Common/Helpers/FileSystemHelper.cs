using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvato.Go.Common.Helpers
{
    public static class FileSystemHelper
    {
        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string ApplicationFolder => AppContext.BaseDirectory;

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Raises a flag by creating an empty file.
        /// </summary>
        public static void FileSemaphoreOn(string path)
        {
            EnsureExists(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Array.Empty<byte>());
        }

        public static void SetFileReadWrite(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Deletes everything inside the folder, and the folder itself when removeRootFolder is set.
        /// A missing folder is left as it is.
        /// </summary>
        public static void CleanFolder(string folder, bool removeRootFolder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            if (removeRootFolder)
            {
                Directory.Delete(folder, recursive: true);
                return;
            }

            foreach (var file in Directory.GetFiles(folder))
            {
                SetFileReadWrite(file);
                File.Delete(file);
            }

            foreach (var subFolder in Directory.GetDirectories(folder))
            {
                Directory.Delete(subFolder, recursive: true);
            }
        }

        /// <summary>
        /// Copies every file below source into the same place below target, overwriting. The callback is
        /// told of each target file, with the exception when its copy failed. Returns the number copied.
        /// </summary>
        public static int RecursiveCopyFiles(string source, string target, Action<string, Exception> onFileCopied = null)
        {
            var count = 0;

            foreach (var sourceFile in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var targetFile = Path.Combine(target, Path.GetRelativePath(source, sourceFile));

                try
                {
                    EnsureExists(Path.GetDirectoryName(targetFile));
                    SetFileReadWrite(targetFile);
                    File.Copy(sourceFile, targetFile, overwrite: true);
                    count++;
                    onFileCopied?.Invoke(targetFile, null);
                }
                catch (Exception exc)
                {
                    onFileCopied?.Invoke(targetFile, exc);
                }
            }

            return count;
        }

        /// <summary>
        /// Makes the folder anew, empty, and returns it.
        /// </summary>
        public static string BrandNewFolder(string folder)
        {
            CleanFolder(folder, removeRootFolder: true);
            EnsureExists(folder);
            return folder;
        }

        public static void EnsureExists(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Deletes a file, or cleans a folder; never throws.
        /// </summary>
        public static void SafeDelete(string path, bool removeRootFolder)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    CleanFolder(path, removeRootFolder);
                }
                else if (File.Exists(path))
                {
                    SetFileReadWrite(path);
                    File.Delete(path);
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        public static void SafeDeleteFolder(string folder)
        {
            SafeDelete(folder, removeRootFolder: true);
        }

        /// <summary>
        /// Adds every file below the folder that matches the pattern to the set.
        /// </summary>
        public static void CollectFiles(string folder, ISet<string> set, string pattern)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            set.UnionWith(Directory.GetFiles(folder, pattern, SearchOption.AllDirectories));
        }
    }
}
