namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Describes one cleanup opportunity as an immutable record.
/// </summary>
public sealed record CleanupCategory(string Name, string Description, long Bytes);
