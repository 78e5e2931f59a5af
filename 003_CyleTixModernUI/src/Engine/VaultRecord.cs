/*
 * Immutable vault entry for one quarantined file; as a record, equality compares all ten fields by
 * value.
 */
using System;

namespace CyleTix.ModernUI.Engine
{
    public sealed record VaultRecord(
    string Id,
    string OriginalPath,
    string FileName,
    long Size,
    string Sha256,
    string DetectionName,
    string Verdict,
    DateTime QuarantinedUtc,
    string SourceScanId,
    string RestoreStatus
);
}
