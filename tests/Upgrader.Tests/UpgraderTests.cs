/*
 * Runs the upgrader against a temporary working folder and checks its exit code and the text it
 * traces. The service state lives in the file TelevisService.service, and named helper processes
 * are started copies of sleep. Each test arranges files or processes first, then asserts on the
 * result.
 */
namespace Dalvato.Go.Upgrader.Tests;

public class UpgraderTests : WorkingFolder
{
    /// <summary>
    /// A new Upgrader is built on every call, so each run picks up the process-mode flag it is
    /// given.
    /// </summary>
    private static int DoUpgrade(bool asProcess = false)
    {
        return new Upgrader { StartTelevisServiceAsAProcess = asProcess }.DoUpgrade();
    }

    [Fact]
    public void RunningServiceIsStoppedForTheUpgradeAndStartedAfterIt()
    {
        Write("TelevisService.service", "Running");

        Assert.Equal(0, DoUpgrade());

        Assert.Equal("Running", File.ReadAllText("TelevisService.service"));
        Assert.Contains("TelevisService service is now stopped", Trace);
        // The service must be started only after the upgrade has finished, so its start message
        // comes after "Upgrade Ended" in the trace.
        Assert.True(Trace.IndexOf("Upgrade Ended") < Trace.IndexOf("... TelevisService is started."));
    }

    [Fact]
    public void ServiceThatIsNotInstalledFailsEveryAttempt()
    {
        // No service file is written here, so both stopping and starting fail all three attempts
        // and the run returns 1.
        Assert.Equal(1, DoUpgrade());

        Assert.Contains("Error while stopping service (attempt 3/3)", Trace);
        Assert.Contains("Error while starting service (attempt 3/3)", Trace);
    }

    [Fact]
    public void AlreadyStoppedServiceNeedsOneStopAttempt()
    {
        Write("TelevisService.service", "Stopped");

        Assert.Equal(0, DoUpgrade());

        Assert.Contains("(attempt 1/3)", Trace);
        Assert.DoesNotContain("(attempt 2/3)", Trace);
    }

    [Fact]
    public void ProcessModeStartsTheExecutableOrTellsItIsMissing()
    {
        // Without the service executable, process mode returns 2. After the script is written, the
        // same call returns 0.
        Assert.Equal(2, DoUpgrade(asProcess: true));

        Write(Televis + "/bin/TelevisService.exe", "touch started", executable: true);

        Assert.Equal(0, DoUpgrade(asProcess: true));

        Assert.True(File.Exists("started"));
        Assert.True(File.Exists(Televis + "/bin/ProposeDebugAttachment"));
        Assert.True(File.Exists(Televis + "/bin/ResetClientAppLocalizationFiles"));
    }

    [Fact]
    public void HelperProcessesAreKilledAndMissingOnesOnlyTraced()
    {
        var llExec = StartProcessNamed("LLExec");
        var gateway = StartProcessNamed("Modbus2GDBGateway");

        DoUpgrade();

        // The five-second waits show that the upgrade killed both sleeps. The second run then
        // finds neither of them.
        Assert.True(llExec.WaitForExit(5000));
        Assert.True(gateway.WaitForExit(5000));
        Assert.Contains("1 process(es) named LLExec have been stopped.", Trace);
        Assert.Contains("Process Modbus2GDBGateway has been stopped.", Trace);

        DoUpgrade();

        Assert.Contains("No process named LLExec has been found.", Trace);
        Assert.Contains("No process named Modbus2GDBGateway has been found.", Trace);
    }

    [Fact]
    public void WaitingServiceControllerIsStoppedBeforeTheUpgradeAndLaunchedAfterIt()
    {
        Write("TelevisService.service", "Running");
        var running = StartProcessNamed("ServiceController");
        Write(Televis + "/FileUpload/Upgrader/ServiceController/ServiceController.exe", "new");
        Write(Televis + "/ServiceController/ServiceController.exe", "touch launched", executable: true);

        DoUpgrade();

        Assert.True(running.WaitForExit(5000));
        Assert.Contains("Process ServiceController has been stopped.", Trace);
        Assert.True(File.Exists("launched"));
    }
}
