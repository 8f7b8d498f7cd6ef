/*
 * The case wizard's members that its other parts call but that were missing: loading a saved case
 * into the form (LoadCaseInternalAsync), recomputing the edit right (RecalcCanEditAsync, the same
 * rule the wizard view applies), the powers of attorney offered for the chosen customer, the
 * primary lawyer's display name, and the small current-user and customer-list helpers that the
 * customer loader in _Logic reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once the wizard is torn down; nothing disposes the wizard yet, so it stays false and
        /// the customer loader's follow-up steps always run.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Customers outside the user's own list may see every customer: admin-like users.
        /// </summary>
        private bool CanSeeAll => IsAdminLike(_authContext ?? AuthService.GetCurrentUser());

        /// <summary>The signed-in user's id, or 0.</summary>
        private int CurrentUserIdOrZero => GetCurrentUserIdSafe();

        /// <summary>The signed-in user's id, or 0.</summary>
        private int ReadCurrentUserId() => GetCurrentUserIdSafe();

        /// <summary>The default collection view over Customers (the order the picker shows).</summary>
        public ICollectionView CustomersView => CollectionViewSource.GetDefaultView(_customers);

        /// <summary>
        /// The lawyer and customer currently shown on the form, so a customer-list reload can keep
        /// the form's customer when it belongs to the signed-in user.
        /// </summary>
        private FormLookupInfo LookupInfo => new FormLookupInfo
        {
            UserId = PrimaryLawyerUserId ?? 0,
            CustomerId = CustomerId
        };

        /// <summary>The form's primary lawyer and customer.</summary>
        private sealed class FormLookupInfo
        {
            /// <summary>The form's primary lawyer (0 when none).</summary>
            public int UserId { get; init; }
            /// <summary>The form's customer.</summary>
            public int? CustomerId { get; init; }
        }

        /// <summary>
        /// The signed-in user as id and name, or null when nobody is signed in.
        /// </summary>
        private static UserLiteDto? TryGetCurrentUserFromSession()
        {
            try
            {
                var ctx = AuthService.GetCurrentUser();
                if (ctx == null || ctx.UserId <= 0) return null;
                return new UserLiteDto
                {
                    Id = ctx.UserId,
                    FullName = string.IsNullOrWhiteSpace(ctx.FullName) ? ctx.Username : ctx.FullName
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the name of the case's primary lawyer (PrimaryLawyerUserId) in MainLawyerName,
        /// falling back to the selected customer's primary lawyer name. Failures leave the name as
        /// it is.
        /// </summary>
        private async Task RefreshPrimaryLawyerDisplayAsync()
        {
            try
            {
                var userId = PrimaryLawyerUserId ?? 0;
                string? name = null;
                if (userId > 0)
                {
                    using var db = GetDb(out _);
                    name = await db.Users.AsNoTracking()
                        .Where(u => u.Id == userId)
                        .Select(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName)
                        .FirstOrDefaultAsync();
                }

                MainLawyerName = !string.IsNullOrWhiteSpace(name)
                    ? name
                    : (SelectedCustomer?.PrimaryLawyerName ?? string.Empty);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Active powers of attorney of the current customer, newest first; SetValidPowers then
        /// drops expired ones (except the edited case's own power).
        /// </summary>
        private IEnumerable<PowerOfAttorneyPickItem> LoadValidPowersForCurrentCustomer()
        {
            var cid = CustomerId ?? SelectedCustomer?.Id ?? 0;
            if (cid <= 0)
                return Array.Empty<PowerOfAttorneyPickItem>();

            using var db = GetDb(out _);
            return db.PowersOfAttorney.AsNoTracking()
                .Where(p => p.CustomerId == cid && p.IsActive)
                .OrderByDescending(p => p.IssueDate ?? p.CreatedAt)
                .ThenByDescending(p => p.Id)
                .ToList()
                .Select(ToPickItem)
                .ToList();
        }

        /// <summary>
        /// Loads one power of attorney by id whatever its expiry or active flag (the power already
        /// linked to an edited case), or null.
        /// </summary>
        private PowerOfAttorneyPickItem? TryLoadPowerByIdEvenIfExpired(int powerId)
        {
            if (powerId <= 0) return null;
            try
            {
                using var db = GetDb(out _);
                var p = db.PowersOfAttorney.AsNoTracking().FirstOrDefault(x => x.Id == powerId);
                return p == null ? null : ToPickItem(p);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A power as a pick item: its number, the principal's name when known, and its expiry.
        /// </summary>
        private static PowerOfAttorneyPickItem ToPickItem(PowerOfAttorney p)
        {
            var expires = p.ExpiryDate.HasValue ? DateOnly.FromDateTime(p.ExpiryDate.Value) : (DateOnly?)null;
            var display = p.PowerNumber;
            if (!string.IsNullOrWhiteSpace(p.PrincipalName))
                display += " - " + p.PrincipalName.Trim();
            if (expires.HasValue)
                display += " (تنتهي " + expires.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";

            return new PowerOfAttorneyPickItem
            {
                Id = p.Id,
                Display = display,
                ExpiresOn = expires,
                CustomerId = p.CustomerId
            };
        }

        /// <summary>
        /// Recomputes CanEdit with the rule the wizard view uses: nobody signed in cannot edit;
        /// admin-like users can; otherwise the case's customer must exist and the user must be its
        /// primary lawyer or creator, a team lead whose team holds that owner, or, for a saved
        /// case, a co-lawyer linked to the customer.
        /// </summary>
        private async Task RecalcCanEditAsync()
        {
            var canEdit = false;
            try
            {
                var ctx = _authContext ?? AuthService.GetCurrentUser();
                var me = GetCurrentUserIdSafe();
                if (me > 0)
                {
                    if (IsAdminLike(ctx))
                    {
                        canEdit = true;
                    }
                    else
                    {
                        var cid = CustomerId ?? 0;
                        if (cid > 0)
                        {
                            using var db = GetDb(out _);
                            var cust = await db.Customers.AsNoTracking()
                                .Where(c => c.Id == cid)
                                .Select(c => new { c.PrimaryLawyerUserId, c.CreatedByUserId })
                                .FirstOrDefaultAsync();

                            if (cust != null)
                            {
                                var primary = cust.PrimaryLawyerUserId ?? 0;
                                if (primary == me || cust.CreatedByUserId == me)
                                    canEdit = true;
                                else if (IsTeamLike(ctx) && IsOwnerInMyTeam(ctx, primary > 0 ? primary : cust.CreatedByUserId))
                                    canEdit = true;
                                else if (EditingLegalCaseId.GetValueOrDefault() > 0 && await IsCoLawyerAsync(db, cid, me))
                                    canEdit = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                canEdit = false;
            }

            SetCanEditSafe(canEdit);
        }

        /// <summary>
        /// Loads a saved case into the form: its fields, customer (added to the picker when the
        /// user's list lacks it), power of attorney (even if expired since), sessions, attachments
        /// and status history, then recomputes the edit right. While it runs, IsBusy and
        /// _isLoadingCase are set, so the judgment prompt and customer-list refreshes wait; a
        /// refresh that arrived meanwhile runs at the end.
        /// </summary>
        private async Task LoadCaseInternalAsync(int legalCaseId)
        {
            if (legalCaseId <= 0)
                return;

            var previousIsLoadingCase = _isLoadingCase;
            _isLoadingCase = true;
            IsBusy = true;
            AppDbContext? db = null;
            try
            {
                db = GetDb(out _);
                var c = await db.LegalCases.AsNoTracking()
                    .Include(x => x.CreatedByUser)
                    .FirstOrDefaultAsync(x => x.Id == legalCaseId);

                if (c == null)
                {
                    SaveStatusMessage = "القضية غير موجودة ❌";
                    return;
                }

                EditingLegalCaseId = c.Id;

                // The customer: picked from the list, or added to it when the user's own list lacks it.
                if (!_customers.Any(x => x.Id == c.CustomerId))
                {
                    var extra = await db.Customers.AsNoTracking()
                        .Where(x => x.Id == c.CustomerId)
                        .Select(x => new CustomerLookupItem
                        {
                            Id = x.Id,
                            Display = $"#{x.Id}" + (x.MinistryNumber != null ? $" | م.و: {x.MinistryNumber}" : "") + $" | {x.Name}",
                            PrimaryLawyerName = db.Users.Where(u => u.Id == x.PrimaryLawyerUserId).Select(u => u.FullName).FirstOrDefault(),
                            PrimaryLawyerUserId = x.PrimaryLawyerUserId,
                            CreatedByUserId = x.CreatedByUserId
                        })
                        .FirstOrDefaultAsync();
                    if (extra != null)
                        _customers.Add(extra);
                }

                // The case's own power may have expired since; it stays selectable for this case.
                _editingCasePowerIdAllowExpired = c.PrimaryPowerOfAttorneyId;
                _pendingSelectPowerId = c.PrimaryPowerOfAttorneyId;
                TrySelectCustomerFromId(c.CustomerId);
                CustomerId = c.CustomerId;
                PrimaryLawyerUserId = c.PrimaryLawyerUserId;
                RefreshValidPowers();

                // Each Gregorian date recomputes its Hijri text; a stored Hijri text is used only
                // when no Gregorian date was stored.
                CaseNumber = c.CaseNumber;
                SelectedCaseTypeEnum = c.CaseType;
                SelectedCourtTypeEnum = c.Court;
                City = c.City;
                LitigationLevel = c.LitigationLevel;
                AppealCaseNumber = c.AppealCaseNumber;
                SupremeCaseNumber = c.SupremeCaseNumber;
                EnforcementNumber = c.EnforcementNumber;
                FiledOnText = c.FiledOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (c.FiledOn == null && !string.IsNullOrWhiteSpace(c.FiledOnHijriDisplay))
                    FiledOnHijriDisplay = c.FiledOnHijriDisplay;
                AppealDeadlineText = c.AppealDeadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (c.AppealDeadline == null && !string.IsNullOrWhiteSpace(c.AppealDeadlineHijriDisplay))
                    AppealDeadlineHijriDisplay = c.AppealDeadlineHijriDisplay;
                CassationDeadlineText = c.CassationDeadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (c.CassationDeadline == null && !string.IsNullOrWhiteSpace(c.CassationDeadlineHijriDisplay))
                    CassationDeadlineHijriDisplay = c.CassationDeadlineHijriDisplay;
                FeesAmount = c.FeesAmount?.ToString("0.##", CultureInfo.InvariantCulture);
                Plaintiff = c.Plaintiff;
                Defendant = c.Defendant;
                Description = c.Description;
                Notes = c.Notes;
                IsActive = c.IsActive;
                FollowUpSnoozedUntil = c.FollowUpSnoozedUntil;
                IsFollowUpHidden = c.IsFollowUpHidden;
                FollowUpHiddenReason = c.FollowUpHiddenReason;
                CreatedAtDisplay = DateTime.SpecifyKind(c.CreatedAt, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                CreatedByDisplay = c.CreatedByUser != null
                    ? (string.IsNullOrWhiteSpace(c.CreatedByUser.FullName) ? c.CreatedByUser.Username : c.CreatedByUser.FullName)
                    : string.Empty;

                // Sessions first: the status list offered depends on whether sessions exist.
                await SessionsVm.LoadSessionsAsync(c.Id);
                RebuildStatusItemsCore(c.Status);
                SelectedStatusEnum = c.Status;
                CurrentStage = c.CurrentStage;

                await LoadAttachmentsForCaseAsync(db, c.Id);
                await LoadStatusHistoryAsync(db, c.Id);
                await RefreshPrimaryLawyerDisplayAsync();

                try { UpdateNextSessionAlert(); } catch { }
                OnPropertyChanged(nameof(ShowSessionsSection));
                OnPropertyChanged(nameof(ShowAppealFields));
                OnPropertyChanged(nameof(ShowObjectionDeadlineFields));
                OnPropertyChanged(nameof(ShowSupremeFields));
                OnPropertyChanged(nameof(ShowEnforcementFields));
                NotifyAppealWorkflowStateChanged();
                SaveStatusMessage = null;
            }
            catch (Exception ex)
            {
                LogException("LoadCaseInternalAsync", ex);
                SaveStatusMessage = "تعذر تحميل القضية ❌";
            }
            finally
            {
                db?.Dispose();
                IsBusy = false;
                _isLoadingCase = previousIsLoadingCase;
            }

            await RecalcCanEditAsync();
            RaiseCommandsCanExecuteChanged();

            if (_pendingCustomersRefresh && !_isLoadingCase)
            {
                _pendingCustomersRefresh = false;
                OnCustomersChanged();
            }
        }
    }
}
