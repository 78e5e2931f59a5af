/*
 * Holds JSON sidecar fields written by Capture and read back by Restore.
 */
namespace BrinoZo
{
     internal sealed class QuarantineMetadata { public string originalPath { get; set; } public string detectionSource { get; set; } public string sha256 { get; set; } public string quarantinedAt { get; set; } public bool testOnly { get; set; } }
}
