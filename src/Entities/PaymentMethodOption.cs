/*
 * Holds PaymentMethodOption: one payment method paired with its Arabic label, used as an item in
 * the payment-method pickers.
 */
namespace IxreNor.Entities;

/// <summary>
/// A payment method and its display label.
/// </summary>
/// <param name="Value">The payment method.</param>
/// <param name="Display">Its Arabic display label.</param>
public sealed record PaymentMethodOption(PaymentMethod Value, string Display)
{
    /// <summary>Returns the display label, so controls without a display member show it.</summary>
    public override string ToString() => Display;
}
