namespace IxreNor.Entities;

/// <summary>
/// طريقة الدفع
/// </summary>
public enum PaymentMethod
{
    /// <summary>
    /// نقداً
    /// </summary>
    Cash = 0,

    /// <summary>
    /// حوالة بنكية
    /// </summary>
    BankTransfer = 1,

    /// <summary>
    /// جهاز نقاط البيع
    /// </summary>
    POS = 2,

    /// <summary>
    /// شيك
    /// </summary>
    Check = 3,

    /// <summary>
    /// محفظة إلكترونية (مثل سيريتل كاش)
    /// </summary>
    EWallet = 4
}
