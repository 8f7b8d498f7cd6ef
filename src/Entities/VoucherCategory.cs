namespace IxreNor.Entities;

/// <summary>
/// تصنيف سند الصرف
/// </summary>
public enum VoucherCategory
{
    /// <summary>
    /// مصروف عام
    /// </summary>
    GeneralExpense = 0,
    
    /// <summary>
    /// تسليم عهدة    
    /// </summary>
    CustodyHandover = 1,

    /// <summary>
    /// دفع رواتب
    /// </summary>
    SalaryPayment = 2,

    /// <summary>
    /// دفع للمورد
    /// </summary>
    SupplierPayment = 3,

    /// <summary>
    /// مشتريات متنوعة
    /// </summary>
    Purchases = 4,

    /// <summary>
    /// علاوة
    /// </summary>
    Bonus = 5,

    /// <summary>
    /// مصروف قضائي
    /// </summary>
    LegalExpense = 6,

    /// <summary>
    /// مصروفات الزبون
    /// </summary>
    CustomerExpense = 7,

    /// <summary>
    /// إيجار
    /// </summary>
    Rent = 8,

    /// <summary>
    /// مصروف حكومي
    /// </summary>
    GovernmentExpense = 9,

    /// <summary>
    /// سلفة
    /// </summary>
    Advance = 10
}
