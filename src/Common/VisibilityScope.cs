/*
 * Lists who may see a customer record. Only Department is named because it is the only level the
 * code assigns; the store default of Customers.VisibilityScope is 0, which has no name here.
 */
namespace IxreNor.Common
{
    /// <summary>
    /// Visibility level of a customer record.
    /// </summary>
    public enum VisibilityScope
    {
        /// <summary>Visible to the owner's department (team).</summary>
        Department = 1,
    }
}
