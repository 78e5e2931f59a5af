/*
 * Drives PavFeedClient's update and import paths against signed definition sets built on disk by
 * HostProcess.BuildSet. Updates are fetched over HTTP from a FeedServer on a loopback port, whose
 * manifest URL reaches the client through the CYLETIX_DEFINITIONS_MANIFEST_URL environment
 * variable. After each step, the tests read the sequence from the active folder's manifest.json to
 * tell whether a set was installed or kept. The update test also checks that the replaced set is
 * kept beside the active one, in a folder with the .previous suffix.
 */
using System.Text.Json;
using CyleTix.DefinitionsFeed;
using CyleTix.Detection;

namespace CyleTix.Tests.EngineHost;

/// <summary>
/// Definition updates as updatepav runs them: PavFeedClient.UpdateAsync against the feed stand-in
/// on loopback (CYLETIX_DEFINITIONS_MANIFEST_URL), and ImportAsync from a folder.
/// </summary>
public sealed class DefinitionUpdateTests : TempDirectoryTest
{
    /// <summary>
    /// Reads the sequence number recorded in an installed set's manifest.json. It throws rather
    /// than returning a default if the file or the property is absent.
    /// </summary>
    static long InstalledSequence(string folder) =>
        JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "manifest.json"))).RootElement.GetProperty("sequence").GetInt64();

    [Fact]
    public async Task Update_applies_a_newer_feed_and_keeps_the_set_when_the_signature_is_bad_or_the_sequence_lower()
    {
        string active = Path.Combine(Root, "Definitions");
        string feed = Path.Combine(Root, "feed");
        // Saved so the finally block can restore this process-wide variable; an empty string here
        // means it was unset and is turned back into null there.
        string previous = Environment.GetEnvironmentVariable("CYLETIX_DEFINITIONS_MANIFEST_URL") ?? "";
        using var server = new FeedServer(feed, LoopbackPort.Free());
        // The variable is process-wide, so it is set before the first UpdateAsync and restored
        // afterwards; otherwise later code in the same process would still be pointed at this
        // server.
        Environment.SetEnvironmentVariable("CYLETIX_DEFINITIONS_MANIFEST_URL", server.ManifestUrl);
        try
        {
            HostProcess.BuildSet(feed, sequence: 1);
            // The returned string is the installed version, and it follows the sequence: sequence
            // 1 gives 1.0.1 and sequence 2 gives 1.0.2.
            Assert.Equal("1.0.1", await PavFeedClient.UpdateAsync(active));
            HostProcess.BuildSet(feed, sequence: 2);
            Assert.Equal("1.0.2", await PavFeedClient.UpdateAsync(active));
            Assert.Equal(2, InstalledSequence(active));
            Assert.Equal(1, InstalledSequence(active + ".previous"));
            using (var loaded = CyleTixEngineHost.PavDatabaseLoader.Load(active)) Assert.Equal(5, loaded.BaseCount);

            // A newer manifest whose signature does not verify is refused before any file moves.
            HostProcess.BuildSet(feed, sequence: 3);
            byte[] sig = Convert.FromBase64String(File.ReadAllText(Path.Combine(feed, "manifest.sig")).Trim());
            // Flipping one bit of the decoded signature keeps the file valid base64 but makes
            // verification fail.
            sig[10] ^= 1;
            File.WriteAllText(Path.Combine(feed, "manifest.sig"), Convert.ToBase64String(sig));
            await Assert.ThrowsAsync<InvalidDataException>(() => PavFeedClient.UpdateAsync(active));
            Assert.Equal(2, InstalledSequence(active));

            // An older feed changes nothing: the installed sequence-2 set stays.
            HostProcess.BuildSet(feed, sequence: 1);
            // An older sequence does not throw; it returns the version of the set already
            // installed.
            Assert.Equal("1.0.2", await PavFeedClient.UpdateAsync(active));
            Assert.Equal(2, InstalledSequence(active));
            using (var loaded = CyleTixEngineHost.PavDatabaseLoader.Load(active)) Assert.Equal("1.0.2", loaded.Version);
        }
        finally { Environment.SetEnvironmentVariable("CYLETIX_DEFINITIONS_MANIFEST_URL", previous.Length == 0 ? null : previous); }
    }

    [Fact]
    public async Task Import_applies_a_feed_folder_and_refuses_one_with_a_file_that_differs_from_the_manifest()
    {
        string active = Path.Combine(Root, "Definitions");
        string source = HostProcess.BuildSet(Path.Combine(Root, "source"), sequence: 5);
        Assert.Equal("1.0.5", await PavFeedClient.ImportAsync(active, source));
        Assert.Equal(5, InstalledSequence(active));

        string bad = HostProcess.BuildSet(Path.Combine(Root, "bad"), sequence: 6);
        // Appending after signing makes this file's content differ from what the signed manifest
        // lists, so the import must fail while the sequence-5 set stays active.
        File.AppendAllText(Path.Combine(bad, "threat-feed-ips.txt"), "# changed after signing\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => PavFeedClient.ImportAsync(active, bad));
        Assert.Equal(5, InstalledSequence(active));
    }
}
