/*
 * Three visibility levels; OnlyMe is 0, so it is the default.
 */
namespace IxreNor.Contracts
{
    public enum VisibilityScopeDto
    {
        OnlyMe = 0,
        Team = 1,
        Admins = 2,
    }
}
