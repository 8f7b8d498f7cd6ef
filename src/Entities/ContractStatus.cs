/*
 * Holds the ContractStatus enum that PaymentsService compares contracts against. Contract.Status
 * itself is stored as an Arabic text label (e.g. "جديد", "ملغي"), not as this enum.
 */
namespace IxreNor.Entities;

/// <summary>
/// Contract status values used in code.
/// </summary>
public enum ContractStatus
{
    /// <summary>Canceled (stored label "ملغي").</summary>
    Canceled
}
