using System.IO;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>`RalleRio.exe --scan-target &lt;path&gt;` (Explorer's "Scan with CyleTix"): the start queues the request and
/// the running window drains it into the scan screen; stale, missing and repeated requests are dropped.</summary>
[Collection("GUI data directory")]
public sealed class ExplorerScanJobTests : JobEnvironment
{
    [Fact]
    public void ScanTargetIsQueuedOnceAndDrainedOnce()
    {
        var queue = Path.Combine(DataDir, "pending-scans");
        var folder = Path.Combine(DataDir, "Downloads");
        Directory.CreateDirectory(folder);

        var target = ExplorerScanRequest.Parse(new[] { "--scan-target", folder });
        Assert.NotNull(target);
        ExplorerScanRequest.Enqueue(target!, queue);
        ExplorerScanRequest.Enqueue(target!, queue);
        ExplorerScanRequest.Enqueue(Path.Combine(DataDir, "gone"), queue);

        Assert.Equal(new[] { target }, ExplorerScanRequest.Drain(queue));
        Assert.Empty(ExplorerScanRequest.Drain(queue));

        // A request older than ten minutes is consumed without a scan.
        ExplorerScanRequest.Enqueue(target!, queue);
        Assert.Empty(ExplorerScanRequest.Drain(queue, DateTime.UtcNow.AddMinutes(11)));

        Assert.Null(ExplorerScanRequest.Parse(new[] { "--scan-target" }));
        Assert.Null(ExplorerScanRequest.Parse(new[] { "--scan-target", folder, "--demo" }));
        Assert.Equal(ExplorerScanRequest.ComputerTarget, ExplorerScanRequest.Parse(new[] { "--scan-computer" }));
    }
}
