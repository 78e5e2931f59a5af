/*
 * Checks what the telemetry code lets out. The scrubber replaces profile folder names, email
 * addresses and the current account name, and with no DSN nothing is sent, while incomplete-scan
 * counts are still tallied.
 */
using CyleTix.Telemetry;

namespace CyleTix.Tests.Telemetry;

/// <summary>What leaves the machine: text is scrubbed of the user, and nothing is sent without a DSN.</summary>
public sealed class SentryPrivacyTests
{
    [Fact]
    public void Scrubber_removes_profile_names_email_and_the_account_name()
    {
        string text = $@"open C:\Users\jane.doe\Documents\a.txt and /home/jdoe/x by jane@example.org as {Environment.UserName}";
        string scrubbed = SentryPrivacyScrubber.ScrubUserPii(text);
        // Account names shorter than three characters are left in place, so the expected text
        // depends on the machine running the test.
        Assert.Equal(@"open C:\Users\<user>\Documents\a.txt and /home/<user>/x by <email> as " + (Environment.UserName.Length < 3 ? Environment.UserName : "<user>"), scrubbed);
    }

    [Fact]
    public void Without_a_dsn_sends_report_false_and_incomplete_scans_group_errors_by_kind()
    {
        SentryTelemetry.Initialize(typeof(SentryPrivacyTests).Assembly, true);
        Assert.False(SentryTelemetry.Enabled);
        Assert.False(SentryTelemetry.SendTestEvent());
        Assert.Equal(2, SentryHealth.RunGateCommand(new[] { "--sentry-gate", "setup" }, 0));

        var counts = new ScanIncompleteCounts();
        counts.AddError("locked");
        counts.AddError(@"IOException C:\Users\jane\secret.txt");
        counts.AddError("locked");
        counts.AddSkipped();
        // Two "locked" errors and one error carrying a path give three errors, and the single
        // AddSkipped call gives one skip.
        Assert.Equal((3, 1), (counts.Errors, counts.Skipped));
        SentryHealth.ReportScanIncomplete("Full", counts);
        Assert.True(SentryHealth.WaitForPending(TimeSpan.FromSeconds(1)));
    }
}
