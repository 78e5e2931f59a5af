/*
 * Immutable result of a quarantine action, pairing an outcome and reason with an optional vault
 * record.
 */
namespace CyleTix.ModernUI.Engine
{
    public sealed record QuarantineActionResult(QuarantineOutcome Outcome, VaultRecord? Record, string Reason);
}
