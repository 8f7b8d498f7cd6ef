/*
 * Holds the IdentitySettings entity: the office's identity record (Arabic and English names,
 * registry number, manager, founding date, contact details, national address, social links),
 * the legacy logo and seal file fields, and the generated unified contact QR code with the vCard
 * text it was built from. Screens read the active row changed most recently.
 */
namespace IxreNor.Entities;

/// <summary>
/// The office identity (name, contacts, address, links, logo and QR code).
/// </summary>
public class IdentitySettings
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Office name in Arabic.</summary>
    public string? ArabicName { get; set; }

    /// <summary>Office name in English.</summary>
    public string? EnglishName { get; set; }

    /// <summary>Commercial registry number.</summary>
    public string? RegistryNumber { get; set; }

    /// <summary>Name of the office manager.</summary>
    public string? ManagerName { get; set; }

    /// <summary>Founding date (Gregorian).</summary>
    public DateTime? FoundedOnGregorian { get; set; }

    /// <summary>Founding date shown in the Hijri calendar.</summary>
    public string? FoundedOnHijriDisplay { get; set; }

    /// <summary>Landline phone number.</summary>
    public string? Phone { get; set; }

    /// <summary>Mobile phone number.</summary>
    public string? Mobile { get; set; }

    /// <summary>Contact e-mail address.</summary>
    public string? Email { get; set; }

    /// <summary>Website address.</summary>
    public string? WebsiteUrl { get; set; }

    /// <summary>National address: building number.</summary>
    public string? BuildingNumber { get; set; }

    /// <summary>National address: additional number.</summary>
    public string? AdditionalNumber { get; set; }

    /// <summary>National address: street name.</summary>
    public string? StreetName { get; set; }

    /// <summary>National address: unit number.</summary>
    public string? UnitNumber { get; set; }

    /// <summary>National address: district.</summary>
    public string? District { get; set; }

    /// <summary>National address: city name.</summary>
    public string? City { get; set; }

    /// <summary>National address: postal code.</summary>
    public string? PostalCode { get; set; }

    /// <summary>Country name.</summary>
    public string? Country { get; set; }

    /// <summary>Twitter / X link.</summary>
    public string? TwitterUrl { get; set; }

    /// <summary>Facebook link.</summary>
    public string? FacebookUrl { get; set; }

    /// <summary>LinkedIn link.</summary>
    public string? LinkedInUrl { get; set; }

    /// <summary>YouTube link.</summary>
    public string? YouTubeUrl { get; set; }

    /// <summary>Instagram link.</summary>
    public string? InstagramUrl { get; set; }

    /// <summary>Telegram link.</summary>
    public string? TelegramUrl { get; set; }

    /// <summary>TikTok link.</summary>
    public string? TikTokUrl { get; set; }

    /// <summary>WhatsApp link (at most 64 characters).</summary>
    public string? WhatsAppUrl { get; set; }

    /// <summary>Unified contact link encoded in the QR code, if any.</summary>
    public string? UnifiedContactUrl { get; set; }

    /// <summary>PNG image of the unified contact QR code.</summary>
    public byte[]? UnifiedQrPng { get; set; }

    /// <summary>When the QR code was last generated (UTC).</summary>
    public DateTime? UnifiedQrGeneratedAtUtc { get; set; }

    /// <summary>The vCard text the QR code was generated from.</summary>
    public string? UnifiedQrSourceSnapshot { get; set; }

    /// <summary>Legacy logo image bytes.</summary>
    public byte[]? LogoBytes { get; set; }

    /// <summary>Legacy logo file name.</summary>
    public string? LogoFileName { get; set; }

    /// <summary>Legacy logo content type.</summary>
    public string? LogoContentType { get; set; }

    /// <summary>Seal file name.</summary>
    public string? SealFileName { get; set; }

    /// <summary>Seal content type.</summary>
    public string? SealContentType { get; set; }

    /// <summary>Whether this is an active settings row; new rows start active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>When the row was created (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>When the row was last updated (UTC), if ever.</summary>
    public DateTime? UpdatedAt { get; set; }

}
