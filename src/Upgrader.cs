/*
 * Runs one upgrade session around the Televis backend. DoUpgrade stops TelevisService by retrying
 * and then killing any leftover process, kills the LLExec and Modbus2GDBGateway processes, and
 * kills ServiceController only when an upgraded Service Controller file is waiting. It then runs
 * UpgraderManager.UpgradeAll and traces its progress events. After that it restarts
 * ServiceController if it was shut down, turns on a backend file semaphore and finally starts
 * Televis either as a Windows service or as a plain process. Failures along the way are traced and
 * do not stop the sequence; only the final start decides the returned exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Dalvato.Go.Common;
using Dalvato.Go.Common.Helpers;
using Dalvato.Go.Trace;
using TraceLevel = Dalvato.Go.Trace.TraceLevel;

namespace Dalvato.Go.Upgrader
{
    public class Upgrader
    {
        /// <summary>
        /// Set inside DoUpgrade; OnUpgradeEvent is attached to its UpgraderEvent before UpgradeAll
        /// runs.
        /// </summary>
        private UpgraderManager _upgraderManager;

        public Upgrader()
        {
            // Traces the executing assembly's version once per instance, before any upgrade step.
            var version = AssemblyHelper.GetAssemblyVersion(System.Reflection.Assembly.GetExecutingAssembly());

            Tracer.Trace(TraceLevel.Info, "Upgrader version: " + version);
        }

        /// <summary>
        /// When true, DoUpgrade ends with StartTelevisProcess instead of StartTelevisService;
        /// Program sets it from the command line.
        /// </summary>
        public bool StartTelevisServiceAsAProcess { get; set; }

        /// <summary>
        /// Returns 0 on a successful start, 1 when every service start attempt failed, 2 when
        /// TelevisService.exe is missing and 3 when launching it as a process threw. The outcome of
        /// UpgradeAll itself does not affect the code.
        /// </summary>
        public int DoUpgrade()
        {
            StopTelevisService();

            ShutDownAlgorithmRuntime();
            // True when ServiceController was killed, or was not running while an upgraded copy
            // waits; this decides the restart further down.
            var serviceControllerWasRunning = ShutDownServiceControllerIfNeeded();

            try
            {
                _upgraderManager = new UpgraderManager();
                // The handler is attached before UpgradeAll so progress events raised during it
                // are traced.
                _upgraderManager.UpgraderEvent += OnUpgradeEvent;

                _upgraderManager.UpgradeAll();
            }
            catch (Exception ex)
            {
                // A failing upgrade is only traced; the restart and start steps below still run.
                Tracer.Trace(TraceLevel.Error, "Error while starting upgrader.", ex);
            }

            if (serviceControllerWasRunning)
            {
                StartServiceControllerProcess();
            }

            // Turned on whatever the upgrade outcome, before Televis is started.
            FileSystemHelper.FileSemaphoreOn( FileSystemHelper.Combine( Paths.BackendFolder, "ResetClientAppLocalizationFiles" ) );

            var result = StartTelevisServiceAsAProcess ? StartTelevisProcess() : StartTelevisService() ;

            Tracer.Trace(TraceLevel.Info, "Closing Upgrader.");

            return result;
        }

        /// <summary>
        /// Polls once a second for processes with the given name and returns as soon as none is
        /// found. The first check happens after one second even when maximumWait is zero; with a
        /// 10-second wait roughly ten checks run before any remaining instances are killed. Errors
        /// while listing or killing are traced and swallowed.
        /// </summary>
        private static void WaitForProcessTermination(string processName, TimeSpan maximumWait)
        {
            try
            {
                var quitTime = DateTime.Now;

                do
                {
                    Thread.Sleep(1000);

                    if (Process.GetProcessesByName(processName).Length != 0) continue;

                    Tracer.Trace(TraceLevel.Info, "... " + processName + ".exe is not running now.");
                    return;

                } while (DateTime.Now <= quitTime + maximumWait);


                // Anything still running after the deadline is killed, with one warning per
                // instance.
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    Tracer.Trace(TraceLevel.Warning, string.Format("... {0}.exe seems to be still running after service stop attempt and a {1}-seconds delay; it's now going to be killed.", processName, maximumWait.TotalSeconds));
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "... error while killing or waiting for termination of TelevisService process.", ex);
            }
        }

        /// <summary>
        /// Only traces progress; the blank Info line separates phases in the log. Event types
        /// without a case, such as None or UpgradeApplicationInProgress, are ignored.
        /// </summary>
        private void OnUpgradeEvent(object sender, UpgraderEventArgs e)
        {
            switch (e.EventType)
            {
                case UpgraderEventType.StartUpgradeApplication:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Upgrading APPLICATION.");

                    break;
                
                case UpgraderEventType.StartUpgradeServiceController:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Upgrading SERVICE CONTROLLER.");

                    break;
                
                case UpgraderEventType.CleanApplicationDirectory:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Cleaning application folder.");

                    break;
                
                case UpgraderEventType.UpgradeDriver:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Upgrading DRIVERS");
                    break;

                case UpgraderEventType.UpgradeLanguage:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Upgrading LANGUAGES");

                    break;

                case UpgraderEventType.EndUpgradeAll:

                    Tracer.Trace(TraceLevel.Info, "");
                    Tracer.Trace(TraceLevel.Info, "Upgrade Ended");

                    break;

                case UpgraderEventType.SuccessfulEndProgrammingProcedure:

                    Tracer.Trace(TraceLevel.Info, "Application Upgrade... OK!");

                    break;

                case UpgraderEventType.FailedEndProgrammingProcedure:

                    Tracer.Trace(TraceLevel.Info, "Application Upgrade... FAILED");

                    break;
            }
        }
        /// <summary>
        /// Kills every LLExec and then every Modbus2GDBGateway process. Each name has its own try
        /// block, so a failure killing LLExec still lets the gateway be killed; errors are traced,
        /// never thrown. No wait for termination follows the kills.
        /// </summary>
        private void ShutDownAlgorithmRuntime()
        {
            try
            {
                var processes = Process.GetProcessesByName("LLExec");

                if (processes.Length == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "No process named LLExec has been found.");
                }
                else
                {
                    foreach (var process in processes)
                    {
                        process.Kill();
                    }

                    Tracer.Trace(TraceLevel.Info, string.Format("{0} process(es) named {1} have been stopped.", processes.Length, "LLExec"));
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "Error while killing LLExec instance(s).", ex);
            }

            try
            {
                var processes = Process.GetProcessesByName("Modbus2GDBGateway");

                if (processes.Length == 0)
                {
                    Tracer.Trace(TraceLevel.Info, "No process named Modbus2GDBGateway has been found.");
                    return;
                }

                foreach (var process in processes)
                {
                    process.Kill();
                }

                Tracer.Trace(TraceLevel.Info, "Process Modbus2GDBGateway has been stopped.");
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "Error while killing Modbus TCP gateway process.", ex);
            }
        }

        /// <summary>
        /// Returns whether ServiceController must be started after the upgrade: false when no
        /// upgraded file exists or killing threw, true when it was killed or was not running at
        /// all.
        /// </summary>
        private bool ShutDownServiceControllerIfNeeded()
        {
            //  Given that the phase in which this method is executed precedes actual upgrade, it's both likely and advisable to only run it in the case where it should be because a brand new Service Controller is available in the pipeline.
            if (!File.Exists(UpgraderManager.Folder.UpgradedServiceControllerPath))
            {
                Tracer.Trace(TraceLevel.Info, "No Service Controller found to update. Current instance is kept alive.");
                return false;
            }

            try
            {
                var processes = Process.GetProcessesByName("ServiceController");

                if (processes.Length == 0)
                {
                    Tracer.Trace(TraceLevel.Warning, "No process named ServiceController has been found.");
                    // Not running still yields true, so the upgraded Service Controller gets
                    // started afterwards.
                    return true;
                }

                foreach (var process in processes)
                {
                    process.Kill();
                }

                Tracer.Trace(TraceLevel.Info, "Process ServiceController has been stopped.");
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "Error while killing ServiceController instance.", ex);
                // After a failed kill, false means no restart is attempted.
                return false;
            }

            return true;
        }
        /// <summary>
        /// Starts ServiceController.exe from the Service Controller folder through ProcessAsUser,
        /// only in a user-interactive session; a missing file or failed launch is traced and
        /// nothing is thrown.
        /// </summary>
        private void StartServiceControllerProcess()
        {
            if (!Environment.UserInteractive)
            {
                Tracer.Trace(TraceLevel.Warning, "Upgrader has been launched from a non- user-interactive environment: Service Controller start has been skipped because otherwise it will show no window.");
                return;
            }

            var serviceControllerFilename = "ServiceController.exe";
            var serviceControllerPath = FileSystemHelper.Combine(Paths.ServiceControllerFolder, serviceControllerFilename);

            if (!File.Exists(serviceControllerPath))
            {
                Tracer.Trace(TraceLevel.Error, "Error while starting the Service Controller process: " + serviceControllerPath + " not found.");
                return;
            }

            try
            {
                Tracer.Trace(TraceLevel.Info,"Starting " + serviceControllerFilename + " process as the logged-in user ...");
                if ( !ProcessAsUser.ExecuteExternal( SynchronousPolicy.Asynchronous, serviceControllerPath, null, true, true ).HasBeenLaunched ) {
                    Tracer.Trace(TraceLevel.Error, "Failed to launch " + serviceControllerPath + ".");
                    return;
                }

                //  Asynchronous call.
                Tracer.Trace(TraceLevel.Info,"Process " + serviceControllerFilename + " has been launched asynchronously. Waiting 2 seconds...");
                // The launch returns without waiting for the process, so this fixed 2-second pause
                // is the only delay before the upgrader moves on.
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "Error while starting " + serviceControllerPath + ".", ex);
            }
        }

        /// <summary>
        /// Launches TelevisService.exe directly instead of through the service manager. Returns 2
        /// if the executable is missing, 3 if turning on the semaphore or starting throws, 0
        /// otherwise; the started process is not watched.
        /// </summary>
        private int StartTelevisProcess()
        {
            var televisFileName = "TelevisService.exe";

            var televisExecutable = FileSystemHelper.Combine(Paths.BackendFolder, televisFileName);

            if ( !File.Exists(televisExecutable) )
            {
                Tracer.Trace(TraceLevel.Error, "Error while starting the Televis process: " + televisExecutable + " not found.");
                return 2;
            }

            try
            {
                // The ProposeDebugAttachment semaphore is turned on only in this process mode,
                // before the executable starts.
                FileSystemHelper.FileSemaphoreOn( FileSystemHelper.Combine( Paths.BackendFolder, "ProposeDebugAttachment" ) );

                Tracer.Trace(TraceLevel.Info,"Starting " + televisFileName + " as a process...");
                Process.Start(televisExecutable);

                //  Asynchronous call.
                Tracer.Trace(TraceLevel.Info,"Waiting 2 seconds...");
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                Tracer.Trace(TraceLevel.Error, "Error while starting " + televisExecutable + ".", ex);
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// Tries to start the TelevisService service up to the configured attempt count, returning
        /// 0 on the first success and 1 if all attempts fail.
        /// </summary>
        private int StartTelevisService()
        {
            var result = 0;
            // At least one attempt is made even if the setting is 0 or negative. attemptsLeft counts
            // the attempts left and attempt is the number of the current one, for example 3 attempts
            // give 1/3, 2/3 and 3/3.
            var attempts = Utilities.NoLessThan( Properties.Settings.Default.NumberOfServiceStartStopAttempts, 1 );
            var attemptsLeft = attempts;

            do
            {
                var attempt = attempts + 1 - attemptsLeft;

                try
                {
                    using var service = new ServiceController("TelevisService");

                    Tracer.Trace(TraceLevel.Info, "Starting TelevisService ...");
                    service.Start();
                    // The wait timeout is the configured value but never under two minutes; a
                    // timeout throws and counts as a failed attempt.
                    service.WaitForStatus(ServiceControllerStatus.Running, Utilities.NoLessThan(Properties.Settings.Default.TimeoutStartingService, TimeSpan.FromMinutes(2)));
                    Tracer.Trace(TraceLevel.Info, "... TelevisService is started.");

                    result = 0;
                    // Setting attemptsLeft to 0 ends the loop on the first success.
                    attemptsLeft = 0;
                }
                catch (Exception ex)
                {
                    Tracer.Trace(TraceLevel.Error, string.Format("... Error while starting service (attempt {0}/{1}).", attempt, attempts), ex);

                    attemptsLeft--;

                    // Unlike StopTelevisService, the pause also follows the last failed attempt,
                    // so a total failure takes one extra wait before returning.
                    Thread.Sleep( Properties.Settings.Default.WaitingTimeBetweenServiceStartStopAttempts );

                    result = 1;
                }
            } while ( attemptsLeft > 0 );

            return result;
        }


        /// <summary>
        /// Stops the TelevisService service with the same retry count, then always waits for and
        /// kills any leftover TelevisService process. It returns nothing, so a stop that failed on
        /// every attempt still lets the upgrade go on.
        /// </summary>
        private void StopTelevisService()
        {
            var attempts = Utilities.NoLessThan( Properties.Settings.Default.NumberOfServiceStartStopAttempts, 1 );
            var attemptsLeft = attempts;

            do
            {
                var attempt = attempts + 1 - attemptsLeft;

                try
                {
                    using var service = new ServiceController("TelevisService");

                    Tracer.Trace(TraceLevel.Info, "Stopping TelevisService ...");

                    service.Stop();

                    // A timeout throws, so a slow stop is retried as a failed attempt.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, Properties.Settings.Default.TimeoutStoppingService);

                    Tracer.Trace(TraceLevel.Info, "... TelevisService service is now stopped, but the process is still running. Waiting for it to terminate...");

                    attemptsLeft = 0;
                }
                catch (Exception ex)
                {
                    Tracer.Trace(TraceLevel.Error, string.Format("... Error while stopping service (attempt {0}/{1}).", attempt, attempts), ex);

                    attemptsLeft--;
                    // The check matches on the inner exception's message text, so other wordings
                    // are treated as ordinary failures.
                    if (ex.InnerException != null && ex.InnerException.Message.ContainsInvariant("The service has not been started"))
                    {
                        //  Forces immediate success: it cannot go wrong as it's already stopped.
                        attemptsLeft = 0;
                    }

                    // No pause follows the final failed attempt.
                    if (attemptsLeft > 0)
                    {
                        Thread.Sleep( Properties.Settings.Default.WaitingTimeBetweenServiceStartStopAttempts );
                    }
                }
            } while ( attemptsLeft > 0 );

            //  Ensures that no zombie remain, including a recently-created (during the prolonged execution of the Upgrader) instance of TelevisService.
            WaitForProcessTermination("TelevisService", Properties.Settings.Default.WaitingTimeBeforeCheckingForProcessToKill);
        }
    }
}
