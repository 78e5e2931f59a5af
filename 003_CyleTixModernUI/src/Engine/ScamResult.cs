/*
 * Immutable record bundling a ScamLevel with summary text, reasons, confidence and demo flag.
 */
using System.Collections.Generic;

namespace CyleTix.ModernUI.Engine;

public sealed record ScamResult(ScamLevel Level, string Summary, IReadOnlyList<string> Reasons, double Confidence, bool DemoMode);
