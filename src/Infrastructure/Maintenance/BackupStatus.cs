/*
 * Describes one database backup by when and where it was written and how large it is; every value
 * is optional, and Empty is a single shared instance with nothing set.
 */
using System;

namespace IxreNor.Infrastructure.Maintenance
{
    internal sealed class BackupStatus
    {
        public DateTime? CreatedAtLocal { get; set; }
        public string DatabaseName { get; set; }
        public string FilePath { get; set; }
        public long? SizeBytes { get; set; }

        public static BackupStatus Empty { get; } = new BackupStatus();
    }
}
