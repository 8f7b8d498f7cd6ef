/*
 * Holds the Customer entity: a client of the office with its unique code, type, name, identity or
 * registration number, contact numbers (dial codes kept apart), national address, country and
 * nationality, visibility scope, registration date, creating user and primary lawyer, plus its
 * authorized persons, attachments, co-lawyers and government transactions. IsActive, MinistryNumber
 * and Job are not configured in the model; EF maps them by convention.
 */

namespace IxreNor.Entities;

/// <summary>
/// A customer (client) of the office.
/// </summary>
public class Customer
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Customer code; required and unique.</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Customer type (see <see cref="CustomerType"/>).</summary>
    public int CustomerTypeId { get; set; }

    /// <summary>Customer name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Identity or registration number.</summary>
    public string IdOrRegNo { get; set; } = string.Empty;

    /// <summary>Dial code of the mobile number.</summary>
    public string MobileDialCode { get; set; } = string.Empty;

    /// <summary>Mobile number without the dial code.</summary>
    public string Mobile { get; set; } = string.Empty;

    /// <summary>Dial code of the phone number.</summary>
    public string PhoneDialCode { get; set; } = string.Empty;

    /// <summary>Phone number without the dial code.</summary>
    public string Phone { get; set; } = string.Empty;

    /// <summary>E-mail address.</summary>
    public string? Email { get; set; }

    /// <summary>National address: short address.</summary>
    public string ShortAddress { get; set; } = string.Empty;

    /// <summary>National address: building number.</summary>
    public string BuildingNo { get; set; } = string.Empty;

    /// <summary>National address: street.</summary>
    public string Street { get; set; } = string.Empty;

    /// <summary>National address: additional (sub) number.</summary>
    public string SubNo { get; set; } = string.Empty;

    /// <summary>National address: district.</summary>
    public string District { get; set; } = string.Empty;

    /// <summary>National address: postal code.</summary>
    public string PostalCode { get; set; } = string.Empty;

    /// <summary>National address: city.</summary>
    public string City { get; set; } = string.Empty;

    /// <summary>ISO two-letter country code of the address.</summary>
    public string CountryIso2 { get; set; } = string.Empty;

    /// <summary>ISO two-letter code of the nationality.</summary>
    public string? NationalityIso2 { get; set; }

    /// <summary>Who may see the customer: a <see cref="IxreNor.Common.VisibilityScope"/> value stored as int (default 0).</summary>
    public int VisibilityScope { get; set; }

    /// <summary>When the row was created (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Registration date of the customer.</summary>
    public DateTime RegistrationDate { get; set; }

    /// <summary>User who created the customer.</summary>
    public int CreatedByUserId { get; set; }

    /// <summary>Navigation to the creating user.</summary>
    public User? CreatedByUser { get; set; }

    /// <summary>Primary lawyer (user id), if any.</summary>
    public int? PrimaryLawyerUserId { get; set; }

    /// <summary>Whether the customer is current; null counts as active (not configured).</summary>
    public bool? IsActive { get; set; }

    /// <summary>Ministry number shown in the case wizard's customer list (not configured).</summary>
    public string? MinistryNumber { get; set; }

    /// <summary>Customer's occupation (not configured).</summary>
    public string? Job { get; set; }

    /// <summary>Authorized persons of the customer.</summary>
    public ICollection<CustomerAuthorizedPerson> AuthorizedPersons { get; set; } = new List<CustomerAuthorizedPerson>();

    /// <summary>Files attached to the customer.</summary>
    public ICollection<CustomerAttachment> Attachments { get; set; } = new List<CustomerAttachment>();

    /// <summary>Co-lawyers linked to the customer.</summary>
    public ICollection<CustomerCoLawyer> CoLawyers { get; set; } = new List<CustomerCoLawyer>();

    /// <summary>Government transactions of the customer.</summary>
    public ICollection<GovernmentTransaction> GovernmentTransactions { get; set; } = new List<GovernmentTransaction>();
}
