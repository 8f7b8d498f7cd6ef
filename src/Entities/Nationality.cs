/*
 * Holds the Nationality entity: a nationality lookup row with Arabic and English adjectives, an
 * optional (non-unique) ISO two-letter country code, sort order and a flag for rows seeded only
 * from ISO data.
 */
namespace IxreNor.Entities;

/// <summary>
/// A nationality lookup row.
/// </summary>
public class Nationality
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>ISO two-letter country code; optional and not unique.</summary>
    public string? Iso2 { get; set; }

    /// <summary>Nationality in Arabic.</summary>
    public string NationalityAr { get; set; } = string.Empty;

    /// <summary>Nationality in English.</summary>
    public string NationalityEn { get; set; } = string.Empty;

    /// <summary>Whether the nationality is offered in lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Sort order in lists.</summary>
    public int OrderIndex { get; set; }


}
