/*
 * Holds the CustomerType entity: a kind of customer (citizen, resident, company, and so on) with
 * Arabic and English names. It is not configured explicitly; EF maps it by convention.
 * CustomerTypeRules decides from the names whether the type is an individual.
 */
namespace IxreNor.Entities;

/// <summary>
/// A customer type lookup row.
/// </summary>
public class CustomerType
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Type name in Arabic.</summary>
    public string NameAr { get; set; } = string.Empty;

    /// <summary>Type name in English.</summary>
    public string? NameEn { get; set; }
}
