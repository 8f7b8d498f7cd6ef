/*
 * View model behind the e-mail composition dialog, holding selectable recipients and attachments,
 * an editable subject and body, and header and button texts that the opener can replace. Confirm
 * turns the current selection into an EmailCompositionRequest, stores it in Result and raises
 * CloseRequested(true). Cancel clears Result and raises CloseRequested(false). A view listening to
 * CloseRequested decides how the window closes, and the opener reads Result afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Models;

namespace IxreNor.ViewModels
{
    public class EmailSendDialogViewModel : BaseViewModel
    {
        private string _subject = string.Empty;
        private string _body = string.Empty;
        private string _statusMessage;

        private string _headerInstruction = "اختر المستلمين والمرفقات، ثم اضغط \"تم\" لفتح البريد الإلكتروني في أوتلوك.";
        private string _attachmentHelpText = "اختر مرفقات هوية التعريف و QR التوقيع لإرسالها مع البريد.";
        private string _attachmentSectionTitle = "المرفقات";
        private string _confirmButtonText = "تم";
        private bool _showAttachmentSelectionControls = true;

        public ObservableCollection<EmailRecipientOption> Recipients { get; } = new ObservableCollection<EmailRecipientOption>();

        public ObservableCollection<EmailAttachmentOption> Attachments { get; } = new ObservableCollection<EmailAttachmentOption>();

        public string Subject
        {
            get => _subject;
            set
            {
                if (_subject == value)
                    return;
                _subject = value;
                OnPropertyChanged(nameof(Subject));
            }
        }

        public string Body
        {
            get => _body;
            set
            {
                if (_body == value)
                    return;
                _body = value;
                OnPropertyChanged(nameof(Body));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage == value)
                    return;
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string HeaderInstruction
        {
            get => _headerInstruction;
            set
            {
                if (_headerInstruction == value)
                    return;
                // Assigning null to this label, or to the other label texts below, stores an empty
                // string, so bindings never receive null.
                _headerInstruction = value ?? string.Empty;
                OnPropertyChanged(nameof(HeaderInstruction));
            }
        }

        public string AttachmentHelpText
        {
            get => _attachmentHelpText;
            set
            {
                if (_attachmentHelpText == value)
                    return;
                _attachmentHelpText = value ?? string.Empty;
                OnPropertyChanged(nameof(AttachmentHelpText));
            }
        }

        public string AttachmentSectionTitle
        {
            get => _attachmentSectionTitle;
            set
            {
                if (_attachmentSectionTitle == value)
                    return;
                _attachmentSectionTitle = value ?? string.Empty;
                OnPropertyChanged(nameof(AttachmentSectionTitle));
            }
        }

        public string ConfirmButtonText
        {
            get => _confirmButtonText;
            set
            {
                if (_confirmButtonText == value)
                    return;
                _confirmButtonText = value ?? string.Empty;
                OnPropertyChanged(nameof(ConfirmButtonText));
            }
        }

        public bool ShowAttachmentSelectionControls
        {
            get => _showAttachmentSelectionControls;
            set
            {
                if (_showAttachmentSelectionControls == value)
                    return;
                _showAttachmentSelectionControls = value;
                OnPropertyChanged(nameof(ShowAttachmentSelectionControls));
            }
        }

        public EmailCompositionRequest? Result { get; private set; }

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public ICommand ToggleAllRecipientsCommand { get; }

        public ICommand ToggleAllAttachmentsCommand { get; }

        /// <summary>
        /// Raised with true after a request is built and with false on cancel; nothing is raised
        /// when building fails.
        /// </summary>
        public event Action<bool>? CloseRequested;

        public EmailSendDialogViewModel()
        {
            ConfirmCommand = new RelayCommand(_ => OnConfirm(), _ => CanConfirm());
            CancelCommand = new RelayCommand(_ => OnCancel());
            ToggleAllRecipientsCommand = new RelayCommand(_ => ToggleAllRecipients());
            ToggleAllAttachmentsCommand = new RelayCommand(_ => ToggleAllAttachments());
        }

        /// <summary>
        /// Chains to the parameterless constructor so the commands exist before the collections are
        /// filled. Null sequences are skipped, and null subject or body become empty strings.
        /// </summary>
        public EmailSendDialogViewModel(
            IEnumerable<EmailRecipientOption> recipients,
            IEnumerable<EmailAttachmentOption> attachments,
            string defaultSubject,
            string defaultBody)
            : this()
        {
            if (recipients != null)
            {
                foreach (var recipient in recipients)
                    Recipients.Add(recipient);
            }

            if (attachments != null)
            {
                foreach (var attachment in attachments)
                    Attachments.Add(attachment);
            }

            Subject = defaultSubject ?? string.Empty;
            Body = defaultBody ?? string.Empty;
        }

        private bool CanConfirm()
        {
            return true;
        }

        private void OnConfirm()
        {
            try
            {
                StatusMessage = "جاري تجهيز بيانات البريد...";

                // Only selected recipients with a non-blank address are sent, trimmed of
                // surrounding spaces; duplicate addresses are not removed.
                var toAddresses = Recipients
                    .Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.Email))
                    .Select(r => (r.Email ?? string.Empty).Trim())
                    .ToList();

                // The request is always built with an empty Cc list.
                var ccAddresses = new List<string>();

                var attachments = new List<EmailAttachmentData>();

                // Required attachments go out even when unselected, while attachments whose bytes
                // are null or empty are skipped even when selected or required.
                foreach (var attachment in Attachments.Where(a => (a.IsRequired || a.IsSelected) && a.FileBytes is { Length: > 0 }))
                {
                    attachments.Add(new EmailAttachmentData
                    {
                        FileName = string.IsNullOrWhiteSpace(attachment.FileName)
                            ? "Attachment"
                            : attachment.FileName,
                        MimeType = attachment.MimeType,
                        FileBytes = attachment.FileBytes
                    });
                }

                // Result is assigned before CloseRequested fires, so a listener can read it. If
                // anything above throws, Result keeps its previous value and the error appears in
                // StatusMessage.
                Result = new EmailCompositionRequest
                {
                    To = toAddresses,
                    Cc = ccAddresses,
                    Subject = Subject ?? string.Empty,
                    Body = Body ?? string.Empty,
                    Attachments = attachments
                };

                StatusMessage = "تم تجهيز بيانات البريد.";
                CloseRequested?.Invoke(true);
            }
            catch (Exception ex)
            {
                StatusMessage = "حدث خطأ أثناء تجهيز البريد: " + ex.Message;
            }
        }

        private void OnCancel()
        {
            Result = null;
            CloseRequested?.Invoke(false);
        }

        private void ToggleAllRecipients()
        {
            if (Recipients.Count == 0)
                return;

            // One button toggles both ways. If any recipient is unselected, all become selected;
            // otherwise all are cleared. For example, with 2 of 3 selected one press selects all
            // 3, and the next press clears them.
            var newValue = Recipients.Any(r => !r.IsSelected);
            foreach (var recipient in Recipients)
            {
                recipient.IsSelected = newValue;
            }
        }

        private void ToggleAllAttachments()
        {
            if (Attachments.Count == 0)
                return;

            // Only optional attachments are toggled; required ones keep their flag and are sent
            // regardless. When there are no optional attachments, the loop changes nothing.
            var newValue = Attachments.Any(a => !a.IsRequired && !a.IsSelected);
            foreach (var attachment in Attachments.Where(a => !a.IsRequired))
            {
                attachment.IsSelected = newValue;
            }
        }
    }
}
