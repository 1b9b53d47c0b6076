/*
 * Covers the signature check on three files, and the application-pool helpers against the
 * file-backed administration stub, where each pool is a '<name>.apppool' file holding its state.
 */
using Dalvato.Go.Common.Encryption;
using Microsoft.Web.Administration;

namespace Dalvato.Go.Upgrader.Tests;

public class SignatureAndPoolTests : WorkingFolder
{
    [Fact]
    public void SignatureCheckRefusesAllButZallanexElectric()
    {
        var reasons = new List<string>();

        // Twelve bytes starting with MZ fail the 0x40-byte minimum, so the reason is 'not a PE
        // file.'
        Assert.False(DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(Write("text.exe", "MZ but no PE"), reasons.Add));
        // The test assembly is a PE file without a certificate table, which gives 'no signature.'
        Assert.False(DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(typeof(Upgrader).Assembly.Location, reasons.Add));
        // Signed by Microsoft: the signature and the file's hash check, the signer's name does not.
        Assert.False(DigitalSignatureVerification.VerifyWithX509ZallanexElectricOnly(typeof(object).Assembly.Location, reasons.Add));

        // Reasons arrive in call order, each prefixed with the file path and a colon.
        Assert.Collection(reasons,
            r => Assert.EndsWith("not a PE file.", r),
            r => Assert.EndsWith("no signature.", r),
            r => Assert.Contains(": signed by 'CN=", r));
    }

    [Fact]
    public void PoolIsStoppedAndStartedAndMissingPoolOnlyTraced()
    {
        Write("TelevisGoIIS.apppool", "Started");

        WebSiteHelper.StopApplicationPool("TelevisGoIIS");
        Assert.Equal("Stopped", File.ReadAllText("TelevisGoIIS.apppool"));

        WebSiteHelper.StartApplicationPool("TelevisGoIIS");
        Assert.Equal("Started", File.ReadAllText("TelevisGoIIS.apppool"));

        WebSiteHelper.StartApplicationPool("Missing");
        // A missing pool is only traced; no exception reaches the test.
        Assert.Contains("Could not find application pool 'Missing'.", Trace);
    }

    [Fact]
    public async Task PoolThatKeepsFallingBackEndsAtTheDeadline()
    {
        Write("Falling.apppool", "Stopped");
        using var stop = new CancellationTokenSource();
        var fallBack = Task.Run(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                File.WriteAllText("Falling.tmp", "Stopped");
                // Writing a temporary file and then moving it over the pool file keeps the stub
                // from reading a half-written state.
                File.Move("Falling.tmp", "Falling.apppool", overwrite: true);
                Thread.Sleep(50);
            }
        });

        var pool = new ServerManager().ApplicationPools.Single(p => p.Name == "Falling");
        // TryStart gets a 2-second deadline, and the outer 10-second wait fails the test should
        // TryStart hang instead of giving up.
        var started = await Task.Run(() => WebSiteHelper.TryStart(pool, TimeSpan.FromSeconds(2))).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(started);
        stop.Cancel();
        await fallBack;
    }
}
