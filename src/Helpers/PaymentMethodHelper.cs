/*
 * Maps free-text payment labels, in Arabic or English, onto the PaymentMethod enum and back, and
 * wraps the option list for binding to selection controls. NormalizeDisplayText reduces a label to
 * one canonical Arabic label by keyword. MapDisplayToEnum passes that label to
 * PaymentMethodExtensions and, if that fails, uses its own lookup table, with Cash as the final
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using IxreNor.Entities;

namespace IxreNor.Helpers
{
    public static class PaymentMethodHelper
    {
        /// <summary>
        /// ToString returns Display, so a control that shows items without a display member still
        /// shows the label.
        /// </summary>
        public sealed class PaymentMethodItem
        {
            public PaymentMethod Value { get; init; }
            public override string ToString() => Display;
            public string Display { get; init; } = "";
        }

        public static IReadOnlyList<PaymentMethodOption> All
            => PaymentMethodExtensions.GetAllPaymentMethods();

        /// <summary>
        /// Projects All into new items on every access, so each read builds a fresh list.
        /// </summary>
        public static IReadOnlyList<PaymentMethodItem> Items
            => All.Select(x => new PaymentMethodItem { Value = x.Value, Display = x.Display }).ToList();

        /// <summary>
        /// Keyword groups are tested in a fixed order and the first substring hit wins: bank
        /// transfer, check, card or POS, e-wallet, then cash. For example, "bank card" contains
        /// bank and becomes the bank transfer label, not POS. Text that matches no group comes back
        /// trimmed but otherwise unchanged, and blank input gives an empty string.
        /// </summary>
        public static string NormalizeDisplayText(string? methodDisplay)
        {
            if (string.IsNullOrWhiteSpace(methodDisplay))
                return string.Empty;

            var s = methodDisplay.Trim();

            if (s.Contains("تحويل", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("bank", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("transfer", StringComparison.OrdinalIgnoreCase))
                return "تحويل بنكي";

            if (s.Contains("شيك", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("check", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("cheque", StringComparison.OrdinalIgnoreCase))
                return "شيك";

            if (s.Contains("بطاقة", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("نقطة", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("pos", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("card", StringComparison.OrdinalIgnoreCase))
                return "نقطة بيع";

            if (s.Contains("محفظة", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("wallet", StringComparison.OrdinalIgnoreCase))
                return "محفظة إلكترونية";

            if (s.Contains("نقد", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("cash", StringComparison.OrdinalIgnoreCase))
                return "نقدًا";

            return s;
        }

        public static PaymentMethod MapDisplayToEnum(string? methodDisplay)
        {
            // Blank input maps straight to Cash without calling the extension method.
            if (string.IsNullOrWhiteSpace(methodDisplay))
                return PaymentMethod.Cash;

            var normalized = NormalizeDisplayText(methodDisplay);

            try
            {
                return PaymentMethodExtensions.FromDisplayString(normalized);
            }
            catch
            {
                // Reached when FromDisplayString throws; the canonical labels are then matched
                // directly. Any other text, including an unrecognised label that
                // NormalizeDisplayText passed through, falls to Cash.
                if (string.Equals(normalized, "تحويل بنكي", StringComparison.OrdinalIgnoreCase))
                    return PaymentMethod.BankTransfer;

                if (string.Equals(normalized, "شيك", StringComparison.OrdinalIgnoreCase))
                    return PaymentMethod.Check;

                if (string.Equals(normalized, "نقطة بيع", StringComparison.OrdinalIgnoreCase))
                    return PaymentMethod.POS;

                if (string.Equals(normalized, "محفظة إلكترونية", StringComparison.OrdinalIgnoreCase))
                    return PaymentMethod.EWallet;

                if (string.Equals(normalized, "نقدًا", StringComparison.OrdinalIgnoreCase))
                    return PaymentMethod.Cash;

                return PaymentMethod.Cash;
            }
        }

        public static string ToDisplay(PaymentMethod method)
            => method.ToDisplayString();

        /// <summary>
        /// Alias of ToDisplay, and both return method.ToDisplayString().
        /// </summary>
        public static string MapEnumToDisplay(PaymentMethod method)
            => ToDisplay(method);
    }
}
