/*
 * Holds the AuthorizedRelationType entity: a lookup row naming how an authorized person relates
 * to a customer (agent, heir, guardian, general manager, and so on), in Arabic and English, with
 * its sort order.
 */
namespace IxreNor.Entities;

/// <summary>
/// A relation type for a customer's authorized person.
/// </summary>
public class AuthorizedRelationType
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Relation name in Arabic.</summary>
    public string NameAr { get; set; } = string.Empty;

    /// <summary>Relation name in English.</summary>
    public string? NameEn { get; set; }

    /// <summary>Whether the relation is offered in lists.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Sort order in lists.</summary>
    public int OrderIndex { get; set; }


}
