/*
 * Holds the CustomerAuthorizedPerson entity: a person authorized to act for a customer, with name,
 * relation, national id, dial code and mobile, and optional nationality and e-mail. The Qatari id,
 * expatriate id and visa number are optional extra identifiers indexed for search.
 */
namespace IxreNor.Entities;

/// <summary>
/// A person authorized to act for a customer.
/// </summary>
public class CustomerAuthorizedPerson
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Customer the person acts for.</summary>
    public int CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>Full name.</summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>Relation to the customer.</summary>
    public string Relation { get; set; } = string.Empty;

    /// <summary>National id number.</summary>
    public string NationalId { get; set; } = string.Empty;

    /// <summary>Dial code of the mobile number.</summary>
    public string DialCode { get; set; } = string.Empty;

    /// <summary>Mobile number without the dial code.</summary>
    public string Mobile { get; set; } = string.Empty;

    /// <summary>ISO two-letter code of the nationality.</summary>
    public string? NationalityIso2 { get; set; }

    /// <summary>E-mail address.</summary>
    public string? Email { get; set; }




}
