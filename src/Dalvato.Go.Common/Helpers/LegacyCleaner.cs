/*
 * Removes leftover files and folders named in a list file kept beside the running program. Each
 * public method passes its own name as the key, plus a base folder, to Clean. Clean rereads the
 * whole list on every call and deletes the entries under that key, resolved against the base
 * folder. Entries already gone are skipped, so a second run finds nothing to do.
 */
using System.IO;
using Dalvato.Go.Trace;

namespace Dalvato.Go.Common.Helpers
{
    /// <summary>
    /// Deletes the obsolete files and folders that earlier versions left, as listed in LegacyFiles.txt
    /// beside the program: one "Key: relative path" entry a line, the key naming the method.
    /// </summary>
    public static class LegacyCleaner
    {
        private const string ListFileName = "LegacyFiles.txt";

        public static void ApplicationFolderCommon()
        {
            Clean(nameof(ApplicationFolderCommon), FileSystemHelper.ApplicationFolder);
        }

        public static void UpgraderFolder()
        {
            Clean(nameof(UpgraderFolder), Path.Combine(Paths.FileUploadDirectoryBase, "Upgrader"));
        }

        public static void BackendFolder()
        {
            Clean(nameof(BackendFolder), Paths.BackendFolder);
        }

        public static void FrontendFolder()
        {
            Clean(nameof(FrontendFolder), Paths.FrontendFolder);
        }

        private static void Clean(string key, string folder)
        {
            var listFile = Path.Combine(FileSystemHelper.ApplicationFolder, ListFileName);
            if (!File.Exists(listFile))
            {
                // Without the list nothing is removed; the caller sees only this warning.
                Tracer.Trace(TraceLevel.Warning, ListFileName + " not found: no legacy files removed.");
                return;
            }

            foreach (var line in File.ReadAllLines(listFile))
            {
                var entry = line.Trim();
                var separator = entry.IndexOf(':');
                // Blank lines, '#' comments, lines without a colon and other keys are skipped. The
                // key matches ignoring case, so 'upgraderfolder: X' counts for UpgraderFolder.
                if (entry.Length == 0 || entry.StartsWith("#") || separator < 0 || !entry[..separator].Trim().EqualsInvariant(key))
                {
                    continue;
                }

                // Everything after the first colon is the relative path, so 'UpgraderFolder:
                // OldTools' gives FileUploadDirectoryBase\Upgrader\OldTools.
                var path = Path.Combine(folder, entry[(separator + 1)..].Trim());
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    continue;
                }

                FileSystemHelper.SafeDelete(path, removeRootFolder: true);
                Tracer.Trace(TraceLevel.Info, "Legacy item removed: " + path);
            }
        }
    }
}
