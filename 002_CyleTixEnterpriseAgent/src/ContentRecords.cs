namespace CyleTix.EnterpriseAgent;
/// <summary>One content class found by <see cref="ContentGuard.Classify"/> and how many candidates matched.</summary>
public sealed record ContentFinding(string Kind, int Candidates);
/// <summary>What <see cref="ContentGuard.Admit"/> did with a file: its digest, size, decision and where it was stored.</summary>
public sealed record AdmissionReceipt(string Sha256, long Bytes, string Decision, ContentFinding[] Findings, string? StoredPath);
