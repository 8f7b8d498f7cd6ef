/*
 * Holds the CountryDialCode entity: an international dialling prefix (for example +966) offered
 * in the phone fields, with its sort order.
 */
namespace IxreNor.Entities;

/// <summary>
/// An international dialling code lookup row.
/// </summary>
public class CountryDialCode
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Dialling code such as "+966"; required and unique.</summary>
    public string DialCode { get; set; } = string.Empty;

    /// <summary>Whether the code is offered in lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Sort order in lists.</summary>
    public int OrderIndex { get; set; }

}
