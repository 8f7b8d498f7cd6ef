/*
 * Holds PaymentMethodExtensions: the Arabic display labels of the PaymentMethod values, the
 * reverse lookup from a label to its value, and the full list of methods as picker options.
 */
namespace IxreNor.Entities;

/// <summary>
/// Display helpers for <see cref="PaymentMethod"/>.
/// </summary>
public static class PaymentMethodExtensions
{
    /// <summary>Returns the Arabic label of a payment method.</summary>
    public static string ToDisplayString(this PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "نقدًا",
        PaymentMethod.BankTransfer => "تحويل بنكي",
        PaymentMethod.POS => "نقطة بيع",
        PaymentMethod.Check => "شيك",
        PaymentMethod.EWallet => "محفظة إلكترونية",
        _ => method.ToString()
    };

    /// <summary>Returns the payment method whose label equals the trimmed text; throws for unknown text.</summary>
    public static PaymentMethod FromDisplayString(string display)
    {
        var text = (display ?? string.Empty).Trim();
        foreach (var method in Enum.GetValues<PaymentMethod>())
        {
            if (string.Equals(method.ToDisplayString(), text, StringComparison.OrdinalIgnoreCase))
                return method;
        }

        throw new ArgumentException($"Unknown payment method text: '{display}'.", nameof(display));
    }

    /// <summary>Returns every payment method with its label, in enum order.</summary>
    public static IReadOnlyList<PaymentMethodOption> GetAllPaymentMethods()
        => Enum.GetValues<PaymentMethod>()
            .Select(m => new PaymentMethodOption(m, m.ToDisplayString()))
            .ToList();
}
