/*
 * The e-mail data passed between the windows that prepare a message and EmailComposerService:
 * the recipient and attachment choices offered in the send dialog, and the request (addresses,
 * subject, body, attachment bytes) that the dialog hands to Outlook. The two option classes raise
 * PropertyChanged for IsSelected, so the dialog's check boxes follow "select all / none".
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace IxreNor.Models
{
    /// <summary>A message ready for Outlook: addresses, subject, body and attachments.</summary>
    public sealed class EmailCompositionRequest
    {
        /// <summary>The "To" addresses.</summary>
        public List<string> To { get; set; } = new();
        /// <summary>The "Cc" addresses.</summary>
        public List<string> Cc { get; set; } = new();
        /// <summary>The subject line.</summary>
        public string Subject { get; set; } = string.Empty;
        /// <summary>The plain-text body (one paragraph per line).</summary>
        public string Body { get; set; } = string.Empty;
        /// <summary>The files to attach.</summary>
        public List<EmailAttachmentData> Attachments { get; set; } = new();
    }

    /// <summary>One file attached to a message.</summary>
    public sealed class EmailAttachmentData
    {
        /// <summary>The file name shown to the recipient.</summary>
        public string FileName { get; set; } = string.Empty;
        /// <summary>The MIME type, used to pick an extension when the name has none.</summary>
        public string MimeType { get; set; } = string.Empty;
        /// <summary>The file's bytes.</summary>
        public byte[]? FileBytes { get; set; }
    }

    /// <summary>A recipient offered in the send dialog.</summary>
    public sealed class EmailRecipientOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>Raised when IsSelected changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The name shown.</summary>
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>The e-mail address.</summary>
        public string Email { get; set; } = string.Empty;
        /// <summary>True for the main recipient (the customer).</summary>
        public bool IsPrimary { get; set; }
        /// <summary>Whether the recipient is ticked.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        /// <summary>Where the recipient came from ("Customer", "AuthorizedPerson").</summary>
        public string? Tag { get; set; }
    }

    /// <summary>An attachment offered in the send dialog.</summary>
    public sealed class EmailAttachmentOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>Raised when IsSelected changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The attachment's group (e.g. "PDF", "Identity").</summary>
        public string Category { get; set; } = string.Empty;
        /// <summary>The name shown.</summary>
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>The file name used when attached.</summary>
        public string FileName { get; set; } = string.Empty;
        /// <summary>The file's bytes.</summary>
        public byte[]? FileBytes { get; set; }
        /// <summary>The MIME type.</summary>
        public string MimeType { get; set; } = string.Empty;
        /// <summary>Sent even when not ticked.</summary>
        public bool IsRequired { get; set; }
        /// <summary>Whether the attachment is ticked.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
