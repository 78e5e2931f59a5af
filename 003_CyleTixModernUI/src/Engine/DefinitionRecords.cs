/*
 * Immutable records for a definition manifest, with each listed file's size and SHA-256 hash, and
 * for the outcome of a definition update.
 */
using System.Collections.Generic;

namespace CyleTix.ModernUI.Engine;

public sealed record DefFile(string Name, long Size, string Sha256);

public sealed record DefManifest(
    string BaseVersion,
    string Channel,
    string EngineVersion,
    IReadOnlyList<DefFile> Files,
    bool AutoUpdate,
    byte[] RawBytes);

public sealed record DefUpdateResult(bool Applied, bool RestartRequired, bool UpToDate, string Reason);
