/*
 * Pairs a BackupStatus with a details text, storing a null details value as an empty string.
 */
namespace IxreNor.Infrastructure.Maintenance
{
    internal sealed class BackupResult
    {
        public BackupResult(BackupStatus status, string details)
        {
            Status = status;
            Details = details ?? string.Empty;
        }

        public BackupStatus Status { get; }
        public string Details { get; }
    }
}
