/*
 * Holds one role as get-only values set once by the constructor without validation, so changing a
 * role means building a new instance.
 */
namespace IxreNor.Services
{
    public sealed class RoleDto
    {
        public int Id { get; }
        public string Name { get; }
        public string Description { get; }
        public bool IsActive { get; }
        public bool IsBuiltin { get; }

        /// <summary>
        /// A whitespace-only description counts as absent, so "  " yields Name; Name itself is
        /// never checked and may come back null or empty.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Description)
            ? Name
            : Description;

        public RoleDto(int id, string name, string description, bool isActive, bool isBuiltin)
        {
            Id = id;
            Name = name;
            Description = description;
            IsActive = isActive;
            IsBuiltin = isBuiltin;
        }
    }
}
