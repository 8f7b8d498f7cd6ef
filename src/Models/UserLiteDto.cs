/*
 * A user reduced to id and full name, for lawyer pickers.
 */
namespace IxreNor.Models
{
    public class UserLiteDto
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
    }
}
