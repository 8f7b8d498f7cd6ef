/*
 * Holds the City entity: a court city from the CitiesCourts lookup table, with Arabic and English
 * names, an optional short code and the two-letter country code it belongs to.
 */
namespace IxreNor.Entities;

/// <summary>
/// A city (court location) lookup row.
/// </summary>
public class City
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>City name in Arabic.</summary>
    public string NameAr { get; set; } = string.Empty;

    /// <summary>City name in English.</summary>
    public string? NameEn { get; set; }

    /// <summary>Short city code.</summary>
    public string? Code { get; set; }

    /// <summary>ISO two-letter country code (blank is treated as "SA").</summary>
    public string? CountryCode { get; set; }

    /// <summary>Whether the city is offered in lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>When the row was created (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
