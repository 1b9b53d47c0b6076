/*
 * Extracts every entry of a zip archive under a folder, overwriting existing files. It raises
 * ZipManagerEvtHandler once per entry, directory entries included, so a subscriber can count them.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Dalvato.Utils.ZipManager
{
    public class ZipManager
    {
        /// <summary>
        /// Raised once per extracted entry.
        /// </summary>
        public event EventHandler ZipManagerEvtHandler;

        public void UnZipFile(string zipFile, string folder)
        {
            using var archive = ZipFile.OpenRead(zipFile);

            foreach (var entry in archive.Entries)
            {
                var target = Path.Combine(folder, entry.FullName);

                // An entry with an empty Name is a directory entry, its full name ending in a
                // slash.
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    // Parent folders are made here because an archive need not list its directory
                    // entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, overwrite: true);
                }

                ZipManagerEvtHandler?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
