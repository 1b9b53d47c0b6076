/*
 * Applies an uploaded upgrade package to the installed application. UpgradeAll installs drivers
 * and languages, then the application itself, then the service controller, then empties the upload
 * locations. The application is tried first as a v9+ layout that is already unpacked. If that path
 * declines, it falls back to a signed self-extracting executable, and then to the first zip.
 * Progress is reported through UpgraderEvent, and unzip notifications from the zip manager are
 * forwarded through UnzipFiles. Most steps catch and trace their own exceptions, so a failing step
 * usually lets the later ones run.
 */
using System.ServiceProcess;
using Dalvato.Utils.ZipManager;
using Dalvato.Go.Common;
using Dalvato.Go.Common.DataTypes;
using Dalvato.Go.Common.Encryption;
using Dalvato.Go.Common.Helpers;
using Dalvato.Go.Trace;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TraceLevel = Dalvato.Go.Trace.TraceLevel;

namespace Dalvato.Go.Upgrader
{
    /// <summary>
    /// Each instance owns one zip manager whose events stay subscribed for the life of the
    /// instance; UpgradeAll is the only public entry point.
    /// </summary>
    public class UpgraderManager
    {
        /// <summary>
        /// Files reported as copied whose names end with one of these extensions are deleted right
        /// after the copy. The match is case-sensitive, so "x.PDB" is kept.
        /// </summary>
        private static readonly string[] FileExtensionToIgnore = new string[]{".pdb"};

        /// <summary>
        /// Only the zip fallback path uses this; its events are relayed to UnzipFiles.
        /// </summary>
        private readonly ZipManager _zipManager;

        /// <summary>
        /// The handler is attached here so that every unzip raised during UnzipFile reaches
        /// subscribers of UnzipFiles.
        /// </summary>
        public UpgraderManager()
        {
            _zipManager = new ZipManager();
            _zipManager.ZipManagerEvtHandler += OnZipManagerEventHandler;
        }

        /// <summary>
        /// UpgradeApplication catches its own exceptions, so the offline page is still removed and
        /// EndUpgradeAll is still raised after a failed upgrade.
        /// </summary>
        public void UpgradeAll()
        {
            UpgradeApplication();
            RemoveAppOfflineFile();
            OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.EndUpgradeAll));
        }

        /// <summary>
        /// Raised with the zip manager's original sender and arguments, through
        /// OnZipManagerEventHandler and OnUnzipFileEvent.
        /// </summary>
        public event EventHandler? UnzipFiles;

        /// <summary>
        /// Subscribers receive a fresh object as sender on every call, so they must rely on the
        /// event type in the arguments and not on the sender.
        /// </summary>
        public event EventHandler<UpgraderEventArgs>? UpgraderEvent;

        /// <summary>
        /// Environment.Is64BitOperatingSystem reports the OS and not the process, so a 32-bit
        /// process on 64-bit Windows still gives false here.
        /// </summary>
        private bool IsWin32Machine => !Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Copies only the top-level files of sourceFolder into destinationFolder and returns how
        /// many succeeded out of how many were found. For example, three source files with one
        /// locked target give (2, 3). A missing or empty path gives (0, 0), which callers report as
        /// "nothing to update".
        /// </summary>
        private static (int copiedCount, int totalCount) UpgradeFiles(string sourceFolder, string destinationFolder, bool overwrite)
        {
            // The null-or-empty checks and the existence check below let callers pass upload
            // folders that may not exist without an exception being thrown.
            if (string.IsNullOrEmpty(sourceFolder) || string.IsNullOrEmpty(destinationFolder))
            {
                return (0, 0);
            }
            if (Directory.Exists(sourceFolder) == false)
            {
                return (0, 0);
            }
            DirectoryInfo directory = new DirectoryInfo(sourceFolder);
            // GetFiles without a search option does not descend into subfolders, so nested files
            // are never counted or copied.
            FileInfo[] files = directory.GetFiles();
            int copied = 0;
            foreach (FileInfo file in files)
            {
                // Ensure file is writable
                string destinationFilePath = Path.Combine(destinationFolder, file.Name);

                // The try is per file, so one failing copy is traced and the loop moves on; the
                // failure shows up as the gap between copiedCount and totalCount.
                try
                {
                    FileSystemHelper.SetFileReadWrite(destinationFilePath);
                    File.Copy(file.FullName, destinationFilePath, overwrite);
                    copied++;
                }
                catch(Exception exc)
                {
                    Tracer.Trace(TraceLevel.Error, $"Error while copying/moving {file.FullName} to {destinationFilePath}.", exc);
                }
            }

            // totalCount is the number of source files found, not the number of destination files.
            return (copied, files.Length);
        }

        /// <summary>
        /// Empties the upload, temporary and v9+ staging folders but keeps the folders themselves.
        /// It runs last in UpgradeApplication, so files left behind by an early return in any
        /// upgrade path are cleared here.
        /// </summary>
        private void CleanUpUpgradeLocations()
        {
            FileSystemHelper.CleanFolder(Folder.UpgradeApplication, removeRootFolder: false);
            FileSystemHelper.CleanFolder(Folder.UpgradeDrivers, removeRootFolder: false);
            FileSystemHelper.CleanFolder(Folder.UpgradeLanguages, removeRootFolder: false);
            FileSystemHelper.CleanFolder(Folder.UpgradeTemporary, removeRootFolder: false);
            FileSystemHelper.CleanFolder(Paths.UpgradingApplicationFolder, removeRootFolder: false);
        }

        /// <summary>
        /// Stops the web application pool, copies the unpacked v9+ package over the install folder,
        /// runs the legacy cleaners, and restarts the pool in finally. Exceptions are not caught
        /// here: they pass through UpgradeApplicationDirectoryVersion9OrLater to
        /// UpgradeApplication. There the service controller upgrade and the final cleanup are
        /// skipped.
        /// </summary>
        private void CopyApplicationFiles()
        {
            try
            {
                var upgradeDataDir = Paths.UpgradingApplicationFolder;

                WebSiteHelper.StopApplicationPool("TelevisGoIIS");

                // Clear frontend things
                string publicPath = Path.Combine(upgradeDataDir, "www", "ClientApp", "public");
                // The installed public folder is emptied only when the package carries top-level
                // files for it, so a package without frontend assets keeps the current ones.
                if (Directory.Exists(publicPath) && Directory.GetFiles(publicPath).Any())
                {
                    FileSystemHelper.CleanFolder(Paths.ClientAppPublicFolder, removeRootFolder: false);
                    Tracer.Trace(TraceLevel.Verbose, "> ClientApp public folder has been cleaned.");
                }

                // Move files from the upgrade data dir to the app's dir (including custom setup)
                var targetDir = Paths.TelevisFolder;
                // The callback raises a progress event for each file and deletes ignored
                // extensions; the returned count is only traced.
                int count = FileSystemHelper.RecursiveCopyFiles(upgradeDataDir, targetDir, OnFileCopiedAction);

                Tracer.Trace(TraceLevel.Verbose, $"> {count} files have been moved to {targetDir}");

                // Clear old stuffs
                LegacyCleaner.BackendFolder();
                LegacyCleaner.FrontendFolder();
            }
            finally
            {
                // In finally, so the pool is restarted even when the copy or the cleaners throw.
                WebSiteHelper.StartApplicationPool("TelevisGoIIS");
            }
        }

        /// <summary>
        /// Runs the optional ARR batch script; a missing script is only traced. Every failure,
        /// including one from reading the file, is caught and traced, so the upgrade never stops
        /// here.
        /// </summary>
        private void EnvironmentEnableArrReverseProxy()
        {
            try
            {
                var scriptFileName = Path.Combine(FileSystemHelper.ApplicationFolder, "Scripts", "EnableArrReverseProxy.bat");
                if (File.Exists(scriptFileName) == false)
                {
                    Tracer.Trace(TraceLevel.Info, "[Environment Setup] ARR enabling script not found.");
                    return;
                }

                Tracer.Trace(TraceLevel.Info, "[Environment Setup] Start execution of ARR enabling script.");

                // Run the command
                string command = File.ReadAllText(scriptFileName).Trim();
                Tracer.Trace(TraceLevel.Verbose, $"[Environment Setup] Command = '{command}'");
                // The whole script text, trimmed, is passed as one command string. It is not run
                // as a batch file line by line.
                int? result = ProcessAsUser.RunCommand(command);

                // A null result is not 0, so it takes the warning branch and prints an empty exit
                // code ("Exit code: ''").
                if (result == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "[Environment Setup] ARR successfully enabled.");
                }
                else
                {
                    Tracer.Trace(TraceLevel.Warning, $"[Environment Setup] Couldn't enable ARR. Exit code: '{result}'");
                }
            }
            catch (Exception exc)
            {
                Tracer.Trace(TraceLevel.Error, "[Environment Setup] Error while trying to enable ARR. Exception.", exc);
            }
        }

        /// <summary>
        /// Same pattern as the other PowerShell steps: skip with a trace when the script is absent,
        /// otherwise run it and log its output. Exceptions are caught and traced.
        /// </summary>
        private void EnvironmentInstallAspNet()
        {
            var scriptFileName = Path.Combine(FileSystemHelper.ApplicationFolder, "Scripts", "InstallAspNet.ps1");
            if (File.Exists(scriptFileName) == false)
            {
                Tracer.Trace(TraceLevel.Info, "[Environment Setup] ASP.Net enabling script not found.");
                return;
            }

            try
            {
                Tracer.Trace(TraceLevel.Info, "[Environment Setup] Start execution of ASP.Net enabling script.");

                // Each output line is echoed to the console as it arrives and collected into a
                // single Verbose trace written after the run. If Run throws, the collected output
                // is not traced.
                var output = "[Environment Setup] Output:" + "\n";
                PowerShellHelper.Run(File.ReadAllText(scriptFileName), line =>
                {
                    output += line + "\n";
                    Console.WriteLine(line);
                });

                Tracer.Trace(TraceLevel.Verbose, output);
            }
            catch (Exception exc)
            {
                Tracer.Trace(TraceLevel.Error, "[Environment Setup] Error while trying to execute the ASP.Net enabling script.", exc);
            }
        }

        /// <summary>
        /// Runs only for targets from 10.2 upward (see EnvironmentSetup); it follows the same skip,
        /// run and trace pattern as the ASP.NET step.
        /// </summary>
        private void EnvironmentInstallEwsPrerequisites()
        {
            var scriptFileName = Path.Combine(FileSystemHelper.ApplicationFolder, "Scripts", "InstallEwsPrerequisites.ps1");
            if (File.Exists(scriptFileName) == false)
            {
                Tracer.Trace(TraceLevel.Info, "[Environment Setup] EWS enabling script not found.");
                return;
            }

            try
            {
                Tracer.Trace(TraceLevel.Info,
                    "[Environment Setup] Start execution of EWS enabling script.");

                var output = "[Environment Setup] Output:" + "\n";
                PowerShellHelper.Run(File.ReadAllText(scriptFileName), line =>
                {
                    output += line + "\n";
                    Console.WriteLine(line);
                });

                Tracer.Trace(TraceLevel.Verbose, output);
            }
            catch (Exception exc)
            {
                Tracer.Trace(TraceLevel.Error,
                    "[Environment Setup] Error while trying to execute the EWS enabling script.", exc);
            }
        }

        /// <summary>
        /// Runs for every target of major version 10 or more, before the ARR step.
        /// </summary>
        private void EnvironmentRemoveFirewallBlock()
        {
            var scriptFileName = Path.Combine(FileSystemHelper.ApplicationFolder, "Scripts", "RemoveBlockOnPort80TCP.ps1");
            if (File.Exists(scriptFileName) == false)
            {
                Tracer.Trace(TraceLevel.Info, "[Environment Setup] Firewall block removing script not found.");
                return;
            }

            try
            {
                Tracer.Trace(TraceLevel.Info, "[Environment Setup] Start execution of Firewall block removing enabling script.");

                var output = "[Environment Setup] Output:" + "\n";
                PowerShellHelper.Run(File.ReadAllText(scriptFileName), line =>
                {
                    output += line + "\n";
                    Console.WriteLine(line);
                });

                Tracer.Trace(TraceLevel.Verbose, output);
            }
            catch (Exception exc)
            {
                Tracer.Trace(TraceLevel.Error, "[Environment Setup] Error while trying to execute Firewall block removing enabling script.", exc);
            }
        }

        /// <summary>
        /// Chooses the environment scripts from the target product version and separates each step
        /// in the trace with an 80-dash line. The ASP.NET step always runs. Major 10 or later adds
        /// the firewall and ARR steps.
        /// </summary>
        private void EnvironmentSetup(FileVersionInfo targetVersionInfo)
        {
            Tracer.Trace(TraceLevel.Info, $"");

            Tracer.Trace(TraceLevel.Info, $"[Environment Setup] {StringHelper.Multiply("-", 80)}");
            EnvironmentInstallAspNet();

            if (targetVersionInfo.ProductMajorPart >= 10)
            {
                Tracer.Trace(TraceLevel.Info, $"[Environment Setup] {StringHelper.Multiply("-", 80)}");
                EnvironmentRemoveFirewallBlock();

                Tracer.Trace(TraceLevel.Info, $"[Environment Setup] {StringHelper.Multiply("-", 80)}");
                EnvironmentEnableArrReverseProxy();

                // Inside the major >= 10 branch this means 10.2 or later. For example, 10.1 skips
                // the EWS step, while 10.3 and 11.0 both run it.
                if (targetVersionInfo.ProductMajorPart > 10 || targetVersionInfo.ProductMinorPart >= 2)
                {
                    Tracer.Trace(TraceLevel.Info, $"[Environment Setup] {StringHelper.Multiply("-", 80)}");
                    EnvironmentInstallEwsPrerequisites();
                }
            }

            Tracer.Trace(TraceLevel.Info, $"[Environment Setup] {StringHelper.Multiply("-", 80)}");
            Tracer.Trace(TraceLevel.Info, $"");
        }

        /// <summary>
        /// Inside mimickingRootFolder, moves every file from Drivers into DriversOffline when a
        /// file of the same name exists in mimickedRootFolder\DriversOffline. For example, if the
        /// installed DriversOffline holds A and B and the package Drivers holds A and C, then A is
        /// moved, C stays online and B is ignored.
        /// </summary>
        private void MimicOfflineDriversStructure(string mimickingRootFolder, string mimickedRootFolder)
        {
            var onlineDriversFolder = Path.Combine(mimickingRootFolder, "Drivers");
            var offlineDriversFolder = Path.Combine(mimickingRootFolder, "DriversOffline");

            // The package's DriversOffline is prepared before the moves, so it holds only the
            // drivers moved by this call.
            FileSystemHelper.BrandNewFolder(offlineDriversFolder);
            var driversOfflineSubFolder = Path.Combine(mimickedRootFolder, "DriversOffline");

            // Makes sure the installed offline folder exists, so that GetFiles has a folder to
            // list on a first install.
            FileSystemHelper.EnsureExists(driversOfflineSubFolder);
            foreach (var driverOfflineFileName in Directory.GetFiles(driversOfflineSubFolder))
            {
                try
                {
                    var driverFileName = new FileInfo(driverOfflineFileName).Name;
                    var driverOnlineFilePath = Path.Combine(onlineDriversFolder, driverFileName);

                    if (File.Exists(driverOnlineFilePath) == false)
                    {
                        // GO does not reference the driver online, perhaps the offline driver is obsolete
                        continue;
                    }

                    // Each move has its own try, so one driver that cannot be moved is traced and
                    // the rest are still processed.
                    var driverTargetOfflineFilePath = Path.Combine(offlineDriversFolder, driverFileName);

                    // Move the file from online... to offline sub-folder
                    File.Move(driverOnlineFilePath, driverTargetOfflineFilePath);
                    Tracer.Trace(TraceLevel.Info, $"> Driver file {driverFileName} is being updated as an offline driver.");
                }
                catch (Exception exc)
                {
                    Tracer.Trace(TraceLevel.Error, $"> Error while trying to move {driverOfflineFileName} to {offlineDriversFolder}.", exc);
                }
            }
        }

        /// <summary>
        /// Callback for RecursiveCopyFiles. On success it raises UpgradeApplicationInProgress with
        /// the file name and deletes the path if its extension is ignored. On failure it only
        /// traces the exception, and the copy goes on with the next file.
        /// </summary>
        private void OnFileCopiedAction(string filePath, Exception? exception)
        {
            if (exception == null)
            {
                var fileName = Path.GetFileName(filePath);

                var args = new UpgraderEventArgs(UpgraderEventType.UpgradeApplicationInProgress, fileName);
                OnUpgradeEvent(args);

                // The progress event is raised before the deletion, so listeners also see files
                // that are removed straight away.
                foreach (var extension in FileExtensionToIgnore)
                {
                    if (fileName.EndsWith(extension))
                    {
                        FileSystemHelper.SafeDelete(filePath, removeRootFolder: false);
                    }
                }
                return;
            }

            Tracer.Trace(TraceLevel.Error, $"> An error occurred while copying: {filePath}.", exception);
        }

        /// <summary>
        /// The sender is passed through unchanged, unlike OnUpgradeEvent.
        /// </summary>
        private void OnUnzipFileEvent(object? sender, EventArgs e)
        {
            UnzipFiles?.Invoke(sender, e);
        }

        private void OnUpgradeEvent(UpgraderEventArgs args)
        {
            UpgraderEvent?.Invoke(new object(), args);
        }

        /// <summary>
        /// The subscription target set in the constructor; it only relays.
        /// </summary>
        private void OnZipManagerEventHandler(object? sender, EventArgs e)
        {
            OnUnzipFileEvent(sender, e);
        }

        /// <summary>
        /// Deleting this page brings the frontend back online. It runs after every upgrade,
        /// successful or not.
        /// </summary>
        private void RemoveAppOfflineFile()
        {
            string appOfflineHtmPath = Path.Combine(Paths.FrontendFolder, "app_offline.htm");

            FileSystemHelper.SafeDelete(appOfflineHtmPath, removeRootFolder: false);
        }

        /// <summary>
        /// Drivers and languages are handled first and catch their own errors. The v9+ application
        /// path is tried before the older paths, and it returns false on every skip or rejection,
        /// which sends control to the v8 path. An exception that escapes here skips the service
        /// controller and the final cleanup.
        /// </summary>
        private void UpgradeApplication()
        {
            try
            {
                UpgradeDrivers();
                UpgradeLanguages();
                // Both the "nothing to do" case and the rejected cases of the v9+ path fall
                // through to the v8-and-earlier path.
                if (!UpgradeApplicationDirectoryVersion9OrLater())
                {
                    UpgradeApplicationDirectoryVersion8OrEarlier();
                }

                UpgradeServiceController();
                // Delete all temporary files 
                CleanUpUpgradeLocations();
            }
            catch (Exception exc)
            {
                Tracer.Trace(TraceLevel.Error, "Error while upgrading the application.", exc);
            }
        }

        /// <summary>
        /// Copy files into running directory according to the given package file.
        /// the given package is not an executable one, so there is not signature check.
        /// </summary>
        private void UpgradeApplicationDirectoryOldWay()
        {
            try
            {
                // Use first zip file found
                string[] sourceFileFound = Directory.Exists(Folder.UpgradeApplication) ? Directory.GetFileSystemEntries(Folder.UpgradeApplication, "*.zip") : [];
                if (sourceFileFound.Length == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "> No valid application file to be updated.");
                    return;
                }

                // Source file
                string applicationFile = sourceFileFound[0];
                
                // Destination folder
                string upgradeDataPath = Folder.UpgradeTemporary;
                string destinationFolder = Paths.TelevisFolder;
                
                // Unzip into tmp directory
                FileSystemHelper.BrandNewFolder(upgradeDataPath);
                // Unzip progress reaches UnzipFiles through the handler attached in the
                // constructor.
                _zipManager.UnZipFile(applicationFile, upgradeDataPath);
                
                // Mimic offline driver: Driver folder => offline folder and inverse
                MimicOfflineDriversStructure(Path.Combine(upgradeDataPath, "bin"), Folder.BaseGoBin);
                // Copy files from TMP to destination
                int copiedFilesNumber = FileSystemHelper.RecursiveCopyFiles(upgradeDataPath, destinationFolder);
                // This copy passes no callback, so no progress events are raised and ignored
                // extensions such as .pdb are not deleted on this path.
                Tracer.Trace(TraceLevel.Verbose, $"> {copiedFilesNumber} files have been copied in {destinationFolder}");

                // The temporary folder itself is kept for later upgrades; only its contents go.
                FileSystemHelper.CleanFolder(upgradeDataPath, removeRootFolder: false);

                // Create file semaphore to indicate the recent upgrade
                FileSystemHelper.FileSemaphoreOn(FileSystemHelper.Combine(Folder.BaseGoBin, "JustUpgraded"));

            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, this, $"{ex} - {ex.Message}\n{ex.StackTrace}");
            }


        }

        /// <summary>
        /// Handles a self-extracting package. It picks the first .exe in the upload folder that
        /// passes the X509 signature check, deletes the others, and runs it in the temporary
        /// folder. It then checks that the extracted files include the service executable and, when
        /// required, that all are signed, and copies them to the install folder. When no .exe is
        /// trusted it falls back to the zip path. EndUpgradeApplication is raised in finally,
        /// whatever the outcome.
        /// </summary>
        private void UpgradeApplicationDirectoryVersion8OrEarlier()
        {
            try
            {
                // Get an SFX filename
                string[] sourceStaticFileFound = Directory.Exists(Folder.UpgradeApplication)
                    ? Directory.GetFileSystemEntries(Folder.UpgradeApplication, "*.exe")
                    : [];

                // FirstOrDefault stops at the first file that passes, so the later candidates are
                // never checked; their order is whatever the file system returns.
                var electedFile = sourceStaticFileFound
                    .FirstOrDefault(fileName =>
                        DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(fileName,
                            msg => Tracer.Trace(TraceLevel.Verbose, msg))
                    );

                if (electedFile == null)
                {
                    Tracer.Trace(TraceLevel.Info, "> No valid SFX application file to be updated.");
                    UpgradeApplicationDirectoryOldWay();
                    return;
                }

                // Every other .exe, including those never checked, is deleted so it cannot be
                // picked by a later run.
                foreach (var filtered in sourceStaticFileFound.Where(c => c != electedFile))
                {
                    FileSystemHelper.SafeDelete(filtered, removeRootFolder: false);
                }

                // The destination folder
                var workingDirectory = FileSystemHelper.BrandNewFolder(Folder.UpgradeTemporary);

                // Rename the source file to allow it to be executed
                var sourceFile = Path.Combine(workingDirectory, Path.GetFileName(electedFile));

                // The chosen file is moved, not copied, so it leaves the upload folder even if the
                // extraction later fails.
                File.Move(electedFile, sourceFile);

                using Process? process = Process.Start(new ProcessStartInfo(sourceFile)
                {
                    Arguments = "-Y",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDirectory
                });

                // Process.Start can return null when no new process is started; that case is
                // traced and the upgrade stops.
                if (process == null)
                {
                    Tracer.Trace(TraceLevel.Error, "> Error while applying the upgrade. Couldn't start the process.");
                    return;
                }

                // The redirected output is drained so that a long file list cannot fill the pipe and block the extractor.
                process.BeginOutputReadLine();

                // After five minutes the extractor and its child processes are killed and nothing
                // is copied. The working folder is emptied later by CleanUpUpgradeLocations.
                var maxDuration = TimeSpan.FromMinutes(5.0);
                if (!process.WaitForExit(maxDuration))
                {
                    Tracer.Trace(TraceLevel.Error, $"> Error while applying the upgrade. The process hasn't exited after {maxDuration}.");
                    process.Kill(entireProcessTree: true);
                    return;
                }

                if (process.ExitCode != 0)
                {
                    Tracer.Trace(TraceLevel.Error, $"> Error while applying the upgrade. Exit code: {process.ExitCode}");
                    return;
                }

                // The extractor is deleted first, so the .exe scan below sees only the extracted
                // files.
                FileSystemHelper.SafeDelete(sourceFile, removeRootFolder: false);

                Set<string> executableFileList = new();

                FileSystemHelper.CollectFiles(workingDirectory, executableFileList, "*.exe");

                // A package counts as the v9 layout only when it has an Application subfolder and
                // an executable whose name contains "Upgrader.exe". The match is a substring, so a
                // name such as "MyUpgrader.exe" also counts.
                bool isVersion9OrLater =
                    Directory.Exists(Path.Combine(workingDirectory, "Application")) &&
                    executableFileList.Any(fileName => fileName.ContainsInvariant("Upgrader.exe"));

                // At least one extracted executable must contain the service executable's name;
                // otherwise the package is rejected before any file is copied.
                if (!executableFileList.Any(fileName => fileName.ContainsInvariant("TelevisService.exe")))
                {
                    Tracer.Trace(TraceLevel.Warning, "> No viable executable file found in the upgrade. Wrong upgrade package?");
                    return;
                }

                // The v9 layout always has its executables and libraries checked; older layouts
                // are checked only when the global flag is set. The .dll files are added to the
                // same collection as the .exe files.
                if (DigitalSignatureVerification.AlsoCheckExeAndDllSignaturesDuringUpgrade || isVersion9OrLater)
                {
                    FileSystemHelper.CollectFiles(workingDirectory, executableFileList, "*.dll");

                    bool hasIssue = false;
                    // Every file is checked before deciding, so all untrusted files are traced,
                    // not only the first.
                    foreach (var executableFile in executableFileList)
                    {
                        if (!DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(executableFile,
                                msg => Tracer.Trace(TraceLevel.Verbose, msg)))
                        {
                            Tracer.Trace(TraceLevel.Warning, $"> '{executableFile}' file can't be trusted.");
                            hasIssue = true;
                        }
                    }

                    if (hasIssue)
                    {
                        Tracer.Trace(TraceLevel.Error, "> Untrusted upgrade package. Exiting without upgrading.");
                        return;
                    }
                }

                var sourceFolder = workingDirectory;

                // In the v9 layout the application files sit under Application, so the copy and
                // the driver mimicking start from there.
                if (isVersion9OrLater)
                {
                    sourceFolder = Path.Combine(workingDirectory, "Application");
                    Tracer.Trace(TraceLevel.Verbose, "> Upgrade package version in 9 or higher.");
                }

                // The destination folder
                var destinationFolder = Paths.TelevisFolder;

                // Must run before the copy, so that drivers already installed as offline are moved
                // into the package's DriversOffline and land there.
                MimicOfflineDriversStructure(Path.Combine(sourceFolder, "bin"), Folder.BaseGoBin);

                // Important: Recursive copy only, no delete. Otherwise extra files like dll.config... which do not appear in the archive, would be removed.
                int copiedFilesNumber = FileSystemHelper.RecursiveCopyFiles(sourceFolder, destinationFolder, OnFileCopiedAction);
                Tracer.Trace(TraceLevel.Verbose, $"> {copiedFilesNumber} files have been copied in {destinationFolder}");

                // The working folder is emptied only on success; the early returns leave it for
                // CleanUpUpgradeLocations.
                FileSystemHelper.CleanFolder(workingDirectory, removeRootFolder: false);

                // Create file semaphore to indicate the recent upgrade
                FileSystemHelper.FileSemaphoreOn(FileSystemHelper.Combine(Folder.BaseGoBin, "JustUpgraded"));

            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, this, $"{ex} - {ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                // When finished: the event stops the upgrade message on the view...
                OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.EndUpgradeApplication));
            }
        }

        /// <summary>
        /// Handles a v9+ package that is already unpacked in the upgrading folder. It returns true
        /// only when the files were copied. Every rejection after the folder exists also empties
        /// that folder, so a rejected package is not picked up again. When no folder exists it
        /// returns false and leaves everything as it is.
        /// </summary>
        private bool UpgradeApplicationDirectoryVersion9OrLater()
        {
            // Raised before any check, so StartUpgradeApplication is sent even when this path
            // declines and the v8 path takes over.
            OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.StartUpgradeApplication));

            // The source folder
            string upgradingApplicationFolder = Paths.UpgradingApplicationFolder;

            // Has the upgrade process really an application to be updated?
            if(!Directory.Exists(upgradingApplicationFolder))
            {
                Tracer.Trace(TraceLevel.Verbose, $"> No v9+ application to update has been found.");
                return false;
            }

            // The target version is read from the service executable in the package's bin; the
            // version decides both the 32-bit rejection and the environment scripts.
            FileVersionInfo? targetVersionInfo = AssemblyHelper.GetAssemblyVersion(Path.Combine(Paths.UpgradingApplicationFolder, "bin", "TelevisService.exe"));
            if (targetVersionInfo == null)
            {
                Tracer.Trace(TraceLevel.Error, $"> Cannot identify target application version. Application upgrade has been skipped.");
                FileSystemHelper.CleanFolder(upgradingApplicationFolder, removeRootFolder: false);
                return false;
            }

            // For example, a 10.0 package on a 32-bit OS is rejected here, while a 9.x package on
            // the same machine continues.
            if (IsWin32Machine && targetVersionInfo.ProductMajorPart >= 10)
            {
                Tracer.Trace(TraceLevel.Error, $"> Cannot upgrade to version 10 or later on a Win32 machine. Application upgrade has been skipped.");
                FileSystemHelper.CleanFolder(upgradingApplicationFolder, removeRootFolder: false);
                return false;
            }

            var binPath = Path.Combine(upgradingApplicationFolder, "bin");
            var wwwPath = Path.Combine(upgradingApplicationFolder, "www");

            // Only top-level files count, so a bin or www folder that holds subfolders alone is
            // treated as empty and the package is dropped.
            bool isBinEmpty = Directory.Exists(binPath) == false || Directory.GetFiles(binPath).Length == 0;
            bool isWwwEmpty = Directory.Exists(wwwPath) == false || Directory.GetFiles(wwwPath).Length == 0;

            if (isBinEmpty || isWwwEmpty)
            {
                Tracer.Trace(TraceLevel.Verbose, $"> No files to update in the v9+ application.");
                FileSystemHelper.CleanFolder(upgradingApplicationFolder, removeRootFolder: false);
                return false;
            }

            // The environment scripts run before the signature check below, so they run even for a
            // package that is then rejected.
            EnvironmentSetup(targetVersionInfo);


            // Before the transfer, check the digital signature of exe and dll during upgrade
            var untrustedFileList = Paths.GetDalvatoDllAndExe(upgradingApplicationFolder)
                .Where(fileName => !DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(fileName))
                .ToList();

            // Any untrusted file aborts the whole package; all offending names are traced first.
            if (untrustedFileList.Any())
            {
                Tracer.Trace(TraceLevel.Error, $"The following files cannot be trusted.");
                foreach (var file in untrustedFileList)
                    Tracer.Trace(TraceLevel.Verbose, "\t" + file);

                Tracer.Trace(TraceLevel.Error, $"Upgrade application has been aborted.");
                FileSystemHelper.CleanFolder(upgradingApplicationFolder, removeRootFolder: false);
                return false;
            }

            // Copy files of the new version
            CopyApplicationFiles();

            //Delete all temporary file 
            FileSystemHelper.CleanFolder(upgradingApplicationFolder, removeRootFolder: false);

            // True tells UpgradeApplication that the v8-and-earlier path must not run.
            return true;
        }

        /// <summary>
        /// Sorts the uploaded drivers into online and offline ones and installs both groups. Loose
        /// files in the upload root are moved into a Drivers subfolder.
        /// MimicOfflineDriversStructure then moves those already installed as offline into
        /// DriversOffline. Both subfolders are copied over the installed driver folders and deleted
        /// in finally, so the uploaded drivers are used up even when the copy fails.
        /// </summary>
        private void UpgradeDrivers()
        {
            var onlineDriversFolder = Path.Combine(Folder.UpgradeDrivers, "Drivers");
            var offlineDriversFolder = Path.Combine(Folder.UpgradeDrivers, "DriversOffline");

            try
            {
                OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.UpgradeDriver));

                // Both subfolders are prepared before the loop; GetFiles lists only files, so the
                // subfolders are never moved into themselves.
                FileSystemHelper.BrandNewFolder(onlineDriversFolder);
                FileSystemHelper.BrandNewFolder(offlineDriversFolder);

                // Move files from to the target (online) driver folder
                foreach (var driverFilePath in Directory.GetFiles(Folder.UpgradeDrivers))
                {
                    // Per-file try: a driver that cannot be moved is traced, and it is left out of
                    // the later copy.
                    try
                    {
                        var driverFileName = new FileInfo(driverFilePath).Name;
                        var driverTargetFilePath = Path.Combine(onlineDriversFolder, driverFileName);
                        File.Move(driverFilePath, driverTargetFilePath);
                    }
                    catch (Exception exc)
                    {
                        Tracer.Trace(TraceLevel.Error,
                            "> Error while trying to move " + driverFilePath +
                            " into the (online) Drivers sub-folder in the UpgradeDrivers folder.", exc);
                    }
                }

                // The upload root is the mimicking root here, so its Drivers subfolder is the same
                // onlineDriversFolder filled above.
                MimicOfflineDriversStructure(Folder.UpgradeDrivers, Folder.BaseGoBin);
                // Copy files from upgrade location to the real location (online drivers)
                var result = UpgradeFiles(onlineDriversFolder, Folder.GoOnlineDeviceDrivers, overwrite: true);

                // totalCount is 0 both when no driver was uploaded and when the folder is missing;
                // both cases are traced as nothing to update.
                if (result.totalCount == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "> No online driver to be updated.");
                }
                else
                {
                    Tracer.Trace(TraceLevel.Info, $"> {result.copiedCount} out of {result.totalCount} online driver(s) have been updated.");
                }

                // Copy files from upgrade location to the real location (offline drivers)
                result = UpgradeFiles(offlineDriversFolder, Folder.GoOfflineDeviceDrivers, overwrite: true);

                if (result.totalCount == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "> No offline driver to be updated.");
                }
                else
                {
                    Tracer.Trace(TraceLevel.Info, $"> {result.copiedCount} out of {result.totalCount} offline driver(s) have been updated.");
                }
            }
            catch (Exception exc)
            {
                Tracer.TraceException(this, "UpgradeDrivers()", exc: exc);
            }
            finally
            {
                // Clean up (drivers and their folder)
                FileSystemHelper.SafeDeleteFolder(onlineDriversFolder);
                FileSystemHelper.SafeDeleteFolder(offlineDriversFolder);
            }
        }

        /// <summary>
        /// Copies the top-level language files from the upload folder over the installed ones. The
        /// upload folder itself is emptied later by CleanUpUpgradeLocations.
        /// </summary>
        private void UpgradeLanguages()
        {
            try
            {
                OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.UpgradeLanguage));

                // Copy files from upgrade location to the real location
                var result = UpgradeFiles(Folder.UpgradeLanguages, Folder.GoLanguages, overwrite: true);

                Tracer.Trace(TraceLevel.Info,
                    result.totalCount == 0
                        ? $"> No language to be updated."
                        : $"> {result.copiedCount} out of {result.totalCount} language(s) have been updated.");
            }
            catch (Exception exc)
            {
                Tracer.TraceException(this, "UpgradeLanguages()", exc: exc);
            }
        }

        /// <summary>
        /// Copies the staged service controller files to their production folder after every staged
        /// .dll and .exe passes the X509 check. It returns true when there is nothing to do or the
        /// copy happened, and false when the files are rejected. UpgradeApplication does not read
        /// the result.
        /// </summary>
        private bool UpgradeServiceController()
        {
            OnUpgradeEvent(new UpgraderEventArgs(UpgraderEventType.StartUpgradeServiceController));

            var productionServiceControllerFolder = Paths.ServiceControllerFolder;

            var files = Paths.GetDalvatoDllAndExe(Paths.UpgradingServiceControllerFolder);
            // An empty staging list counts as success, so a package without a service controller
            // is not treated as an error.
            if (files.Count == 0)
            {
                Tracer.Trace(TraceLevel.Warning, "> No files to update in the Service Controller.");
                return true;
            }

            var untrustedFileList = files
                .Where(fileName => !DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(fileName))
                .ToList();

            // On rejection nothing is copied and the staging folder is left as it is.
            if (untrustedFileList.Any())
            {
                Tracer.Trace(TraceLevel.Error, $"The following files cannot be trusted.");
                foreach (var file in untrustedFileList)
                    Tracer.Trace(TraceLevel.Verbose, "\t" + file);

                Tracer.Trace(TraceLevel.Error, "Upgrade of Service Controller has been aborted.");
                return false;
            }

            // Uses the same callback as the application copy, so progress events and the deletion
            // of ignored extensions also apply here.
            var count = FileSystemHelper.RecursiveCopyFiles(Paths.UpgradingServiceControllerFolder, productionServiceControllerFolder, OnFileCopiedAction);
            Tracer.Trace(TraceLevel.Verbose, $"> {count} files have been moved to {productionServiceControllerFolder}");

            FileSystemHelper.CleanFolder(Paths.UpgradingServiceControllerFolder, removeRootFolder: false);
            return true;
        }

        /// <summary>
        /// Fixed locations of the installed files and of the upload areas the upgrade reads.
        /// </summary>
        internal static class Folder
        {
            /// <summary>
            /// A constant absolute path, so the installed driver and language folders do not depend
            /// on configuration.
            /// </summary>
            public const string BaseGoBin = "C:\\Dalvato\\Televis\\bin";
            public static string GoLanguages => Path.Combine(BaseGoBin, "Languages");
            public static string GoOfflineDeviceDrivers => Path.Combine(BaseGoBin, "DriversOffline");
            public static string GoOnlineDeviceDrivers => Path.Combine(BaseGoBin, "Drivers");
            /// <summary>
            /// Upload paths are recomputed on each access from Paths.FileUploadDirectoryBase.
            /// </summary>
            public static string UpgradeApplication => Path.Combine(Paths.FileUploadDirectoryBase, "Application");
            public static string UpgradeDrivers => Path.Combine(Paths.FileUploadDirectoryBase, "Drivers");
            public static string UpgradeLanguages => Path.Combine(Paths.FileUploadDirectoryBase, "Languages");
            public static string UpgradeTemporary => Path.Combine(Paths.FileUploadDirectoryBase, "Temp");

            /// <summary>
            /// Unlike the properties above, this path is computed once, when the class is first
            /// used.
            /// </summary>
            public static readonly string UpgradedServiceControllerPath = 
                Path.Combine(Paths.FileUploadDirectoryBase, "Upgrader", "ServiceController", "ServiceController.exe");
        }
    }
}
