/*
 * Backs an employee entry form. Bound properties hold each field, and every setter re-checks
 * whether the Save and Cancel commands can run. SaveAsync validates the values, writes through a
 * fresh database context and raises application events. Each pay amount is kept twice: as a
 * decimal and as raw text. The text setters parse on every change, set a per-field error flag and
 * push valid values into the decimals, while the decimal setters rewrite the text. LoadForEdit
 * fills the form from a stored row and sets EmployeeId, which turns the next save into an update
 * instead of an insert.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// All form state lives here, and each load or save opens its own short-lived database context,
    /// so no context outlives a single call.
    /// </summary>
    public sealed class AddEmployeeWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Zero means a new employee. LoadForEdit sets a stored Id, which makes SaveAsync update
        /// that row and makes the phone-uniqueness check skip it.
        /// </summary>
        private int _employeeId;

        /// <summary>
        /// When true, CanSave returns false and SaveAsync returns before any check, the same as
        /// IsViewOnly.
        /// </summary>
        private bool _isReadOnly;
        // 🔒 وضع العرض فقط (View Only) - لعرض بيانات الموظف فقط
        private bool _isViewOnly;

        /// <summary>
        /// These decimals are what TotalPackage sums and what SaveAsync writes. They change through
        /// their own setters or when the matching text field parses.
        /// </summary>
        private decimal _baseSalary;
        private decimal _housingAllowance;
        private decimal _transportationAllowance;
        private decimal _otherAllowances;

        /// <summary>
        /// Each flag is true only while its text field holds non-blank input that fails to parse or
        /// is negative. Blank text counts as zero and is valid. Any true flag blocks both CanSave
        /// and SaveAsync.
        /// </summary>
        private bool _isBaseSalaryInvalid;
        private bool _isHousingAllowanceInvalid;
        private bool _isTransportationAllowanceInvalid;
        private bool _isOtherAllowancesInvalid;

        /// <summary>
        /// Has no initial value, so Notes stays null until set and is saved as it stands. CanSave
        /// never reads it.
        /// </summary>
        private string _notes;
        /// <summary>
        /// Set only inside SaveAsync. While it is true, both commands report that they cannot run.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Invoked with true after a successful save and with false on cancel. Callers swallow any
        /// exception it throws.
        /// </summary>
        public Action<bool?>? CloseRequested { get; set; }
        private string _fullName = string.Empty;

        private string _phone = string.Empty;

        private string _jobTitle = string.Empty;

        // حقول نصية (Raw) حتى لا تنكسر الكتابة مثل ".25" أو "1." أثناء الإدخال
        private string _baseSalaryText = string.Empty;

        private string _housingAllowanceText = string.Empty;

        private string _transportationAllowanceText = string.Empty;

        private string _otherAllowancesText = string.Empty;

        /// <summary>
        /// Filled by UpdateCompensationValidationState with one shared message when any pay flag is
        /// set, and empty otherwise.
        /// </summary>
        private string _compensationValidationMessage = string.Empty;

        private string _email = string.Empty;

        private bool _isActive = true;

        /// <summary>
        /// Defaults to today. CanSave and SaveAsync both reject the default DateTime value.
        /// </summary>
        private DateTime _hireDate = DateTime.Today;

        public AddEmployeeWindowViewModel()
        {
            // Save can execute only when CanSave passes and no save is running. The lambda awaits
            // SaveAsync, which handles its own exceptions. Cancel is also disabled while a save
            // runs.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave() && !IsBusy);
            CancelCommand = new RelayCommand(_ => Cancel(), _ => !IsBusy);
        }

        public int EmployeeId
        {
            get => _employeeId;
            set
            {
                // Every setter returns early on an unchanged value, so bindings get no redundant
                // notifications and the commands are not re-queried needlessly.
                if (_employeeId == value) return;
                _employeeId = value;
                OnPropertyChanged(nameof(EmployeeId));
                // Raised after field changes because CanSave reads most fields. Without it the
                // Save button would keep a stale enabled state.
                RaiseCanExecuteChanged();
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (_isReadOnly == value) return;
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
                RaiseCanExecuteChanged();
            }
        }
        public bool IsViewOnly
        {
            get => _isViewOnly;
            set
            {
                if (_isViewOnly == value) return;
                _isViewOnly = value;
                OnPropertyChanged(nameof(IsViewOnly));
                RaiseCanExecuteChanged();
            }
        }
        public string FullName
        {
            get => _fullName;
            set
            {
                if (_fullName == value) return;
                _fullName = value;
                OnPropertyChanged(nameof(FullName));
                RaiseCanExecuteChanged();
            }
        }

        // الجوال — مقياسه 10 أرقام (مثل 0501234567) مع تحقق قياسي
        public string Phone
        {
            get => _phone;
            set
            {
                // Normalizes before comparing. Typing or pasting "+966 50 123 4567" stores and
                // shows "0501234567", non-digit characters are dropped at once, and a value that
                // normalizes to the current one raises nothing.
                var normalized = NormalizeSaudiPhone(value);
                if (_phone == normalized) return;
                _phone = normalized;
                OnPropertyChanged(nameof(Phone));
                RaiseCanExecuteChanged();
            }
        }

        public string JobTitle
        {
            get => _jobTitle;
            set
            {
                if (_jobTitle == value) return;
                _jobTitle = value;
                OnPropertyChanged(nameof(JobTitle));
                RaiseCanExecuteChanged();
            }
        }

        public decimal BaseSalary
        {
            get => _baseSalary;
            set
            {
                if (_baseSalary == value) return;
                _baseSalary = value;
                // Writes the text backing field directly, so the parse logic in BaseSalaryText
                // does not run again. The box shows the value as FormatDecimalForInput renders it.
                _baseSalaryText = FormatDecimalForInput(value);
                OnPropertyChanged(nameof(BaseSalary));
                OnPropertyChanged(nameof(BaseSalaryText));
                // TotalPackage has no backing field, so every input that changes it must announce
                // it.
                OnPropertyChanged(nameof(TotalPackage));
                // Only recomputes the message from the flags; this setter never changes a flag
                // itself.
                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public decimal HousingAllowance
        {
            get => _housingAllowance;
            set
            {
                if (_housingAllowance == value) return;
                _housingAllowance = value;
                _housingAllowanceText = FormatDecimalForInput(value);
                OnPropertyChanged(nameof(HousingAllowance));
                OnPropertyChanged(nameof(HousingAllowanceText));
                OnPropertyChanged(nameof(TotalPackage));
                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public decimal TransportationAllowance
        {
            get => _transportationAllowance;
            set
            {
                if (_transportationAllowance == value) return;
                _transportationAllowance = value;
                _transportationAllowanceText = FormatDecimalForInput(value);
                OnPropertyChanged(nameof(TransportationAllowance));
                OnPropertyChanged(nameof(TransportationAllowanceText));
                OnPropertyChanged(nameof(TotalPackage));
                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public decimal OtherAllowances
        {
            get => _otherAllowances;
            set
            {
                if (_otherAllowances == value) return;
                _otherAllowances = value;
                _otherAllowancesText = FormatDecimalForInput(value);
                OnPropertyChanged(nameof(OtherAllowances));
                OnPropertyChanged(nameof(OtherAllowancesText));
                OnPropertyChanged(nameof(TotalPackage));
                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public string BaseSalaryText
        {
            get => _baseSalaryText;
            set
            {
                // A null from the binding is treated as empty text, which parses as zero.
                var raw = value ?? string.Empty;
                if (_baseSalaryText == raw) return;
                _baseSalaryText = raw;
                OnPropertyChanged(nameof(BaseSalaryText));

                // On success the decimal is written through its backing field, not the BaseSalary
                // property, because that property would reformat the text and overwrite what the
                // user is typing. For example, "٣٫٥" parses to 3.5 while the box keeps the
                // Arabic-Indic characters.
                if (TryParseCompensation(raw, out var parsed))
                {
                    _isBaseSalaryInvalid = false;
                    if (_baseSalary != parsed)
                    {
                        _baseSalary = parsed;
                        OnPropertyChanged(nameof(BaseSalary));
                        OnPropertyChanged(nameof(TotalPackage));
                    }
                }
                else
                {
                    // On failure BaseSalary keeps its last parsed value. Both "12a" and "-5" set
                    // the flag here.
                    _isBaseSalaryInvalid = !string.IsNullOrWhiteSpace(raw);
                }

                // Runs whether or not parsing succeeded, so correcting a bad entry also clears the
                // shared message.
                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public string HousingAllowanceText
        {
            get => _housingAllowanceText;
            set
            {
                var raw = value ?? string.Empty;
                if (_housingAllowanceText == raw) return;
                _housingAllowanceText = raw;
                OnPropertyChanged(nameof(HousingAllowanceText));

                // Same parse-and-flag flow as BaseSalaryText, applied to the housing allowance.
                if (TryParseCompensation(raw, out var parsed))
                {
                    _isHousingAllowanceInvalid = false;
                    if (_housingAllowance != parsed)
                    {
                        _housingAllowance = parsed;
                        OnPropertyChanged(nameof(HousingAllowance));
                        OnPropertyChanged(nameof(TotalPackage));
                    }
                }
                else
                {
                    _isHousingAllowanceInvalid = !string.IsNullOrWhiteSpace(raw);
                }

                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public string TransportationAllowanceText
        {
            get => _transportationAllowanceText;
            set
            {
                var raw = value ?? string.Empty;
                if (_transportationAllowanceText == raw) return;
                _transportationAllowanceText = raw;
                OnPropertyChanged(nameof(TransportationAllowanceText));

                // Same parse-and-flag flow as BaseSalaryText, applied to the transportation
                // allowance.
                if (TryParseCompensation(raw, out var parsed))
                {
                    _isTransportationAllowanceInvalid = false;
                    if (_transportationAllowance != parsed)
                    {
                        _transportationAllowance = parsed;
                        OnPropertyChanged(nameof(TransportationAllowance));
                        OnPropertyChanged(nameof(TotalPackage));
                    }
                }
                else
                {
                    _isTransportationAllowanceInvalid = !string.IsNullOrWhiteSpace(raw);
                }

                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        public string OtherAllowancesText
        {
            get => _otherAllowancesText;
            set
            {
                var raw = value ?? string.Empty;
                if (_otherAllowancesText == raw) return;
                _otherAllowancesText = raw;
                OnPropertyChanged(nameof(OtherAllowancesText));

                // Same parse-and-flag flow as BaseSalaryText, applied to other allowances.
                if (TryParseCompensation(raw, out var parsed))
                {
                    _isOtherAllowancesInvalid = false;
                    if (_otherAllowances != parsed)
                    {
                        _otherAllowances = parsed;
                        OnPropertyChanged(nameof(OtherAllowances));
                        OnPropertyChanged(nameof(TotalPackage));
                    }
                }
                else
                {
                    _isOtherAllowancesInvalid = !string.IsNullOrWhiteSpace(raw);
                }

                UpdateCompensationValidationState();
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Computed from the four decimals, so a text field that currently fails to parse
        /// contributes its last valid value. Example: base 5000, housing 1250, transport 500 and a
        /// blank other field give 6750.
        /// </summary>
        public decimal TotalPackage => BaseSalary + HousingAllowance + TransportationAllowance + OtherAllowances;

        public string CompensationValidationMessage
        {
            get => _compensationValidationMessage;
            // Private, so only UpdateCompensationValidationState sets it.
            private set
            {
                if (_compensationValidationMessage == value) return;
                _compensationValidationMessage = value;
                OnPropertyChanged(nameof(CompensationValidationMessage));
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (_email == value) return;
                _email = value;
                OnPropertyChanged(nameof(Email));
                RaiseCanExecuteChanged();
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
                RaiseCanExecuteChanged();
            }
        }

        public string Notes
        {
            get => _notes;
            set
            {
                if (_notes == value) return;
                _notes = value;
                // Unlike the other setters it does not re-query the commands, because CanSave
                // never reads Notes.
                OnPropertyChanged(nameof(Notes));
            }
        }

        public DateTime HireDate
        {
            get => _hireDate;
            set
            {
                if (_hireDate == value) return;
                _hireDate = value;
                OnPropertyChanged(nameof(HireDate));
                RaiseCanExecuteChanged();
            }
        }
        public bool IsBusy
        {
            get => _isBusy;
            // Private, so only SaveAsync toggles it. Each change re-queries both commands, which
            // disables Save and Cancel for the whole save.
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                RaiseCanExecuteChanged();
            }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Fills the form from the row with this key. A non-positive id or a missing row returns
        /// without touching the form. Any exception is reported to the user and leaves the form
        /// read-only, possibly after some fields were already assigned.
        /// </summary>
        public void LoadForEdit(int employeeId)
        {
            try
            {
                if (employeeId <= 0) return;

                using var db = AppDbContextFactory.CreateDbContext();
                // Find runs synchronously on the calling thread, and the context is disposed when
                // the method exits.
                var emp = db.Employees.Find(employeeId);
                if (emp == null) return;

                // The assignments go through the public setters. That normalizes the phone,
                // regenerates each pay text field from its decimal and fires the TotalPackage
                // notifications.
                EmployeeId = emp.Id;
                FullName = emp.FullName ?? string.Empty;
                Phone = emp.Phone ?? string.Empty;
                JobTitle = emp.JobTitle ?? string.Empty;
                BaseSalary = emp.BaseSalary;
                HousingAllowance = emp.HousingAllowance;
                TransportationAllowance = emp.TransportationAllowance;
                OtherAllowances = emp.OtherAllowances;
                Email = emp.Email ?? string.Empty;
                IsActive = emp.IsActive;
                Notes = emp.Notes;
                // A stored default date would fail CanSave, so it is replaced by today; any other
                // date has its time part dropped.
                HireDate = emp.HireDate == default ? DateTime.Today : emp.HireDate.Date;

                // Force button state refresh
                RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                IsReadOnly = true;
                ShowLoadError(ex);
            }
        }

        /// <summary>
        /// Tells the user that loading the employee failed. It stands apart so that LoadForEdit
        /// itself names no WPF type.
        /// </summary>
        private static void ShowLoadError(Exception ex)
        {
            MessageBox.Show("تعذر تحميل بيانات الموظف: " + ex.Message, "الموظفون", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Each command is refreshed in its own try block, so a failure in one does not stop the
        /// other. The type tests skip any ICommand that is not a RelayCommand.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            try
            {
                if (SaveCommand is RelayCommand s) s.RaiseCanExecuteChanged();
            }
            catch
            {
                // تجاهل
            }

            try
            {
                if (CancelCommand is RelayCommand c) c.RaiseCanExecuteChanged();
            }
            catch
            {
                // تجاهل
            }
        }

        /// <summary>
        /// Mirrors the checks SaveAsync repeats, but shows no messages. The phone must be non-blank
        /// and pass IsSaudiMobileValid, while Email only has to be non-blank.
        /// </summary>
        private bool CanSave()
        {
            if (IsViewOnly) return false;
            if (IsReadOnly) return false;

            if (string.IsNullOrWhiteSpace(FullName)) return false;
            if (string.IsNullOrWhiteSpace(Phone)) return false;
            if (!IsSaudiMobileValid(Phone)) return false;
            if (string.IsNullOrWhiteSpace(JobTitle)) return false;
            if (string.IsNullOrWhiteSpace(Email)) return false;
            if (HireDate == default) return false;
            if (HasCompensationValidationError()) return false;

            return true;
        }

        /// <summary>
        /// Runs in order: block re-entry, validate trimmed values, check the phone against the
        /// database, then update or insert. Every early return still passes through finally, which
        /// clears IsBusy.
        /// </summary>
        private async Task SaveAsync()
        {
            // Rejects a second call while one is in progress. Setting IsBusy next also disables
            // both commands.
            if (IsBusy) return;
            IsBusy = true;

            try
            {
                // Placed inside the try so that finally still resets IsBusy.
                if (IsViewOnly || IsReadOnly) return;

                var name = (FullName ?? string.Empty).Trim();
                // Normalized again here, so the value that is checked and stored is the canonical
                // form.
                var phone = NormalizeSaudiPhone(Phone);
                var job = (JobTitle ?? string.Empty).Trim();
                var email = (Email ?? string.Empty).Trim();

                // تحقق من الحقول الإلزامية (UI أصلاً يمنع، لكن للأمان)
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone) ||
                    string.IsNullOrWhiteSpace(job) || string.IsNullOrWhiteSpace(email) || HireDate == default)
                {
                    // Each rejection plays the exclamation sound and shows a modal message, then
                    // returns with nothing written.
                    System.Media.SystemSounds.Exclamation.Play();
                    MessageBox.Show("فضلاً أكمل الحقول المطلوبة.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // تحقق قياسي لجوال سعودي
                if (!IsSaudiMobileValid(phone))
                {
                    System.Media.SystemSounds.Exclamation.Play();
                    MessageBox.Show(
                        "رقم الجوال غير صحيح. أدخل رقم جوال سعودي صحيح مثل: 05XXXXXXXX.",
                        "الموظفون",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Checks the flags rather than the decimals, so a blank pay field is valid and
                // saves as zero.
                if (HasCompensationValidationError())
                {
                    System.Media.SystemSounds.Exclamation.Play();
                    MessageBox.Show(
                        "حقول الراتب والبدلات يجب أن تكون قيمًا رقمية فقط، ولا تقبل الحروف أو القيم السالبة.",
                        "الموظفون",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                using var db = AppDbContextFactory.CreateDbContext();

                // منع التكرار داخل النظام: الجوال يجب أن يكون فريدًا
                var phoneExists = await db.Employees
                    .AsNoTracking()
                    .AnyAsync(x => x.Phone == phone && x.Id != EmployeeId);

                if (phoneExists)
                {
                    System.Media.SystemSounds.Exclamation.Play();
                    MessageBox.Show("رقم الجوال مستخدم مسبقًا لموظف آخر.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // EDIT
                if (EmployeeId > 0)
                {
                    // Loads the tracked entity, so the assignments below become an update on
                    // SaveChangesAsync. A row deleted since loading gives the not-found message.
                    var emp = await db.Employees.FindAsync(EmployeeId);
                    if (emp == null)
                    {
                        MessageBox.Show("تعذر العثور على الموظف للتعديل.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    emp.FullName = name;
                    emp.Phone = phone;
                    emp.JobTitle = job;
                    emp.BaseSalary = BaseSalary;
                    emp.HousingAllowance = HousingAllowance;
                    emp.TransportationAllowance = TransportationAllowance;
                    emp.OtherAllowances = OtherAllowances;
                    emp.Email = email;
                    emp.IsActive = IsActive;
                    emp.Notes = Notes;
                    emp.HireDate = HireDate.Date; // pure date

                    await db.SaveChangesAsync();

                    // علامة تحديث عامة
                    AppEvents.RaiseEmployeesChanged();

                    // MessageBox.Show blocks until dismissed, so the window closes only after the
                    // user acknowledges the message.
                    MessageBox.Show("تم حفظ تعديلات الموظف بنجاح.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Passing true tells the owner that the record was saved.
                    try { CloseRequested?.Invoke(true); } catch { }
                    return;
                }

                // ADD
                var newEmp = new Employee
                {
                    FullName = name,
                    Phone = phone,
                    JobTitle = job,
                    BaseSalary = BaseSalary,
                    HousingAllowance = HousingAllowance,
                    TransportationAllowance = TransportationAllowance,
                    OtherAllowances = OtherAllowances,
                    Email = email,
                    IsActive = IsActive,
                    Notes = Notes,
                    HireDate = HireDate.Date // pure date
                };

                // Inserts the row. The created event below reads newEmp.Id only after this save
                // completes.
                db.Employees.Add(newEmp);
                await db.SaveChangesAsync();

                // ✅ مهم: بث حدث موظف جديد عشان ينزل بالبيانات للموظف مباشرة
                AppEvents.RaiseEmployeeCreated(new EmployeeCreatedEvent
                {
                    EmployeeId = newEmp.Id,
                    FullName = newEmp.FullName ?? string.Empty,
                    Phone = newEmp.Phone ?? string.Empty,
                    JobTitle = newEmp.JobTitle ?? string.Empty,
                    Email = newEmp.Email ?? string.Empty,
                    CreatedAtUtc = DateTime.UtcNow
                });

                // علامة تحديث عامة
                AppEvents.RaiseEmployeesChanged();

                MessageBox.Show("تم حفظ الموظف بنجاح.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Information);
                try { CloseRequested?.Invoke(true); } catch { }
            }
            catch (DbUpdateException ex) when (IsDuplicatePhoneViolation(ex))
            {
                // Reached when the database rejects a phone that passed the earlier AnyAsync
                // check, for example when another row took the same number between the check and
                // the save. The user sees the same message as the pre-check.
                System.Media.SystemSounds.Exclamation.Play();
                MessageBox.Show("رقم الجوال مستخدم مسبقًا لموظف آخر.", "الموظفون", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure, including other database errors, is shown with the exception
                // text. The form stays open, so the user can retry.
                MessageBox.Show("تعذر حفظ الموظف: " + ex.Message, "الموظفون", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path, including the early returns, and re-enables both
                // commands.
                IsBusy = false;
            }
        }

        private void Cancel()
        {
            // Closes with false; nothing is written or undone here.
            try { CloseRequested?.Invoke(false); } catch { }
        }

        /// <summary>
        /// True when any pay text field holds unparsable or negative input.
        /// </summary>
        private bool HasCompensationValidationError()
            => _isBaseSalaryInvalid
               || _isHousingAllowanceInvalid
               || _isTransportationAllowanceInvalid
               || _isOtherAllowancesInvalid;

        private void UpdateCompensationValidationState()
        {
            CompensationValidationMessage = HasCompensationValidationError()
                ? "حقول الراتب والبدلات يجب أن تكون قيمًا رقمية فقط، ولا تقبل الحروف أو القيم السالبة."
                : string.Empty;
        }

        /// <summary>
        /// Blank input returns true with 0, so an empty field means zero. Otherwise the Arabic
        /// digits are converted first, the text is parsed, and negative results are rejected.
        /// Example: "٢٥٠٠" becomes "2500" and yields 2500, while "-10" parses but returns false.
        /// </summary>
        private static bool TryParseCompensation(string? input, out decimal value)
        {
            value = 0m;

            if (string.IsNullOrWhiteSpace(input))
                return true;

            var normalized = NormalizeDecimalInput(input);

            // The current culture is tried first, so its separators take priority. When it rejects
            // the text, the invariant culture still accepts '.' as the decimal point, so
            // "1,250.50" can fall back to 1250.50.
            if (!decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value)
                && !decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;

            if (value < 0m)
                return false;

            return true;
        }

        /// <summary>
        /// Maps Arabic-Indic digits (U+0660 to U+0669) and extended Arabic-Indic digits (U+06F0 to
        /// U+06F9) to ASCII 0 to 9. It also maps the Arabic decimal separator to '.' and the Arabic
        /// thousands separator to ','. Every other character passes through for the parser to
        /// judge. Example: "١٢٬٥٠٠٫٧٥" becomes "12,500.75".
        /// </summary>
        private static string NormalizeDecimalInput(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var raw = input.Trim();
            var sb = new StringBuilder(raw.Length);

            foreach (var ch in raw)
            {
                if (ch >= '٠' && ch <= '٩')
                {
                    // The digit value is the offset from its range's zero: '٧' minus '٠' is 7,
                    // which gives '7'.
                    sb.Append((char)('0' + (ch - '٠')));
                    continue;
                }

                if (ch >= '۰' && ch <= '۹')
                {
                    sb.Append((char)('0' + (ch - '۰')));
                    continue;
                }

                if (ch == '٫')
                {
                    sb.Append('.');
                    continue;
                }

                if (ch == '٬')
                {
                    sb.Append(',');
                    continue;
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Zero is shown as an empty box, which TryParseCompensation reads back as zero. Other
        /// values use the invariant culture with at most two decimals. Example: 1500.5 gives
        /// "1500.5" and 1500.256 gives "1500.26", while the decimal itself keeps 1500.256.
        /// </summary>
        private static string FormatDecimalForInput(decimal value)
        {
            if (value == 0m)
                return string.Empty;

            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the provider message, taking the inner exception when present. It counts as a
        /// phone duplicate if it names the phone index, or mentions a duplicate key together with
        /// Employees and Phone. Any other text, or an exception while checking, yields false, so
        /// the general handler reports it instead.
        /// </summary>
        private static bool IsDuplicatePhoneViolation(DbUpdateException ex)
        {
            try
            {
                var msg = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
                if (string.IsNullOrWhiteSpace(msg)) return false;

                // SQL Server unique index name from your DB:
                // IX_Employees_Phone
                if (msg.Contains("IX_Employees_Phone", StringComparison.OrdinalIgnoreCase)) return true;

                // Generic duplicate-key hint
                if (msg.Contains("duplicate key", StringComparison.OrdinalIgnoreCase) &&
                    msg.Contains("Employees", StringComparison.OrdinalIgnoreCase) &&
                    msg.Contains("Phone", StringComparison.OrdinalIgnoreCase)) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only the digits, drops a leading 966 and prefixes 0 when the rest starts with 5.
        /// Example: "+966 50-123-4567" becomes "966501234567", then "501234567", then "0501234567".
        /// Other input is returned as bare digits, so "12345" stays "12345" and is rejected later
        /// by IsSaudiMobileValid.
        /// </summary>
        private static string NormalizeSaudiPhone(string? input)
        {
            // نقبل أشكال: 05xxxxxxxx أو 9665xxxxxxxx أو +9665xxxxxxxx
            // نرجع 05xxxxxxxx
            try
            {
                if (string.IsNullOrWhiteSpace(input)) return string.Empty;

                var raw = input.Trim();

                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < raw.Length; i++)
                {
                    var ch = raw[i];
                    // char.IsDigit also accepts other Unicode decimal digits, such as Arabic-Indic
                    // ones, and they are converted to ASCII digits.
                    if (char.IsDigit(ch)) sb.Append((char)('0' + (int)char.GetNumericValue(ch)));
                }

                var digits = sb.ToString();
                if (digits.StartsWith("966", StringComparison.Ordinal)) digits = digits.Substring(3);

                // الآن من المفترض يكون 5xxxxxxxx أو 0xxxxxxxx
                if (!digits.StartsWith("0", StringComparison.Ordinal) && digits.StartsWith("5", StringComparison.Ordinal))
                    digits = "0" + digits;

                return digits;
            }
            catch
            {
                // If anything throws, the trimmed input is returned without normalization.
                return (input ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Normalizes first, so forms with a prefix or separators are accepted. The result must
        /// then be exactly 10 characters, start with "05" and contain only digits. Example:
        /// "0501234567" passes, and "050123456" fails on length.
        /// </summary>
        private static bool IsSaudiMobileValid(string? phone)
        {
            // قياس جوال سعودي في هذا النظام:
            // - 10 أرقام
            // - يبدأ بـ 05
            try
            {
                if (string.IsNullOrWhiteSpace(phone)) return false;
                var p = NormalizeSaudiPhone(phone);
                if (p.Length != 10) return false;
                if (!p.StartsWith("05", StringComparison.Ordinal)) return false;

                // تأكد أنها أرقام فقط
                for (int i = 0; i < p.Length; i++)
                {
                    if (!char.IsDigit(p[i])) return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }


    }
}
