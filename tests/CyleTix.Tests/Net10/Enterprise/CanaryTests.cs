/*
 * Exercises CanaryGuard's cycle on a private folder: deploy the canary, catch an edit through the
 * Changed event, restore from the snapshot while keeping a copy of the changed bytes, report a
 * deletion, and refuse to restore from a tampered snapshot.
 */
using System.Security.Cryptography;
using CyleTix.EnterpriseAgent;

namespace CyleTix.Tests.Enterprise;

[Collection("enterprise")]
public sealed class CanaryTests(EnterpriseConsoleFixture console)
{
    [Fact]
    public async Task A_canary_reports_a_change_restores_and_keeps_the_changed_bytes()
    {
        var root = console.Dir("canary");
        using var canary = new CanaryGuard(root);
        Assert.Equal("intact", canary.Deploy().Status);
        // A second Deploy on the same folder throws IOException rather than replacing the existing
        // canary.
        Assert.Throws<IOException>(() => canary.Deploy());
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // event handler's call.
        var changed = new TaskCompletionSource<CanaryReceipt>(TaskCreationOptions.RunContinuationsAsynchronously);
        canary.Changed += r => { if (r.Status == "changed") changed.TrySetResult(r); };
        File.WriteAllText(Path.Combine(root, "canary.txt"), "encrypted by something");
        // Only a changed receipt completes the wait, since other statuses are ignored by the
        // handler; ten seconds bounds the wait.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var restored = canary.Restore();
        Assert.Equal("intact", restored.Status);
        // PreservedChange is the path of the copy that Restore keeps of the changed bytes.
        Assert.Equal("encrypted by something", File.ReadAllText(restored.PreservedChange!));
        File.Delete(Path.Combine(root, "canary.txt"));
        Assert.Equal("deleted", canary.Inspect().Status);
        File.WriteAllText(Path.Combine(root, "canary.snapshot"), "tampered");
        // After the snapshot file is edited, Restore throws CryptographicException instead of
        // writing the tampered content back.
        Assert.Throws<CryptographicException>(() => canary.Restore());
    }
}
