/*
 * Drains the top level of state\inspection-inbox through ContentGuard.Admit, which stages each
 * file into approved-outbox or content-quarantine. For each new content hash it writes one JSON
 * incident under content-incidents. The return value counts incidents written, and is 0 when the
 * inbox is missing. A failing file throws and ends the sweep, and incidents written before it
 * remain.
 */
using System.IO;
using System.Text.Json;

namespace CyleTix.EnterpriseAgent;

/// <summary>Whole-content gate for an admin-staged, read-only inspection inbox.</summary>
public static class ContentTransferGateway
{
  /// <summary>Admits bounded files and atomically writes at most one immutable incident per content hash.</summary>
  public static int Sweep(string state)
  {
    ContentGuard.NoReparse(state);
    string inbox = Path.Combine(state, "inspection-inbox"), incidents = Path.Combine(state, "content-incidents");
    if (!Directory.Exists(inbox)) return 0;
    ContentGuard.NoReparse(inbox); Directory.CreateDirectory(incidents); ContentGuard.NoReparse(incidents);
    // The 128-file cap is checked before any file is processed.
    string[] candidates = Directory.GetFiles(inbox, "*", SearchOption.TopDirectoryOnly); if (candidates.Length > 128) throw new InvalidDataException("Transfer inbox quota");
    int written = 0;
    // Ordinal order makes the processing sequence the same on every run.
    foreach (string source in candidates.Order(StringComparer.Ordinal))
    {
      if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0 || new FileInfo(source).Length > ContentGuard.MaxBytes) throw new InvalidDataException("Transfer candidate bounds");
      var receipt = ContentGuard.Admit(source, Path.Combine(state, "approved-outbox"), Path.Combine(state, "content-quarantine"));
      // An existing incident for the hash means it is skipped, even if staging ran again.
      string final = Path.Combine(incidents, receipt.Sha256 + ".json"); if (File.Exists(final)) continue;
      // Writing to a unique temp name and then moving it means readers only ever see a complete
      // incident file.
      string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
      File.WriteAllText(temp, JsonSerializer.Serialize(new { receipt.Sha256, receipt.Bytes, receipt.Decision, receipt.Findings, Observed = DateTimeOffset.UtcNow })); File.Move(temp, final); written++;
    }
    return written;
  }
}
