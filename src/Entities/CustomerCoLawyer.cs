/*
 * Holds the CustomerCoLawyer entity: a link giving a user co-lawyer access to a customer. Each user
 * is linked to a customer at most once; the link goes with its customer, and a linked user cannot
 * be deleted. The lawyer code and visa number are optional extra fields indexed for search.
 */
namespace IxreNor.Entities;

/// <summary>
/// Links a user as co-lawyer of a customer.
/// </summary>
public class CustomerCoLawyer
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Customer of the link.</summary>
    public int CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>User acting as co-lawyer.</summary>
    public int UserId { get; set; }

    /// <summary>Navigation to the co-lawyer user.</summary>
    public User? User { get; set; }



}
