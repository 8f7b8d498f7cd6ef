/*
 * Holds the Country entity: a country lookup row keyed naturally by its unique ISO two-letter
 * code, with the optional ISO three-letter code, Arabic and English names, region, sort order and
 * a flag for rows seeded only from ISO data.
 */
namespace IxreNor.Entities;

/// <summary>
/// A country lookup row.
/// </summary>
public class Country
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>ISO 3166 two-letter code; required and unique.</summary>
    public string Iso2 { get; set; } = string.Empty;

    /// <summary>ISO 3166 three-letter code.</summary>
    public string? Iso3 { get; set; }

    /// <summary>Country name in Arabic.</summary>
    public string NameAr { get; set; } = string.Empty;

    /// <summary>Country name in English.</summary>
    public string NameEn { get; set; } = string.Empty;

    /// <summary>World region.</summary>
    public string? Region { get; set; }

    /// <summary>World subregion.</summary>
    public string? Subregion { get; set; }

    /// <summary>Whether the country is offered in lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Sort order in lists.</summary>
    public int OrderIndex { get; set; }


}
