/*
 * Records for the false-positive gate: its limits, one rule hit per file and rule, and the final
 * report with counts and evidence.
 */
namespace CyleTix.Detection;

using System.Text.Json;

/// <summary>
/// The defaults match FalsePositiveGate.Default apart from the roots.
/// </summary>
public sealed record FpGateConfig(string[] CorpusRoots, int Threshold = 0, long MaximumFileBytes = 32L * 1024 * 1024, int MaximumSeconds = 600, int MaximumFiles = 100000);
public sealed record FpHit(string Path, string Sha256, string RuleId);
public sealed record FpReport(bool Passed, bool Complete, int Scanned, int SizeSkipped, int ReparseSkipped, int Threshold, List<FpHit> Hits, List<string> Errors, string PackageSha256, FpGateConfig Policy);
