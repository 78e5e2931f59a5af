using System.Threading;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Window;

/// <summary>What the Dashboard reads from the deferred engine while the real engine starts, or fails to.</summary>
[Collection(GuiDataDir.Name)]
public class EngineStartTests
{
    [Fact]
    public void FailedStartReadsUnavailableWithItsReasonUntilTheUserRetries()
    {
        var engine = new DeferredEngine(new DemoScanEngine());
        using var attempted = new SemaphoreSlim(0);
        int attempts = 0;
        engine.Ready += () => attempted.Release();
        try
        {
            // As CreateRealEngineOrNull does when the installation has no definitions; the second
            // attempt (the user's Retry) waits until the test has looked at it.
            var gate = new ManualResetEventSlim();
            engine.BeginBackgroundInit(() =>
            {
                bool retried = Interlocked.Increment(ref attempts) > 1;
                if (retried) gate.Wait(5000);
                EngineHostLauncher.LastStartError = retried ? "Engine service did not respond." : "Definitions missing from installation.";
                return null!;
            });
            Assert.True(attempted.Wait(5000));
            Assert.False(engine.RealEngineReady);
            Assert.False(engine.IsStarting);
            Assert.Equal("Definitions missing from installation.", engine.LastError);

            // The user's Retry clears the reason and starts a fresh attempt.
            engine.Retry();
            Assert.True(engine.IsStarting);
            Assert.Null(engine.LastError);
            gate.Set();
            Assert.True(attempted.Wait(5000));
            Assert.False(engine.IsStarting);
            Assert.Equal("Engine service did not respond.", engine.LastError);
        }
        finally { EngineHostLauncher.LastStartError = null; }
    }
}
