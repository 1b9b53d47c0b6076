/*
 * Runs the upgrader's entry point with extra lines appended to the shipped legacy list and checks
 * which listed items it deletes. The application-folder DLL and the whole OldTools folder must go,
 * while the commented Kept.dll and the BackendFolder entry stay.
 */
using Dalvato.Go.Common.Helpers;

namespace Dalvato.Go.Upgrader.Tests;

public class LegacyCleanerTests : WorkingFolder
{
    [Fact]
    public void ListedEntriesAreDeletedAtLaunch()
    {
        var list = Path.Combine(FileSystemHelper.ApplicationFolder, "LegacyFiles.txt");
        // The list lives in the shared application folder, so its shipped text is restored in
        // finally.
        var shipped = File.ReadAllText(list);
        var legacy = Path.Combine(FileSystemHelper.ApplicationFolder, "Legacy-" + Path.GetFileName(Folder) + ".dll");
        try
        {
            File.WriteAllText(list, shipped + $"\nApplicationFolderCommon: {Path.GetFileName(legacy)}\n"
                + "UpgraderFolder: OldTools\nUpgraderFolder: Missing.dll\n# UpgraderFolder: Kept.dll\nBackendFolder: Old.dll\n");
            Write(legacy);
            Write(Televis + "/FileUpload/Upgrader/OldTools/tool.exe");
            Write(Televis + "/FileUpload/Upgrader/Kept.dll");
            Write(Televis + "/bin/Old.dll");
            // Without this file the ServiceController stub throws for TelevisService.
            Write("TelevisService.service", "Running");

            Assert.Equal(0, typeof(Upgrader).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));

            Assert.False(File.Exists(legacy));
            Assert.False(Directory.Exists(Televis + "/FileUpload/Upgrader/OldTools"));
            Assert.True(File.Exists(Televis + "/FileUpload/Upgrader/Kept.dll"));
            Assert.True(File.Exists(Televis + "/bin/Old.dll"));
        }
        finally
        {
            File.WriteAllText(list, shipped);
            File.Delete(legacy);
        }
    }
}
