/*
 * Each test lays out upload and install folders under the working folder, runs UpgradeAll once or
 * twice, and checks the resulting files and the Trace text. The tests cover drivers, languages and
 * a zip package, plus staged folders and a self-extracting package that fail the signature check.
 * They also cover the environment scripts that a new application triggers.
 */
using System.IO.Compression;
using Dalvato.Go.Common.Helpers;

namespace Dalvato.Go.Upgrader.Tests;

public class UpgraderManagerTests : WorkingFolder
{
    private const string Upload = Televis + "/FileUpload";

    [Fact]
    public void DriversGoOnlineOrOfflineAsInstalled()
    {
        // An older copy in DriversOffline sends the new Old.dll offline, while Fresh.dll has no
        // offline copy and goes to Drivers.
        Write(GoBin + "/DriversOffline/Old.dll", "old");
        Directory.CreateDirectory(GoBin + "/Drivers");
        Write(Upload + "/Drivers/Old.dll", "new offline");
        Write(Upload + "/Drivers/Fresh.dll", "new online");

        new UpgraderManager().UpgradeAll();

        Assert.Equal("new online", File.ReadAllText(GoBin + "/Drivers/Fresh.dll"));
        Assert.Equal("new offline", File.ReadAllText(GoBin + "/DriversOffline/Old.dll"));
        Assert.False(File.Exists(GoBin + "/Drivers/Old.dll"));
        // The upload folder is emptied but must still exist, or GetFileSystemEntries would throw.
        Assert.Empty(Directory.GetFileSystemEntries(Upload + "/Drivers"));
    }

    [Fact]
    public void LanguagesAreCopied()
    {
        Directory.CreateDirectory(GoBin + "/Languages");
        Write(Upload + "/Languages/it.xml", "italiano");

        new UpgraderManager().UpgradeAll();

        Assert.Equal("italiano", File.ReadAllText(GoBin + "/Languages/it.xml"));
    }

    [Fact]
    public void ZipPackageIsCopiedIntoTheTelevisFolder()
    {
        // An app_offline.htm left in www is expected to be gone after the upgrade.
        Write(Televis + "/www/app_offline.htm");
        Directory.CreateDirectory(Upload + "/Application");
        // Two file entries and no directory entries, so exactly two unzip events are expected.
        using (var zip = ZipFile.Open(Upload + "/Application/package.zip", ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "bin/Core.dll", "www/index.html" })
            {
                using var entry = new StreamWriter(zip.CreateEntry(name).Open());
                entry.Write(name);
            }
        }

        var manager = new UpgraderManager();
        var unzipped = 0;
        manager.UnzipFiles += (_, _) => unzipped++;
        manager.UpgradeAll();

        Assert.Equal(2, unzipped);
        Assert.Equal("bin/Core.dll", File.ReadAllText(Televis + "/bin/Core.dll"));
        Assert.Equal("www/index.html", File.ReadAllText(Televis + "/www/index.html"));
        Assert.True(File.Exists(GoBin + "/JustUpgraded"));
        Assert.Empty(Directory.GetFileSystemEntries(Upload + "/Application"));
        Assert.Empty(Directory.GetFileSystemEntries(Upload + "/Temp"));
        Assert.False(File.Exists(Televis + "/www/app_offline.htm"));
    }

    [Fact]
    public void UnsignedApplicationFolderIsRefused()
    {
        // A text file named .exe fails the PE check. The whole staged application is then dropped,
        // TelevisService.exe never reaches bin, and the refused path is traced.
        var service = Write(Upload + "/Upgrader/Application/bin/TelevisService.exe", "unsigned");
        Write(Upload + "/Upgrader/Application/www/index.html");

        new UpgraderManager().UpgradeAll();

        Assert.False(File.Exists(Televis + "/bin/TelevisService.exe"));
        Assert.Empty(Directory.GetFileSystemEntries(Upload + "/Upgrader/Application"));
        Assert.Contains("The following files cannot be trusted.", Trace);
        Assert.Contains(service, Trace);
        Assert.Contains("Upgrade application has been aborted.", Trace);
    }

    [Fact]
    public void UnsignedSelfExtractingPackageIsNotRun()
    {
        // The package is an executable script that would create 'ran' if started; the signature
        // check rejects it first, as it is not a PE file.
        Write(Upload + "/Application/package.exe", "touch ran", executable: true);

        new UpgraderManager().UpgradeAll();

        Assert.False(File.Exists("ran"));
        Assert.Contains("package.exe: not a PE file.", Trace);
        Assert.Contains("No valid SFX application file to be updated.", Trace);
        Assert.Empty(Directory.GetFileSystemEntries(Upload + "/Application"));
    }

    [Fact]
    public void UnsignedServiceControllerIsRefused()
    {
        Write(Televis + "/ServiceController/ServiceController.exe", "production");
        // The staged controller is refused, and the installed one keeps its content.
        var waiting = Write(Upload + "/Upgrader/ServiceController/ServiceController.exe", "unsigned");

        new UpgraderManager().UpgradeAll();

        Assert.Equal("production", File.ReadAllText(Televis + "/ServiceController/ServiceController.exe"));
        Assert.Contains(waiting, Trace);
        Assert.Contains("Upgrade of Service Controller has been aborted.", Trace);
    }

    [Fact]
    public void Version10RunsTheEnvironmentScripts()
    {
        // A managed assembly whose product version reads 10.0 stands for the new TelevisService.exe.
        void WaitingVersion10Application()
        {
            Write(Upload + "/Upgrader/Application/www/index.html");
            // System.Runtime.dll from the running framework's folder is copied over the staged
            // TelevisService.exe.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, "System.Runtime.dll"),
                Write(Upload + "/Upgrader/Application/bin/TelevisService.exe"), overwrite: true);
        }

        // Scripts are looked up beside the running program, a folder shared by all tests, so it is
        // deleted in finally.
        var scripts = Path.Combine(FileSystemHelper.ApplicationFolder, "Scripts");
        try
        {
            Write(Path.Combine(scripts, "InstallAspNet.ps1"), "Write-Output 'aspnet line'");
            // A bare string in a script is pipeline output too, so it reaches the trace just like
            // Write-Output.
            Write(Path.Combine(scripts, "RemoveBlockOnPort80TCP.ps1"), "'firewall line'");
            // The batch file's exit code decides the ARR message, and 0 counts as success.
            Write(Path.Combine(scripts, "EnableArrReverseProxy.bat"), "exit 0");
            WaitingVersion10Application();

            new UpgraderManager().UpgradeAll();

            Assert.Contains("aspnet line", Trace);
            Assert.Contains("firewall line", Trace);
            Assert.Contains("ARR successfully enabled.", Trace);
            // No EWS script is written, and no message about one is expected.
            Assert.DoesNotContain("EWS enabling script", Trace);

            // For the second run, a missing firewall script must give a not-found message, and
            // exit code 3 must appear in the ARR failure message.
            File.Delete(Path.Combine(scripts, "RemoveBlockOnPort80TCP.ps1"));
            Write(Path.Combine(scripts, "EnableArrReverseProxy.bat"), "exit 3");
            // The application is staged again so the second run also finds a waiting version.
            WaitingVersion10Application();

            new UpgraderManager().UpgradeAll();

            Assert.Contains("Firewall block removing script not found.", Trace);
            Assert.Contains("Couldn't enable ARR. Exit code: '3'", Trace);
        }
        finally
        {
            Directory.Delete(scripts, recursive: true);
        }
    }
}
