/*
 * Plain mutable data holder; LastReset is nullable, so it may hold no date.
 */
namespace IxreNor.Infrastructure
{
    public class CustomerNumberingSettings
    {
        public int Id { get; set; }
        public int Seed { get; set; }
        public DateTime? LastReset { get; set; }
    }
}
