namespace IxreNor.Entities;

/// <summary>
/// نوع الحساب المالي
/// </summary>
public enum PaymentAccountType
{
    /// <summary>
    /// صندوق
    /// </summary>
    Cash = 0,

    /// <summary>
    /// حساب بنكي
    /// </summary>
    Bank = 1,

    /// <summary>
    /// جهاز POS
    /// </summary>
    POS = 2,

    /// <summary>
    /// محفظة إلكترونية (مثل سيريتل كاش)
    /// </summary>
    EWallet = 4,

    /// <summary>
    /// أخرى
    /// </summary>
    Other = 99
}
