/*
 * Describes one attachment for display: its metadata, optional loaded content and a readable size
 * label. The size can come from stored metadata through SizeBytes or from loaded content through
 * Bytes. SizeDisplay is not stored; it is computed on every read. Each setter that can change it
 * also raises PropertyChanged for SizeDisplay, so the label stays current.
 */
using System;
using System.ComponentModel;

namespace IxreNor.ViewModels
{
    public class AttachmentViewModel : INotifyPropertyChanged
    {
        private int _id;
        private string _fileName = string.Empty;
        private string _contentType = "application/octet-stream";
        private long _sizeBytes;
        private bool _isContentLoaded;
        private byte[] _bytes = Array.Empty<byte>();

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Id)));
            }
        }

        public string FileName
        {
            get => _fileName;
            set
            {
                _fileName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
            }
        }

        public string ContentType
        {
            get => _contentType;
            set
            {
                _contentType = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContentType)));
            }
        }

        public long SizeBytes
        {
            get => _sizeBytes;
            set
            {
                _sizeBytes = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeBytes)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeDisplay)));
            }
        }

        /// <summary>
        /// Stamped with the local clock when the object is constructed, and raises no notification
        /// when reassigned.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public bool IsContentLoaded
        {
            get => _isContentLoaded;
            set
            {
                _isContentLoaded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContentLoaded)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeDisplay)));
            }
        }

        public byte[] Bytes
        {
            get => _bytes;
            set
            {
                // Null becomes an empty array, so Bytes is never null. Only non-empty content
                // overwrites the size and marks the content loaded; assigning empty content keeps
                // whatever SizeBytes and IsContentLoaded already held. The backing fields are
                // written directly, so the notifications for those two properties are raised here
                // by hand.
                _bytes = value ?? Array.Empty<byte>();
                if (_bytes.Length > 0)
                {
                    _sizeBytes = _bytes.Length;
                    _isContentLoaded = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeBytes)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContentLoaded)));
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Bytes)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SizeDisplay)));
            }
        }

        public string SizeDisplay
        {
            get
            {
                // Prefers the stored size and falls back to the content length. A zero size shows
                // the unavailable placeholder only while content is not loaded; loaded empty
                // content shows 0 B. Each step up divides by 1024 and keeps at most one decimal,
                // so 1536 bytes gives 1.5 KB and 3,145,728 gives 3 MB.
                long size = SizeBytes > 0 ? SizeBytes : Bytes?.Length ?? 0;
                if (size == 0 && !IsContentLoaded)
                    return "غير متوفر";
                if (size < 1024) return $"{size} B";
                double kb = size / 1024.0;
                if (kb < 1024) return $"{kb:0.#} KB";
                double mb = kb / 1024.0;
                if (mb < 1024) return $"{mb:0.#} MB";
                double gb = mb / 1024.0;
                return $"{gb:0.#} GB";
            }
        }
    }
}
