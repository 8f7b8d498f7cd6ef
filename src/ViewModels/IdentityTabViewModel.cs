/*
 * Runs the identity settings tab: it loads the single identity settings row, its attachments and
 * the active city list from the database, and lets users with edit rights change and save them.
 * Each database operation opens its own short-lived context, so edits collect on a detached
 * Settings object until SaveAsync copies them field by field onto a tracked row. Logo and seal
 * uploads replace earlier files of the same category and refresh the in-tab previews. Saving
 * normalizes phones and the website, recomputes the Hijri founding date, and rebuilds the vCard QR
 * code. It then pushes the name and logo to the main window and to an exported logo file. IsBusy
 * gates the commands and blocks overlapping loads and saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QRCoder;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Infrastructure.Configuration;
using IxreNor.Infrastructure.Seed;
using IxreNor.Views;
using IxreNor.Views.Dialogs;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    public sealed class IdentityTabViewModel : BaseViewModel
    {
        /// <summary>
        /// Never null after construction, because a missing context is replaced by
        /// AuthContext.Empty(). Every edit command's can-execute check reads it through CanEditOrg.
        /// </summary>
        private readonly AuthContext _auth;

        /// <summary>
        /// Holds the row loaded with AsNoTracking, so it is not attached to any context. Bound
        /// controls write straight into it, and nothing reaches the database until SaveAsync copies
        /// its fields.
        /// </summary>
        private IdentitySettings _settings;
        private ObservableCollection<IdentityAttachment> _attachments = new();
        private ObservableCollection<City> _cities = new();
        private City _selectedCity;

        private BitmapImage _logoPreviewImage;
        private BitmapImage _sealPreviewImage;

        private bool _isBusy;
        private string _statusMessage;

        /// <summary>
        /// Evaluated once per process; when true the constructor and LoadAsync skip all database
        /// work so the designer can instantiate the view model.
        /// </summary>
        private static readonly bool IsDesignMode =
    DesignerProperties.GetIsInDesignMode(new DependencyObject());
        public RelayCommand LoadCommand { get; }
        public RelayCommand SaveCommand { get; }

        public RelayCommand BrowseLogoCommand { get; }
        public RelayCommand BrowseSealCommand { get; }

        public RelayCommand AddAttachmentCommand { get; }
        public RelayCommand DeleteAttachmentCommand { get; }
        public RelayCommand OpenAttachmentCommand { get; }
        public RelayCommand RenameAttachmentCommand { get; }
        public RelayCommand RefreshQrCommand { get; }


        /// <summary>
        /// Backing field for IsExporting; the setter raises change notification only when the value
        /// actually changes.
        /// </summary>
        private bool _isExporting;
        public bool IsExporting
        {
            get => _isExporting;
            set
            {
                if (_isExporting != value)
                {
                    _isExporting = value;
                    OnPropertyChanged(nameof(IsExporting));
                }
            }
        }

        /// <summary>
        /// Used when the view creates the view model without an auth context; the null is turned
        /// into AuthContext.Empty(), so edit rights come only from whatever that empty context
        /// grants.
        /// </summary>
        public IdentityTabViewModel()
            : this(null)
        {
        }

        public IdentityTabViewModel(AuthContext auth)
        {
            _auth = auth ?? AuthContext.Empty();

            // The can-execute predicates below are re-evaluated when IsBusy or Settings change,
            // because both setters call CommandManager.InvalidateRequerySuggested.
            LoadCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsBusy);
            // Save needs a loaded Settings object as well as edit rights, so it stays disabled
            // until the first load finishes.
            SaveCommand = new RelayCommand(
                async _ => await SaveAsync(),
                _ => !IsBusy && Settings != null && CanEditOrg);

            BrowseLogoCommand = new RelayCommand(
                async _ => await PickAndStoreSpecialAsync("Logo"),
                _ => !IsBusy && Settings != null && CanEditOrg);

            BrowseSealCommand = new RelayCommand(
                async _ => await PickAndStoreSpecialAsync("Seal"),
                _ => !IsBusy && Settings != null && CanEditOrg);

            AddAttachmentCommand = new RelayCommand(
                async _ => await AddAttachmentAsync(),
                _ => !IsBusy && Settings != null && CanEditOrg);

            // The command parameter is the attachment row; anything else disables the command, and
            // the cast yields null, which DeleteAttachmentAsync ignores.
            DeleteAttachmentCommand = new RelayCommand(
                async p => await DeleteAttachmentAsync(p as IdentityAttachment),
                p => !IsBusy && p is IdentityAttachment && CanEditOrg);

            // Opening is read-only, so unlike the other attachment commands it checks neither
            // IsBusy nor edit rights.
            OpenAttachmentCommand = new RelayCommand(
                p => OpenAttachment(p as IdentityAttachment),
                p => p is IdentityAttachment);

            RenameAttachmentCommand = new RelayCommand(
                async p => await RenameAttachmentAsync(p as IdentityAttachment),
                p => p is IdentityAttachment && CanEditOrg);

            // RefreshQr rechecks IsBusy and Settings itself and reports a status message instead
            // of throwing.
            RefreshQrCommand = new RelayCommand(_ => RefreshQr(), _ => !IsBusy && CanEditOrg);

            // In the designer there is no database, so the automatic load is skipped.
            if (IsDesignMode) return;
            // Fire-and-forget: the task is discarded, so LoadAsync must handle its own exceptions,
            // which it does by showing a message box.
            _ = LoadAsync();
        }

        /// <summary>
        /// Recomputed on every read, so a permission change in the auth context is picked up at the
        /// next command requery.
        /// </summary>
        public bool CanEditOrg => _auth.IsAdmin || _auth.IsSystem || _auth.HasPermission("Org.Edit");
        // -------- Properties (Bindings from XAML) --------

        public IdentitySettings Settings
        {
            get => _settings;
            // Replacing Settings re-enables the commands that require it and realigns the Hijri
            // display with the Gregorian founding date.
            private set
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
                CommandManager.InvalidateRequerySuggested();

                EnsureHijriSynced();
            }
        }

        public ObservableCollection<IdentityAttachment> Attachments
        {
            get => _attachments;
            private set
            {
                _attachments = value;
                OnPropertyChanged(nameof(Attachments));
            }
        }

        public ObservableCollection<City> Cities
        {
            get => _cities;
            private set
            {
                _cities = value;
                OnPropertyChanged(nameof(Cities));
            }
        }

        public City SelectedCity
        {
            get => _selectedCity;
            set
            {
                // Compared by reference, so a different City instance with the same data still
                // counts as a change and rewrites Settings.City.
                if (ReferenceEquals(_selectedCity, value)) return;
                _selectedCity = value;
                OnPropertyChanged(nameof(SelectedCity));

                if (Settings != null)
                {
                    if (value != null)
                    {
                        // Stores the Arabic name, then the English name, and keeps the previous
                        // city text only when the selected city has neither. Clearing the
                        // selection leaves Settings.City untouched here.
                        Settings.City = value.NameAr ?? value.NameEn ?? Settings.City;
                        if (string.IsNullOrWhiteSpace(Settings.Country))
                            Settings.Country = "المملكة العربية السعودية";
                    }

                    // IdentitySettings fields are written directly, so the whole Settings property
                    // is re-raised to make bound fields re-read City and Country.
                    OnPropertyChanged(nameof(Settings));
                }
            }
        }

        public BitmapImage LogoPreviewImage
        {
            get => _logoPreviewImage;
            private set
            {
                _logoPreviewImage = value;
                OnPropertyChanged(nameof(LogoPreviewImage));
            }
        }

        public BitmapImage SealPreviewImage
        {
            get => _sealPreviewImage;
            private set
            {
                _sealPreviewImage = value;
                OnPropertyChanged(nameof(SealPreviewImage));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Always notifies and requeries, even when the value is unchanged, so every busy
                // transition refreshes the buttons' enabled state.
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string Query { get; set; }
        public string SelectedStatus { get; set; }
        public ObservableCollection<string> StatusOptions { get; set; }

        public ObservableCollection<Role> Roles { get; set; }
        public Role SelectedRole { get; set; }

        public ObservableCollection<Team> Teams { get; set; }
        public Team SelectedTeam { get; set; }

        public ICommand ClearFiltersCommand { get; set; }
        public ICommand SearchCommand { get; set; }

        public bool CanAdd { get; set; }
        public ICommand AddUserCommand { get; set; }
        public ICommand RefreshCommand { get; set; }

        public bool CanExport { get; set; }
        public ICommand ExportExcelCommand { get; set; }
        public ICommand ExportPdfCommand { get; set; }

        public string PagerText { get; set; }
        public ICommand PrevPageCommand { get; set; }
        public ICommand NextPageCommand { get; set; }

        public ObservableCollection<User> Items { get; set; }
        public User SelectedUser { get; set; }

        public ICommand AddRoleCommand { get; set; }
        public Role SelectedRoleForPermission { get; set; }

        public PermissionsPageVM PermissionsPageVM { get; set; }

        // -------- Load / Save --------

        public async Task LoadAsync()
        {
            // Prevents overlapping loads; the constructor's automatic load and a user-triggered
            // LoadCommand can otherwise run at the same time.
            if (IsBusy) return;
            if (IsDesignMode) { IsBusy = false; return; }
            IsBusy = true;
            StatusMessage = "جاري التحميل...";

            try
            {
                // A fresh context per operation; it is disposed when the method returns, so
                // entities read here end up detached.
                using var db = AppDbContextFactory.CreateDbContext();

                // No ordering is applied, so when several rows exist the first one the provider
                // returns becomes the active identity.
                var settings = await db.IdentitySettings.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(false);
                // On an empty table a blank row is inserted first so Settings.Id is a real key;
                // attachments and later saves depend on it.
                if (settings == null)
                {
                    settings = new IdentitySettings
                    {
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };

                    db.IdentitySettings.Add(settings);
                    await db.SaveChangesAsync().ConfigureAwait(false);
                }

                // Assigning through the setter also triggers the Hijri sync and the command
                // requery.
                OnUI(() => Settings = settings);
                // Default country for rows that never had one, so the address and vCard carry a
                // country from the start.
                if (Settings != null && string.IsNullOrWhiteSpace(Settings.Country))
                {
                    Settings.Country = "المملكة العربية السعودية";
                    OnPropertyChanged(nameof(Settings));
                }

                // Ordered by Id so that LastOrDefault in the preview and branding code picks the
                // most recently added logo or seal.
                var atts = await db.IdentityAttachments
                    .AsNoTracking()
                    .Where(a => a.IdentitySettingsId == settings.Id)
                    .OrderBy(a => a.Id)
                    .ToListAsync()
                    .ConfigureAwait(false);
                OnUI(() => Attachments = new ObservableCollection<IdentityAttachment>(atts));
                // LoadCitiesAsync also tries to select the stored city, but only when nothing is
                // selected yet; the call below covers the same case after the list is in place.
                await LoadCitiesAsync();
                if (!string.IsNullOrWhiteSpace(Settings.City) && Cities.Count > 0)
                {
                    // Matches the stored text against city names. If nothing matches, SelectedCity
                    // stays null and SaveAsync keeps the stored city text.
                    TrySelectCityFromStoredName(Settings.City);

                    if (SelectedCity != null && string.IsNullOrWhiteSpace(Settings.Country))
                    {
                        Settings.Country = "المملكة العربية السعودية";
                        OnPropertyChanged(nameof(Settings));
                    }
                }
                // Rebuilds both previews from the attachment list just loaded, or clears them when
                // no usable logo or seal exists.
                UpdateSpecialPreviewsFromAttachments();
                EnsureHijriSynced();
                StatusMessage = "تم التحميل.";

                // تحديث شعار الهوية داخل حقول الشعار المخصص في اللوحة العلوية بعد الحمل
                // لضمان عرض الشعار حتى لو لم يتم فتح قسم الهوية الأول مرة
                var logoAtt = await db.IdentityAttachments
                        .Where(a => a.IdentitySettingsId == settings.Id && a.Category == "Logo")
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);
                // A separate query takes the first Logo row for the main window. Only a row with
                // non-empty bytes counts, so an empty stored file is treated as no logo.
                if (logoAtt != null &&
                    logoAtt.FileBytes != null && logoAtt.FileBytes.Length > 0)
                {
                    var logoBytesForDisplay = logoAtt.FileBytes;
                    LogoPreviewImage = CreateBitmap(logoBytesForDisplay);

                    // Invoke is synchronous and marshals to the UI thread, because the main
                    // window's branding controls belong to the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (Application.Current.MainWindow is MainWindow mw)
                        {
                            mw.UpdateBranding(Settings?.ArabicName, logoBytesForDisplay);
                        }
                    });
                    // Returning here skips the no-logo branch below; the finally block still
                    // clears IsBusy.
                    return;
                }
                // Without a logo, any previously exported logo file is removed and the main window
                // gets a null logo. A failure to delete the file is ignored so the load still
                // completes.
                try { DeleteExportLogoFileIfExists(); } catch { }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Application.Current.MainWindow is MainWindow mw)
                    {
                        mw.UpdateBranding(Settings?.ArabicName, null);
                    }
                });
            }
            catch (Exception ex)
            {
                StatusMessage = "فشل التحميل.";
                MessageBox.Show("حدث خطأ أثناء التحميل:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always runs, so a failed load does not leave every command disabled.
                IsBusy = false;
            }
        }

        public async Task SaveAsync()
        {
            // Silently does nothing when busy or before the first load, which matches the Save
            // command's can-execute rule.
            if (IsBusy || Settings == null) return;

            IsBusy = true;
            StatusMessage = "جاري الحفظ...";

            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // The city comes from the combo box; with no selection, or a city without names,
                // the stored city text is kept.
                Settings.City = SelectedCity?.NameAr ?? SelectedCity?.NameEn ?? Settings.City;
                if (!string.IsNullOrWhiteSpace(Settings.City) && string.IsNullOrWhiteSpace(Settings.Country))
                    Settings.Country = "المملكة العربية السعودية";
                // Normalize main phone: accept local formats and store mobile as +9665XXXXXXXX
                var normalizedPhone = NormalizeSaudiPhoneToE164(Settings.Phone, requireMobile: false);
                // A null result means the input could not be normalized, so the user's original
                // text is kept. For example, "0112345678" becomes "+966112345678", and
                // "00966501234567" becomes "+966501234567".
                if (!string.IsNullOrWhiteSpace(normalizedPhone))
                    Settings.Phone = normalizedPhone;
                // Normalize mobile: accept local formats and store as +9665XXXXXXXX
                var normalizedMobile = NormalizeSaudiPhoneToE164(Settings.Mobile, requireMobile: true);
                // Mobile normalization requires a 5 after the country code, so a landline number
                // typed as the mobile is left as typed and no WhatsApp link is built from it.
                if (!string.IsNullOrWhiteSpace(normalizedMobile))
                {
                    Settings.Mobile = normalizedMobile;

                    // Build wa.me link from the normalized mobile
                    var wa = BuildWhatsAppUrlFromE164(normalizedMobile);
                    // A successfully normalized mobile overwrites any WhatsApp link typed by hand.
                    // For example, "+966501234567" yields the wa.me link ending in "966501234567".
                    if (!string.IsNullOrWhiteSpace(wa))
                        Settings.WhatsAppUrl = wa;
                }

                // Normalize website URL (ensure https://)
                if (!string.IsNullOrWhiteSpace(Settings.WebsiteUrl))
                    Settings.WebsiteUrl = EnsureHttps(Settings.WebsiteUrl);

                // Keep Hijri display synced
                UpdateHijriFromGregorian();

                // Generate/refresh QR PNG + snapshot before saving to DB
                EnsureQrUpToDate();

                // This is a tracked lookup, so the field assignments below are detected and saved
                // by SaveChangesAsync.
                var existing = await db.IdentitySettings
                    .FirstOrDefaultAsync(s => s.Id == Settings.Id)
                    .ConfigureAwait(false);

                // If the row has vanished since loading, the detached Settings object is inserted
                // as a new row with fresh timestamps.
                if (existing == null)
                {
                    Settings.CreatedAt = DateTime.UtcNow;
                    Settings.UpdatedAt = DateTime.UtcNow;
                    db.IdentitySettings.Add(Settings);
                }
                else
                {
                    // Each column is copied individually because Settings is detached. A new
                    // IdentitySettings field must also be added to this list, or edits to it are
                    // never persisted. CreatedAt is deliberately not copied, so the original
                    // creation time survives.
                    existing.UpdatedAt = DateTime.UtcNow;

                    existing.ArabicName = Settings.ArabicName;
                    existing.EnglishName = Settings.EnglishName;
                    existing.RegistryNumber = Settings.RegistryNumber;
                    existing.ManagerName = Settings.ManagerName;

                    existing.FoundedOnGregorian = Settings.FoundedOnGregorian;
                    existing.FoundedOnHijriDisplay = Settings.FoundedOnHijriDisplay;

                    existing.Phone = Settings.Phone;
                    existing.Mobile = Settings.Mobile;
                    existing.Email = Settings.Email;
                    existing.WebsiteUrl = Settings.WebsiteUrl;

                    existing.BuildingNumber = Settings.BuildingNumber;
                    existing.AdditionalNumber = Settings.AdditionalNumber;
                    existing.StreetName = Settings.StreetName;
                    existing.UnitNumber = Settings.UnitNumber;
                    existing.District = Settings.District;
                    existing.City = Settings.City;
                    existing.PostalCode = Settings.PostalCode;
                    existing.Country = Settings.Country;

                    existing.TwitterUrl = Settings.TwitterUrl;
                    existing.FacebookUrl = Settings.FacebookUrl;
                    existing.LinkedInUrl = Settings.LinkedInUrl;
                    existing.YouTubeUrl = Settings.YouTubeUrl;
                    existing.InstagramUrl = Settings.InstagramUrl;
                    existing.TelegramUrl = Settings.TelegramUrl;
                    existing.TikTokUrl = Settings.TikTokUrl;
                    existing.WhatsAppUrl = Settings.WhatsAppUrl;

                    // QR
                    existing.UnifiedContactUrl = Settings.UnifiedContactUrl; // ممكن تبقى null لأنك QR VCARD
                    // The QR image, timestamp and vCard snapshot were just recomputed by
                    // EnsureQrUpToDate, so the stored image matches the data being saved.
                    existing.UnifiedQrPng = Settings.UnifiedQrPng;
                    existing.UnifiedQrGeneratedAtUtc = Settings.UnifiedQrGeneratedAtUtc;
                    existing.UnifiedQrSourceSnapshot = Settings.UnifiedQrSourceSnapshot;
                }

                // This one call commits the insert or all copied fields together; if it throws,
                // nothing from this save is stored.
                await db.SaveChangesAsync().ConfigureAwait(false);

                // 🔥 بث التحديث للواجهة الرئيسية:
                // - ينادي UpdateBranding في MainWindow بالاسم والشعار الحالي
                OnUI(() => NotifyMainWindowBranding());

                // Status and confirmation are shown only after the branding update has been
                // attempted; that update swallows its own errors.
                StatusMessage = "تم الحفظ.";
                MessageBox.Show("تم حفظ الإعدادات بنجاح.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "فشل الحفظ.";
                MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // -------- Attachments --------
        public async Task AddAttachmentAsync()
        {
            // Manual attachments are stored under the "Other" category, so they never take part in
            // the logo or seal previews.
            if (IsBusy || Settings == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "اختر ملفًا للإرفاق",
                Filter = "كل الملفات|*.*",
                Multiselect = false
            };

            // A cancelled dialog ends the method quietly without touching the status message.
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                var filePath = dlg.FileName;
                // The whole file is read into memory and stored as bytes in the database row, so
                // very large files cost memory and database space.
                var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);

                var fi = new FileInfo(filePath);
                // The content type is guessed only from the extension, and IsActive starts true.
                var attachment = new IdentityAttachment
                {
                    IdentitySettingsId = Settings.Id,
                    FileName = fi.Name,
                    ContentType = GuessContentTypeByExtension(fi.Extension),
                    FileSize = bytes.Length,
                    Category = "Other",
                    Notes = null,

                    FileBytes = bytes,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    IsActive = true
                };

                using var db = AppDbContextFactory.CreateDbContext();
                db.IdentityAttachments.Add(attachment);
                await db.SaveChangesAsync().ConfigureAwait(false);

                // Added to the bound list after the save, so the new item already carries its
                // database-generated Id for later delete, rename and open.
                OnUI(() => Attachments.Add(attachment));
                StatusMessage = "تمت إضافة المرفق.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل إضافة المرفق:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async Task DeleteAttachmentAsync(IdentityAttachment attachment)
        {
            // No edit-rights check here; the command's can-execute is what restricts deletion.
            if (IsBusy || attachment == null) return;

            if (MessageBox.Show(
                    $"تأكيد حذف المرفق: {attachment.FileName}؟",
                    "تأكيد",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // If the row is already gone from the database, the local item is still removed so
                // the list matches storage.
                var item = await db.IdentityAttachments.FirstOrDefaultAsync(a => a.Id == attachment.Id).ConfigureAwait(false);
                if (item != null)
                {
                    db.IdentityAttachments.Remove(item);
                    await db.SaveChangesAsync().ConfigureAwait(false);
                }

                OnUI(() =>
                {
                    Attachments.Remove(attachment);

                    // Removing a logo or seal clears its preview even when an older attachment of
                    // the same category might remain in the list.
                    if (attachment.Category?.Equals("Logo", StringComparison.OrdinalIgnoreCase) == true)
                        LogoPreviewImage = null;
                    else if (attachment.Category?.Equals("Seal", StringComparison.OrdinalIgnoreCase) == true)
                        SealPreviewImage = null;
                });

                // Deleting a logo also removes the exported logo file and blanks the main window
                // logo, keeping both in step with the database.
                if (attachment.Category?.Equals("Logo", StringComparison.OrdinalIgnoreCase) == true)
                {
                    try { DeleteExportLogoFileIfExists(); } catch { }
                    OnUI(() =>
                    {
                        if (Application.Current.MainWindow is MainWindow mw)
                        {
                            mw.UpdateBranding(Settings?.ArabicName, null);
                        }
                    });
                }
                StatusMessage = "تم حذف المرفق.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل حذف المرفق:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenAttachment(IdentityAttachment attachment)
        {
            // Attachments with no bytes cannot be opened and are ignored without a message.
            if (attachment?.FileBytes == null || attachment.FileBytes.Length == 0) return;

            try
            {
                var name = string.IsNullOrWhiteSpace(Path.GetFileName(attachment.FileName))
                    ? $"Attachment_{attachment.Id}"
                    : Path.GetFileName(attachment.FileName);

                // Files are written to a shared folder under the user's temp path and named after
                // the attachment. Opening another attachment with the same name overwrites the
                // earlier temp copy.
                var tempDir = Path.Combine(Path.GetTempPath(), "Melrinix_Attach");
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);

                // Attachments without a stored name fall back to a name built from their Id, which
                // has no extension.
                var tempPath = Path.Combine(tempDir, name);
                File.WriteAllBytes(tempPath, attachment.FileBytes);

                // UseShellExecute lets the operating system choose the program registered for the
                // file's extension.
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر فتح المرفق:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task RenameAttachmentAsync(IdentityAttachment attachment)
        {
            if (attachment == null) return;

            // The dialog starts with the current name; a null name becomes an empty string so the
            // dialog always gets text.
            var dlg = new RenameDialog(attachment.FileName ?? string.Empty);

            if (dlg.ShowDialog() == true)
            {
                var newName = dlg.NewName?.Trim();
                // Trimmed names that are empty or identical (case-sensitive) to the current one
                // are ignored, so no write happens.
                if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, attachment.FileName, StringComparison.Ordinal))
                    return;

                try
                {
                    using var db = AppDbContextFactory.CreateDbContext();

                    var target = await db.IdentityAttachments.FirstOrDefaultAsync(a => a.Id == attachment.Id).ConfigureAwait(false);
                    if (target != null)
                    {
                        target.FileName = newName;
                        target.UpdatedAt = DateTime.UtcNow;
                        await db.SaveChangesAsync().ConfigureAwait(false);
                    }

                    // The in-memory item is renamed as well. Attachments is re-raised so bindings
                    // re-read the list.
                    OnUI(() =>
                    {
                        attachment.FileName = newName;
                        OnPropertyChanged(nameof(Attachments));
                    });

                    StatusMessage = "تمت إعادة تسمية المرفق.";
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذّرت إعادة التسمية:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Category is "Logo" or "Seal"; anything that is not "Logo" gets the seal dialog title and
        /// filter.
        /// </summary>
        private async Task PickAndStoreSpecialAsync(string category)
        {
            if (IsBusy || Settings == null) return;

            var filter = category.Equals("Logo", StringComparison.OrdinalIgnoreCase)
                ? "صور الشعار|*.png;*.jpg;*.jpeg;*.bmp;*.gif|كل الملفات|*.*"
                : "صور الختم|*.png;*.jpg;*.jpeg;*.bmp;*.gif|كل الملفات|*.*";

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = category.Equals("Logo", StringComparison.OrdinalIgnoreCase) ? "اختر شعار المكتب" : "اختر ختم المكتب",
                Filter = filter,
                Multiselect = false
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                var filePath = dlg.FileName;
                var fi = new FileInfo(filePath);
                var bytes = await File.ReadAllBytesAsync(filePath).ConfigureAwait(false);

                using var db = AppDbContextFactory.CreateDbContext();

                // Every existing attachment of this category is deleted before the new one is
                // stored, so there is at most one logo or one seal. The category match in this
                // query is exact.
                var existing = await db.IdentityAttachments
                    .Where(a => a.IdentitySettingsId == Settings.Id && a.Category == category)
                    .ToListAsync()
                    .ConfigureAwait(false);

                if (existing.Count > 0)
                {
                    db.IdentityAttachments.RemoveRange(existing);
                    await db.SaveChangesAsync().ConfigureAwait(false);

                    OnUI(() =>
                    {
                        // Items are matched by Id because the list holds different object
                        // instances from the ones this context just deleted.
                        foreach (var e in existing.ToList())
                        {
                            var local = Attachments.FirstOrDefault(a => a.Id == e.Id);
                            if (local != null) Attachments.Remove(local);
                        }
                    });
                }

                // The attachment is built like a manual one, but with the chosen category, so the
                // preview and branding lookups find it.
                var att = new IdentityAttachment
                {
                    IdentitySettingsId = Settings.Id,
                    FileName = fi.Name,
                    ContentType = GuessContentTypeByExtension(fi.Extension),
                    FileSize = bytes.Length,
                    Category = category,
                    Notes = null,
                    FileBytes = bytes,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = null,
                    IsActive = true
                };

                db.IdentityAttachments.Add(att);
                await db.SaveChangesAsync().ConfigureAwait(false);

                // Added after the save so the item carries its new Id.
                OnUI(() => Attachments.Add(att));

                // The preview is refreshed straight from the bytes just read. The main window is
                // not updated here; that happens on the next save or load.
                if (category.Equals("Logo", StringComparison.OrdinalIgnoreCase))
                    OnUI(() => LogoPreviewImage = CreateBitmap(bytes));
                else if (category.Equals("Seal", StringComparison.OrdinalIgnoreCase))
                    OnUI(() => SealPreviewImage = CreateBitmap(bytes));

                StatusMessage = category.Equals("Logo", StringComparison.OrdinalIgnoreCase) ? "تم تحديث الشعار." : "تم تحديث الختم.";
            }
            catch (Exception ex)
            {
                // The message names the category by its internal name, for example "Logo".
                MessageBox.Show($"فشل تحديث {category}:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike SaveAsync, this only rebuilds the QR data in memory and writes a vCard file;
        /// nothing goes to the database until the user saves.
        /// </summary>
        private void RefreshQr()
        {
            if (IsBusy || Settings == null)
            {
                StatusMessage = "لا يمكن توليد QR الآن.";
                return;
            }
            try
            {
                // Recomputes the QR image and snapshot from the current, possibly unsaved, field
                // values.
                EnsureQrUpToDate();

                if (!string.IsNullOrWhiteSpace(Settings?.UnifiedQrSourceSnapshot))
                {
                    try
                    {
                        // The snapshot is the exact vCard text encoded in the QR, so the exported
                        // file matches what a scanner reads.
                        var savedPath = SaveVCardToExports(Settings.UnifiedQrSourceSnapshot!);
                        StatusMessage = $"تم توليد QR وحفظ contact.vcf في {savedPath}.";
                    }
                    catch (Exception ioEx)
                    {
                        StatusMessage = "تم توليد QR لكن فشل حفظ contact.vcf.";
                        MessageBox.Show(
                            "تم توليد QR، لكن تعذّر حفظ ملف vCard:\n" + ioEx.Message,
                            "تحذير",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    StatusMessage = "لا توجد بيانات كافية لتوليد QR.";
                }

                // Re-raised so the bound QR image picks up the new bytes.
                OnPropertyChanged(nameof(Settings));
            }
            catch (Exception ex)
            {
                StatusMessage = "فشل توليد QR.";
                MessageBox.Show("حدث خطأ أثناء توليد رمز QR:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the newest attachment of each category that has bytes. With no match, the preview
        /// is set to null rather than left stale.
        /// </summary>
        private void UpdateSpecialPreviewsFromAttachments()
        {
            var logoBytes = Attachments.LastOrDefault(a =>
                                a.Category == "Logo" &&
                                a.FileBytes != null && a.FileBytes.Length > 0)?.FileBytes;

            var sealBytes = Attachments.LastOrDefault(a =>
                                a.Category == "Seal" &&
                                a.FileBytes != null && a.FileBytes.Length > 0)?.FileBytes;

            OnUI(() =>
            {
                LogoPreviewImage = logoBytes != null ? CreateBitmap(logoBytes) : null;
                SealPreviewImage = sealBytes != null ? CreateBitmap(sealBytes) : null;
            });
        }

        /// <summary>
        /// Fills the city list, seeding the table once when it has no matching rows. Any failure
        /// ends in an empty list instead of an exception.
        /// </summary>
        public async Task LoadCitiesAsync()
        {
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();
                // Cities whose country code is blank are treated as Saudi as well. Sorting by
                // NameAr then Id keeps the order stable when names repeat.
                var list = await db.Cities
                    .AsNoTracking()
                    .Where(c => c.IsActive && (c.CountryCode == "SA" || string.IsNullOrWhiteSpace(c.CountryCode)))
                    .OrderBy(c => c.NameAr)
                    .ThenBy(c => c.Id)
                    .ToListAsync()
                    .ConfigureAwait(false);

                // The seeder is run only when the query found nothing. Its errors are swallowed,
                // so the list simply stays empty.
                if (list.Count == 0)
                {
                    try
                    {
                        await IxreNor.Infrastructure.Seed.CitiesSeeder.SeedAsync(db);
                        list = await db.Cities
                            .AsNoTracking()
                            .Where(c => c.IsActive && (c.CountryCode == "SA" || string.IsNullOrWhiteSpace(c.CountryCode)))
                            .OrderBy(c => c.NameAr)
                            .ThenBy(c => c.Id)
                            .ToListAsync()
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // لو فشل السييد، نرجع قائمة فاضية بدون تكسير
                    }
                }

                // The city list is replaced as a whole, so the ComboBox rebinds to a new
                // collection rather than receiving item-by-item changes.
                OnUI(() => Cities = new ObservableCollection<City>(list));

                // Auto-selection happens only when nothing is selected, so a city the user already
                // picked is never overwritten by the stored name.
                if (!string.IsNullOrWhiteSpace(Settings?.City) && Cities.Count > 0 && SelectedCity == null)
                    TrySelectCityFromStoredName(Settings!.City!);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذّر تحميل قائمة المدن:\n" + ex.Message,
                    "تنبيه",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);

                // On failure the list is set empty rather than left with stale items.
                OnUI(() => Cities = new ObservableCollection<City>());
            }
        }

        /// <summary>
        /// The extension comes from FileInfo.Extension and includes the dot. Case and surrounding
        /// spaces are ignored, so ".PNG" maps to "image/png". Unknown or missing extensions fall
        /// back to application/octet-stream.
        /// </summary>
        private static string GuessContentTypeByExtension(string ext)
        {
            ext = (ext ?? string.Empty).Trim().ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".bmp" => "image/bmp",
                ".gif" => "image/gif",
                ".svg" => "image/svg+xml",
                ".pdf" => "application/pdf",
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xls" => "application/vnd.ms-excel",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// OnLoad decodes the whole image during EndInit, so the memory stream can be disposed
        /// right after. Freeze makes the bitmap usable from threads other than the one that made
        /// it. Bytes that cannot be decoded yield null, which simply shows no preview.
        /// </summary>
        private static BitmapImage CreateBitmap(byte[] data)
        {
            try
            {
                using var ms = new MemoryStream(data, writable: false);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// A configured path is used after environment-variable expansion, so entries such as
        /// %APPDATA% work. The value "Database" in any letter case, or an empty value, means "use
        /// the default file", named CurrentOfficeLogo.png in the exports folder.
        /// </summary>
        private static string GetExportLogoTargetPath()
        {
            var p = ConfigStore.Current?.Export?.OfficeLogoPath;
            if (!string.IsNullOrWhiteSpace(p))
            {
                p = Environment.ExpandEnvironmentVariables(p.Trim());
                if (!p.Equals("Database", StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            var root = GetWritableExportsDirectory();
            return Path.Combine(root, "CurrentOfficeLogo.png");
        }
        /// <summary>
        /// Removes the exported logo so outside consumers of that file stop showing a logo that was
        /// deleted.
        /// </summary>
        private static void DeleteExportLogoFileIfExists()
        {
            var target = GetExportLogoTargetPath();
            if (!string.IsNullOrWhiteSpace(target) && File.Exists(target))
            {
                File.Delete(target);
            }
        }

        /// <summary>
        /// Creates missing parent folders first, so a configured logo path inside a new folder can
        /// still be written. An empty path throws ArgumentException.
        /// </summary>
        private static void SafeWriteAllBytesWithDirs(string path, byte[] data)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Invalid path.", nameof(path));

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllBytes(path, data);
        }
        /// <summary>
        /// Tries Arabic names first, then English names. The first normalized match wins, and no
        /// match leaves the selection unchanged.
        /// </summary>
        private void TrySelectCityFromStoredName(string stored)
        {
            var norm = NormalizeName(stored);

            // أولاً: ابحث بالعربي
            var match = Cities.FirstOrDefault(c => NormalizeName(c.NameAr ?? "") == norm);

            // ثم: جرّب الإنجليزية إن لم يجد
            if (match == null)
                match = Cities.FirstOrDefault(c => NormalizeName(c.NameEn ?? "") == norm);

            if (match != null)
                OnUI(() => SelectedCity = match);
        }

        /// <summary>
        /// Removes the tatweel character and all ordinary spaces after trimming, so names that
        /// differ only in spacing or elongation compare equal. Letter case is not folded, which
        /// matters only for English names.
        /// </summary>
        private static string NormalizeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            s = s.Trim().Replace("ـ", "").Replace(" ", "");
            return s;
        }

        /// <summary>
        /// Reduces input to digits, then takes one of three paths: an international 966 prefix, a
        /// local leading 0, or a bare number assumed to be Saudi. With requireMobile, the part
        /// after 966 must start with 5, otherwise the result is null. For example, "+966 50 123
        /// 4567" gives "+966501234567", and "501234567" gives the same.
        /// </summary>
        private static string NormalizeSaudiPhoneToE164(string input, bool requireMobile)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;

            // remove all non-digits; other Unicode decimal digits, such as Arabic-Indic ones, become ASCII
            var digits = new string(input.Where(char.IsDigit).Select(ch => (char)('0' + (int)char.GetNumericValue(ch))).ToArray());
            // Input with no digits at all, such as a typed label, yields null so the caller keeps
            // the original text.
            if (digits.Length == 0) return null;

            // normalize leading zeros / 00
            if (digits.StartsWith("00")) digits = digits.Substring(2);

            // convert +966XXXXXXXXX to 966XXXXXXXXX
            if (digits.StartsWith("966"))
            {
                // The local part is not length-checked, so "966" alone becomes "+966" when a
                // mobile is not required.
                var local = digits.Substring(3);
                if (requireMobile)
                {
                    // Saudi mobile must start with 5 after 966
                    if (local.Length == 0 || local[0] != '5') return null;
                }
                return "+966" + local;
            }

            // convert 0XXXXXXXXX (local 05xxxxxxxx) to 966 + 5xxxx...
            if (digits.StartsWith("0"))
            {
                // A single local trunk zero is dropped, for example "0501234567" becomes local
                // "501234567".
                var local = digits.Substring(1);
                if (requireMobile)
                {
                    if (local.Length == 0 || local[0] != '5') return null;
                }
                return "+966" + local;
            }

            // if user wrote 5XXXXXXXX without leading zero
            if (requireMobile && digits[0] != '5') return null;

            // Any other digit string is taken as a Saudi local number and prefixed as is.
            return "+966" + digits; // assume Saudi
        }

        /// <summary>
        /// Builds a WhatsApp link only for Saudi mobiles in the "+9665" form.
        /// </summary>
        private static string BuildWhatsAppUrlFromE164(string e164Mobile)
        {
            if (string.IsNullOrWhiteSpace(e164Mobile)) return null;
            if (!e164Mobile.StartsWith("+9665")) return null;

            // wa.me expects digits without '+'
            var digits = e164Mobile.Trim().TrimStart('+');
            // Rejects too-short numbers: "+966501234567" trims to the 12 digits "966501234567",
            // the minimum accepted.
            if (digits.Length < 12) return null;

            return $"https://wa.me/{digits}";
        }

        private static string EnsureHttps(string url)
        {
            url = url.Trim();
            // Whitespace-only input trims to an empty string and is returned as is, without a
            // scheme.
            if (string.IsNullOrWhiteSpace(url)) return url;

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;

            return "https://" + url;
        }

        /// <summary>
        /// vCard 3.0 يدمج: FN/ORG + TEL + EMAIL + URL + ADR + Social URLs.
        /// </summary>
        private static string BuildVCard(IdentitySettings s)
        {
            // The display name prefers the Arabic name and falls back to the English one. The same
            // value is written to both FN and ORG below.
            string name = FirstNonEmpty(s.ArabicName, s.EnglishName)?.Trim();
            string tel = s.Phone?.Trim();
            string cell = s.Mobile?.Trim();
            string email = s.Email?.Trim();

            // URL رئيسي: الموقع
            string site = string.IsNullOrWhiteSpace(s.WebsiteUrl) ? null : EnsureHttps(s.WebsiteUrl.Trim());

            // Returns null only when every contact, web, social and address source is empty;
            // EnsureQrUpToDate then clears the stored QR.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(tel) && string.IsNullOrWhiteSpace(cell)
                && string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(site)
                && string.IsNullOrWhiteSpace(s.TwitterUrl) && string.IsNullOrWhiteSpace(s.FacebookUrl)
                && string.IsNullOrWhiteSpace(s.LinkedInUrl) && string.IsNullOrWhiteSpace(s.YouTubeUrl)
                && string.IsNullOrWhiteSpace(s.InstagramUrl) && string.IsNullOrWhiteSpace(s.TelegramUrl)
                && string.IsNullOrWhiteSpace(s.TikTokUrl) && string.IsNullOrWhiteSpace(s.City)
                && string.IsNullOrWhiteSpace(s.District) && string.IsNullOrWhiteSpace(s.StreetName)
                && string.IsNullOrWhiteSpace(s.BuildingNumber) && string.IsNullOrWhiteSpace(s.AdditionalNumber)
                && string.IsNullOrWhiteSpace(s.PostalCode))
            {
                return null;
            }

            var b = new StringBuilder();
            b.AppendLine("BEGIN:VCARD");
            b.AppendLine("VERSION:3.0");

            if (!string.IsNullOrWhiteSpace(name))
            {
                // FN and ORG carry the same value, so contact apps file the entry under the office
                // name.
                b.AppendLine($"FN:{VcardEsc(name)}");
                b.AppendLine($"ORG:{VcardEsc(name)}");
            }

            // Phone is labelled work voice and mobile is labelled cell, so both numbers survive
            // when they differ.
            if (!string.IsNullOrWhiteSpace(tel))
                b.AppendLine($"TEL;TYPE=WORK,VOICE:{VcardEsc(tel)}");

            if (!string.IsNullOrWhiteSpace(cell))
                b.AppendLine($"TEL;TYPE=CELL:{VcardEsc(cell)}");

            if (!string.IsNullOrWhiteSpace(email))
                b.AppendLine($"EMAIL;TYPE=INTERNET:{VcardEsc(email)}");

            if (!string.IsNullOrWhiteSpace(site))
                b.AppendLine($"URL:{VcardEsc(site)}");

            // ADR: ;;street;city;region;postal;country
            // نخزن العنوان الوطني المنظم داخل street مع المبنى/الإضافي/الوحدة.
            var country = string.IsNullOrWhiteSpace(s.Country) ? "المملكة العربية السعودية" : s.Country.Trim();
            // The street field folds the national address extras into one line. For example,
            // street "King Road", building 1234 and unit 5 join with spaces into "King Road"
            // followed by the building and unit labels and their numbers.
            var streetParts = new[]
            {
                s.StreetName,
                string.IsNullOrWhiteSpace(s.BuildingNumber) ? null : "مبنى " + s.BuildingNumber,
                string.IsNullOrWhiteSpace(s.AdditionalNumber) ? null : "رقم فرعي " + s.AdditionalNumber,
                string.IsNullOrWhiteSpace(s.UnitNumber) ? null : "وحدة " + s.UnitNumber
            }.Where(x => !string.IsNullOrWhiteSpace(x));

            // Region is always empty. The ADR line is written only if street, city or postal code
            // has a value; the country alone does not produce it.
            var streetLine = string.Join(" ", streetParts);
            var locality = s.City;
            var region = "";
            var postal = s.PostalCode;

            if (!string.IsNullOrWhiteSpace(streetLine) || !string.IsNullOrWhiteSpace(locality) || !string.IsNullOrWhiteSpace(postal))
            {
                // vCard 3.0 ADR order is post-office box, extended, street, locality, region,
                // postal code, country. The first two stay empty, hence the leading ";;". Each
                // part is escaped so commas or semicolons inside a value do not shift the fields.
                b.AppendLine($"ADR;TYPE=WORK:;;{VcardEsc(streetLine)};{VcardEsc(locality ?? "")};{VcardEsc(region)};{VcardEsc(postal ?? "")};{VcardEsc(country)}");
            }

            // Google Maps query URL (اختياري) — يخزن كـ URL ثاني
            var maps = BuildGoogleMapsUrl(s);
            // The map link is an extra URL entry, written after the website so contact apps list
            // the website first.
            if (!string.IsNullOrWhiteSpace(maps))
                b.AppendLine($"URL:{VcardEsc(maps)}");

            // Social links (أفضل عملياً هنا من داخل QR لأن المستلم يحصل عليها عند حفظ الجهة)
            AppendUrl(b, s.TwitterUrl);
            AppendUrl(b, s.FacebookUrl);
            AppendUrl(b, s.LinkedInUrl);
            AppendUrl(b, s.YouTubeUrl);
            AppendUrl(b, s.InstagramUrl);
            AppendUrl(b, s.TelegramUrl);
            AppendUrl(b, s.TikTokUrl);

            b.AppendLine("END:VCARD");
            // AppendLine uses the platform newline; this collapses everything to LF, then expands
            // to CRLF, giving uniform CRLF endings without doubling existing CR characters.
            return b.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Skips empty links and prefixes scheme-less links with https, the same rule as
        /// EnsureHttps, before escaping.
        /// </summary>
        internal static void AppendUrl(StringBuilder b, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            var u = url.Trim();

            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u;

            b.AppendLine($"URL:{VcardEsc(u)}");
        }

        /// <summary>
        /// The backslash is escaped first so the backslashes added for ";", "," and newlines are
        /// not doubled. For example, "a;b,c" becomes "a\;b\,c". A null value throws, so callers
        /// pass non-null strings.
        /// </summary>
        internal static string VcardEsc(string value)
        {
            return value
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\n", "\\n");
        }


        /// <summary>
        /// Builds a comma-separated address, from city down to postal code, ending with the
        /// country. The country defaults to the Saudi name when blank, and empty parts are dropped.
        /// </summary>
        private static string BuildNationalAddressString(IdentitySettings s)
        {
            var parts = new[]
            {
                s.City,
                s.District,
                s.StreetName,
                string.IsNullOrWhiteSpace(s.BuildingNumber) ? null : "مبنى " + s.BuildingNumber,
                string.IsNullOrWhiteSpace(s.AdditionalNumber) ? null : "رقم فرعي " + s.AdditionalNumber,
                string.IsNullOrWhiteSpace(s.PostalCode) ? null : "الرمز " + s.PostalCode,
                string.IsNullOrWhiteSpace(s.Country) ? "المملكة العربية السعودية" : s.Country
            }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim());

            var full = string.Join(", ", parts);
            return string.IsNullOrWhiteSpace(full) ? null : full;
        }

        /// <summary>
        /// EscapeDataString percent-encodes Arabic letters, spaces and commas, so the address forms
        /// a single query parameter.
        /// </summary>
        private static string BuildGoogleMapsUrl(IdentitySettings s)
        {
            var address = BuildNationalAddressString(s);
            if (string.IsNullOrWhiteSpace(address)) return null;

            var enc = Uri.EscapeDataString(address);
            // Google Maps search link
            return $"https://www.google.com/maps/search/?api=1&query={enc}";
        }

        private static byte[] GenerateQrPngBytes(string content, int pixelsPerModule = 10)
        {
            using var gen = new QRCodeGenerator();
            // Error correction level Q lets the code survive moderate damage. UTF-8 with an ECI
            // marker and no byte-order mark lets scanners decode the Arabic text correctly.
            using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q, forceUtf8: true, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Utf8);
            var png = new PngByteQRCode(data);
            // Quiet zones add the blank border scanners need around the symbol.
            return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
        }

        /// <summary>
        /// Regenerates the QR on every call, even when the data is unchanged. The timestamp
        /// therefore records the last regeneration, not the last data change. The snapshot keeps
        /// the exact encoded text for the vCard export.
        /// </summary>
        private void EnsureQrUpToDate()
        {
            if (Settings == null)
                return;

            var programmaticVCard = BuildVCard(Settings);

            // With no vCard, the image, snapshot and timestamp are cleared together, so a stale QR
            // never outlives its data.
            if (string.IsNullOrWhiteSpace(programmaticVCard))
            {
                Settings.UnifiedQrPng = null;
                Settings.UnifiedQrSourceSnapshot = null;
                Settings.UnifiedQrGeneratedAtUtc = null;
                return;
            }

            // Ten pixels per module sets the size of the stored PNG; the symbol's module count
            // depends on the length of the vCard.
            const int pixelsPerModule = 10;
            var pngBytes = GenerateQrPngBytes(programmaticVCard, pixelsPerModule);

            Settings.UnifiedQrPng = pngBytes;
            Settings.UnifiedQrGeneratedAtUtc = DateTime.UtcNow;
            Settings.UnifiedQrSourceSnapshot = programmaticVCard;
        }

        // -------- Hijri sync (Settings.FoundedOnHijriDisplay) --------

        public void UpdateHijriFromGregorian()
        {
            if (Settings == null) return;
            // Unconditionally overwrites the Hijri text. A null Gregorian date clears it.
            Settings.FoundedOnHijriDisplay = ToHijriDisplay(Settings.FoundedOnGregorian);
            OnPropertyChanged(nameof(Settings));
        }

        /// <summary>
        /// Notifies only when the text actually changes, so calling it from the Settings setter and
        /// from LoadAsync adds no extra refreshes.
        /// </summary>
        private void EnsureHijriSynced()
        {
            if (Settings == null) return;
            var hijri = ToHijriDisplay(Settings.FoundedOnGregorian);
            if (!string.Equals(Settings.FoundedOnHijriDisplay, hijri, StringComparison.Ordinal))
            {
                Settings.FoundedOnHijriDisplay = hijri;
                OnPropertyChanged(nameof(Settings));
            }
        }

        /// <summary>
        /// A null date gives null, which clears the Hijri display field.
        /// </summary>
        private static string ToHijriDisplay(DateTime? gregorian)
        {
            if (gregorian == null) return null;

            // A new culture instance is writable, so its calendar can be switched to Umm al-Qura
            // without affecting any shared culture object.
            var culture = new CultureInfo("ar-SA");
            culture.DateTimeFormat.Calendar = new UmAlQuraCalendar();

            // مثال: 12 شعبان 1446
            return gregorian.Value.ToString("dd MMMM yyyy", culture) + " هـ";
        }

        // -------- Helpers --------

        private static void OnUI(Action action)
        {
            // Runs inline when already on the UI thread, or when no WPF application exists.
            // Otherwise it blocks the calling thread until the dispatcher has run the action.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }

        /// <summary>
        /// Whitespace-only values count as empty; the first value with real text is returned
        /// untrimmed, and null is returned when none has text.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return null;
        }

        /// <summary>
        /// Uses the roaming application-data folder, or the local one if that path is empty.
        /// CreateDirectory does nothing when the folder exists, so every call returns a ready
        /// folder.
        /// </summary>
        private static string GetWritableExportsDirectory()
        {
            // Prefer %APPDATA%\IxreNor\Exports ; fallback to %LOCALAPPDATA%\IxreNor\Exports
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var dir = Path.Combine(root!, "IxreNor", "Exports");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Always overwrites the same contact.vcf in the exports folder and returns its full path
        /// for the status message.
        /// </summary>
        private static string SaveVCardToExports(string vcard)
        {
            var normalized = vcard.Replace("\r\n", "\n").Replace("\n", "\r\n");
            var dir = GetWritableExportsDirectory();
            var path = Path.Combine(dir, "contact.vcf");
            // UTF-8 without a byte-order mark, matching the encoding used inside the QR.
            File.WriteAllText(path, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            return path;
        }

        /// <summary>
        /// Pushes the current office name and newest logo to the main window. The logo is mirrored
        /// to the export path first, and all errors are swallowed so a save is never reported as
        /// failed because of branding.
        /// </summary>
        private void NotifyMainWindowBranding()
        {
            try
            {
                if (Application.Current?.MainWindow is not MainWindow mw)
                    return;

                // الاسم الموحّد
                var nameFromSettings = FirstNonEmpty(Settings?.ArabicName, Settings?.EnglishName);

                // الشعار = آخر مرفق من نوع Logo له بايتات صالحة
                var logoBytes = Attachments?
                    .LastOrDefault(a => a.Category == "Logo" &&
                                        a.FileBytes != null &&
                                        a.FileBytes.Length > 0)?
                    .FileBytes;

                // The newest logo with bytes is written to the export path, and a write failure is
                // ignored.
                if (logoBytes != null && logoBytes.Length > 0)
                {
                    try
                    {
                        SafeWriteAllBytesWithDirs(GetExportLogoTargetPath(), logoBytes);
                    }
                    catch
                    {
                        // تجاهل أخطاء الكتابة/الصلاحيات ولا تكسر الواجهة
                    }
                }
                else
                {
                    // With no logo, the exported file is removed so it cannot show a logo that no
                    // longer exists.
                    try { DeleteExportLogoFileIfExists(); } catch { }
                }


                // A null logo tells the main window to drop any logo it shows, while the name
                // still updates.
                mw.UpdateBranding(nameFromSettings, logoBytes);
            }
            catch
            {
                // لا نكسر الـ UI إذا فشل أي شيء
            }
        }
    }
}
