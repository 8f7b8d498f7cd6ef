/*
 * Creates or updates a client record after checking the caller's rights and the client type, then
 * synchronises the client's co-lawyer links and announces the change. CreateOrUpdateAsync does the
 * work inside one database transaction that runs under the context's execution strategy. It reads
 * the caller from the static ResolveAuthContext hook and passes it to the role helpers and to
 * CanEditCustomer. A new record gets its code from NumberingService. Authorized persons are
 * replaced in full, and attachments are merged by Id. A first save gives a new client its Id,
 * which the co-lawyer step then uses. Events are raised only after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Contracts;
using IxreNor.Infrastructure;
using IxreNor.Entities;
using IxreNor.Contracts.Services;
using IxreNor.Common;
using IxreNor.Helpers;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public partial class CustomersService : ICustomersService
    {
        /// <summary>
        /// Static and shared by every instance. When it is unset, or its delegate returns null,
        /// GetAuth falls back to AuthContext.Empty(), so callers always get a non-null context.
        /// </summary>
        public static Func<AuthContext>? ResolveAuthContext { get; set; }

        private static AuthContext GetAuth()
            => ResolveAuthContext?.Invoke() ?? AuthContext.Empty();

        private static bool IsAdminLike(AuthContext a)
            => a is not null && (
                a.IsSystem
                || a.IsAdmin
                || a.HasRole("Admin")
                || a.HasRole("Admin")
                || a.HasRole("admin")
                || a.HasRole("sysadmin")
                || a.HasRole("administrator")
                || a.HasRole("root")
                || a.HasRole("system-admin")
                || a.HasRole("AdminRole"));

        private static bool IsPrimaryLawyer(AuthContext a)
            => a.HasRole("Lawyer.Primary") || a.HasRole("lawyer.primary");

        private static bool IsAssociateLawyer(AuthContext a)
            => a.HasRole("Lawyer.Associate") || a.HasRole("lawyer.associate");

        private static bool IsAccountant(AuthContext a)
            => a.HasRole("Finance.Accountant") || a.HasRole("accountant");

        private static bool IsTeamManager(AuthContext a)
            => a.HasRole("Team.Manager") || a.HasRole("team_manager") || a.HasRole("manager");

        /// <summary>
        /// A plain "lawyer" role counts here only when neither the primary nor the associate lawyer
        /// role is also held, so each user falls into at most one lawyer group.
        /// </summary>
        private static bool IsGenericLawyer(AuthContext a)
            => a.HasRole("lawyer") && !IsPrimaryLawyer(a) && !IsAssociateLawyer(a);

        /// <summary>
        /// Admin-like users may always edit. For an existing client, access is granted to its
        /// creator, to a primary or generic lawyer who is its primary lawyer, or to any lawyer
        /// linked to it through a CustomerCoLawyer row. When customerIfAny is null, the call is
        /// asking about creating a client, which is allowed only for primary or generic lawyers.
        /// </summary>
        private static bool CanEditCustomer(AppDbContext db, AuthContext auth, Customer? customerIfAny)
        {
            if (IsAdminLike(auth))
                return true;

            if (customerIfAny is not null)
            {
                if (customerIfAny.CreatedByUserId == auth.UserId)
                    return true;

                if ((IsPrimaryLawyer(auth) || IsGenericLawyer(auth)) && customerIfAny.PrimaryLawyerUserId == auth.UserId)
                    return true;

                if (IsPrimaryLawyer(auth) || IsGenericLawyer(auth) || IsAssociateLawyer(auth))
                {
                    try
                    {
                        int cid = customerIfAny.Id;
                        int uid = auth.UserId;

                        // The database lookup runs only for positive ids. An unsaved client (Id 0)
                        // or an anonymous context (UserId 0) therefore never matches a link row.
                        if (cid > 0 && uid > 0 &&
                            db.Set<CustomerCoLawyer>().Any(x => x.CustomerId == cid && x.UserId == uid))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // An existing client that matched none of the rules above is refused, even for a
                // user who would be allowed to create new clients.
                return false;
            }

            if (IsPrimaryLawyer(auth) || IsGenericLawyer(auth))
                return true;

            return false;
        }

        /// <summary>
        /// Decides whether the PrimaryLawyerUserId sent by the caller is honoured. Without this
        /// right, the primary lawyer is forced to the caller on create and kept unchanged on
        /// update.
        /// </summary>
        private static bool CanChangePrimaryLawyer(AuthContext auth)
        {
            if (auth is null) return false;

            if (IsAdminLike(auth)) return true;
            if (auth.IsTeamLead) return true;
            if (IsTeamManager(auth)) return true;
            if (auth.CanEditAll) return true;

            return false;
        }

        /// <summary>
        /// A default or MinValue date is treated as "not given" and becomes the current UTC time.
        /// Unspecified values are read as local time. For example, 10:00 Unspecified on a UTC+3
        /// machine becomes 07:00 UTC, and a Utc value passes through unchanged.
        /// </summary>
        private static DateTime NormalizeToUtc(DateTime dt)
        {
            if (dt == default(DateTime) || dt == DateTime.MinValue)
                return DateTime.UtcNow;

            if (dt.Kind == DateTimeKind.Utc)
                return dt;

            if (dt.Kind == DateTimeKind.Unspecified)
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);

            return dt.ToUniversalTime();
        }

        /// <summary>
        /// A null list counts as empty. At least one entry must have a non-blank FullName.
        /// </summary>
        private static bool HasValidAuthorizedPerson(IEnumerable<AuthorizedPersonDto>? authorizedPersons)
            => (authorizedPersons ?? Enumerable.Empty<AuthorizedPersonDto>()).Any(IsValidAuthorizedPerson);

        private static bool IsValidAuthorizedPerson(AuthorizedPersonDto authorizedPerson)
            => !string.IsNullOrWhiteSpace(authorizedPerson?.FullName);

        /// <summary>
        /// Checks that the input is present before any database work, so a missing dto, type or
        /// name fails without opening a context.
        /// </summary>
        public async Task<ServiceResult> CreateOrUpdateAsync(CustomerSaveDto dto)
        {
            if (dto is null)
                return ServiceResult.Fail("البيانات فارغة.");

            if (dto.CustomerTypeId <= 0)
                return ServiceResult.Fail("نوع العميل مطلوب.");

            if (string.IsNullOrWhiteSpace(dto.Name))
                return ServiceResult.Fail("الاسم مطلوب.");

            using var db = AppDbContextFactory.CreateDbContext();
            // The transaction is started inside the strategy's delegate so that a retrying
            // strategy replays the whole unit. The outcome leaves the delegate through the
            // captured finalResult, which stays "failed" unless the end of the try block is
            // reached.
            var strategy = db.Database.CreateExecutionStrategy();
            var finalResult = ServiceResult.Fail("تعذر الحفظ.");

            await strategy.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    var auth = GetAuth();

                    var customerType = await db.Set<CustomerType>()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.Id == dto.CustomerTypeId);

                    if (customerType == null)
                    {
                        await tx.RollbackAsync();
                        finalResult = ServiceResult.Fail("نوع العميل غير صحيح.");
                        return;
                    }

                    // Whether a type needs a representative is decided from the type's Arabic and
                    // English names. Only entries with a non-blank FullName count, because those
                    // are the only entries that get saved.
                    if (CustomerTypeRules.RequiresAuthorizedPerson(customerType.NameAr, customerType.NameEn) &&
                        !HasValidAuthorizedPerson(dto.AuthorizedPersons))
                    {
                        await tx.RollbackAsync();
                        finalResult = ServiceResult.Fail("هذا النوع من العملاء يمثل كيانًا؛ يجب إضافة مفوض واحد على الأقل قبل الحفظ.");
                        return;
                    }

                    Customer? existing = null;
                    bool isNew = true;

                    // A positive Id takes precedence over Code. A Code is used only when Id is 0
                    // or less. When neither is given the record is new. A key that finds no row
                    // fails instead of creating a client.
                    if (dto.Id > 0)
                    {
                        isNew = false;
                        existing = await db.Set<Customer>()
                            .Include(c => c.AuthorizedPersons)
                            .Include(c => c.Attachments)
                            .FirstOrDefaultAsync(c => c.Id == dto.Id);

                        if (existing is null)
                        {
                            await tx.RollbackAsync();
                            finalResult = ServiceResult.Fail("تعذر العثور على العميل للتعديل (المعرف غير موجود).");
                            return;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(dto.Code))
                    {
                        isNew = false;
                        existing = await db.Set<Customer>()
                            .Include(c => c.AuthorizedPersons)
                            .Include(c => c.Attachments)
                            .FirstOrDefaultAsync(c => c.Code == dto.Code);

                        if (existing is null)
                        {
                            await tx.RollbackAsync();
                            finalResult = ServiceResult.Fail("تعذر العثور على العميل للتعديل (الكود غير موجود).");
                            return;
                        }
                    }

                    // This runs with existing still null for a new client, which selects
                    // CanEditCustomer's create rules.
                    if (!CanEditCustomer(db, auth, existing))
                    {
                        await tx.RollbackAsync();
                        finalResult = ServiceResult.Fail("لا تملك صلاحية تعديل/إنشاء هذا العميل.");
                        return;
                    }

                    string? assignedOrProvidedCode = null;

                    if (isNew)
                    {
                        // In SQLite mode the numbering call is given this context. Otherwise it is
                        // called without one. The assigned code is also written back into
                        // dto.Code.
                        if (AppDbContextFactory.IsSqliteMode)
                            assignedOrProvidedCode = await NumberingService.GetNextCustomerCodeAsync(db);
                        else
                            assignedOrProvidedCode = await NumberingService.GetNextCustomerCodeAsync();

                        dto.Code = assignedOrProvidedCode ?? string.Empty;

                        // Tracked as Added here, so the field assignments below apply to new and
                        // existing rows alike.
                        existing = new Customer
                        {
                            Code = dto.Code,
                            CreatedAt = DateTime.UtcNow,
                            RegistrationDate = DateTime.UtcNow,
                            VisibilityScope = (int)Common.VisibilityScope.Department,
                            CreatedByUserId = auth.UserId
                        };

                        await db.AddAsync(existing);
                    }

                    existing!.CustomerTypeId = dto.CustomerTypeId;
                    existing.Name = dto.Name.Trim();
                    existing.IdOrRegNo = dto.IdOrRegNo ?? "";
                    existing.MobileDialCode = dto.MobileDialCode ?? "";
                    existing.Mobile = dto.Mobile ?? "";
                    existing.PhoneDialCode = dto.PhoneDialCode ?? "";
                    existing.Phone = dto.Phone ?? "";
                    existing.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim().ToLowerInvariant();
                    existing.NationalityIso2 = dto.NationalityIso2;

                    existing.ShortAddress = dto.Address?.ShortAddress ?? "";
                    existing.BuildingNo = dto.Address?.BuildingNo ?? "";
                    existing.Street = dto.Address?.Street ?? "";
                    existing.SubNo = dto.Address?.SubNo ?? "";
                    existing.District = dto.Address?.District ?? "";
                    existing.PostalCode = dto.Address?.PostalCode ?? "";
                    existing.City = dto.Address?.City ?? "";
                    existing.CountryIso2 = dto.Address?.CountryIso2 ?? "";

                    // This replaces the RegistrationDate set in the initializer above. A missing
                    // date still ends up as the current UTC time, through NormalizeToUtc.
                    existing.RegistrationDate = NormalizeToUtc(dto.RegisterDate);

                    int? primaryIdToUse;
                    if (isNew)
                    {
                        // Example: caller 7 without the change right sends PrimaryLawyerUserId 12,
                        // and the client is saved with 7. With the right, 12 is used, and a null
                        // value falls back to 7 on create or to the stored value on update.
                        primaryIdToUse = CanChangePrimaryLawyer(auth) ? (dto.PrimaryLawyerUserId ?? auth.UserId) : auth.UserId;
                    }
                    else
                    {
                        primaryIdToUse = CanChangePrimaryLawyer(auth) ? (dto.PrimaryLawyerUserId ?? existing.PrimaryLawyerUserId) : existing.PrimaryLawyerUserId;
                    }

                    existing.PrimaryLawyerUserId = primaryIdToUse;

                    if (!isNew)
                    {
                        // Existing authorized persons are deleted and rebuilt from the dto rather
                        // than matched, so any row missing from the dto is removed. Entries with a
                        // blank FullName are dropped.
                        db.RemoveRange(existing.AuthorizedPersons);
                    }

                    existing.AuthorizedPersons = new List<CustomerAuthorizedPerson>();

                    if (dto.AuthorizedPersons != null)
                    {
                        foreach (var p in dto.AuthorizedPersons.Where(IsValidAuthorizedPerson))
                        {
                            existing.AuthorizedPersons.Add(new CustomerAuthorizedPerson
                            {
                                FullName = p.FullName ?? "",
                                Relation = p.Relation ?? "",
                                NationalId = p.NationalId ?? "",
                                DialCode = p.DialCode ?? "",
                                Mobile = p.Mobile ?? "",
                                NationalityIso2 = p.NationalityIso2,
                                Email = p.Email
                            });
                        }
                    }

                    var incomingAttachments = dto.Attachments ?? new List<AttachmentDto>();

                    foreach (var att in incomingAttachments)
                    {
                        // Normalises the incoming dto objects in place, with "file" as the
                        // fallback name, so every branch below stores the normalised values.
                        att.FileName = AttachmentFileNameHelper.NormalizeFileNameForStorage(att.FileName, "file");
                        att.ContentType = AttachmentFileNameHelper.NormalizeContentTypeForStorage(att.ContentType);
                    }

                    if (isNew)
                    {
                        existing.Attachments = new List<CustomerAttachment>();

                        foreach (var att in incomingAttachments)
                        {
                            existing.Attachments.Add(new CustomerAttachment
                            {
                                FileName = att.FileName ?? "file",
                                ContentType = att.ContentType ?? "application/octet-stream",
                                Bytes = att.Bytes ?? Array.Empty<byte>(),
                                CreatedAt = DateTime.UtcNow
                            });
                        }
                    }
                    else
                    {
                        existing.Attachments ??= new List<CustomerAttachment>();

                        // Update merge: stored attachments whose Id is absent from the dto are
                        // deleted. Example: stored {1,2}, incoming {2, Id 0 with bytes} → 1 is
                        // removed, 2 is updated, and a new row is added.
                        var incomingIds = incomingAttachments
                            .Where(a => a.Id > 0)
                            .Select(a => a.Id)
                            .ToHashSet();

                        var toRemove = existing.Attachments
                            .Where(a => !incomingIds.Contains(a.Id))
                            .ToList();

                        if (toRemove.Count > 0)
                            db.RemoveRange(toRemove);

                        foreach (var att in incomingAttachments)
                        {
                            if (att.Id > 0)
                            {
                                var storedAttachment = existing.Attachments.FirstOrDefault(a => a.Id == att.Id);
                                if (storedAttachment == null)
                                {
                                    // An Id that matches no stored row of this client is added as
                                    // a fresh attachment, but only when it carries content. The
                                    // dto's Id is not reused.
                                    if (att.HasContent)
                                    {
                                        existing.Attachments.Add(new CustomerAttachment
                                        {
                                            FileName = att.FileName ?? "file",
                                            ContentType = att.ContentType ?? "application/octet-stream",
                                            Bytes = att.Bytes ?? Array.Empty<byte>(),
                                            CreatedAt = DateTime.UtcNow
                                        });
                                    }
                                }
                                else
                                {
                                    storedAttachment.FileName = att.FileName ?? "file";
                                    storedAttachment.ContentType = att.ContentType ?? "application/octet-stream";
                                    // Without new content, only the name and content type change
                                    // and the stored bytes are kept.
                                    if (att.HasContent)
                                        storedAttachment.Bytes = att.Bytes ?? Array.Empty<byte>();
                                }
                            }
                            else if (att.HasContent || (att.Bytes != null && att.Bytes.Length > 0))
                            {
                                existing.Attachments.Add(new CustomerAttachment
                                {
                                    FileName = att.FileName ?? "file",
                                    ContentType = att.ContentType ?? "application/octet-stream",
                                    Bytes = att.Bytes ?? Array.Empty<byte>(),
                                    CreatedAt = DateTime.UtcNow
                                });
                            }
                        }
                    }

                    // This first save assigns a generated Id to a new client. The co-lawyer links
                    // below need that Id.
                    await db.SaveChangesAsync();

                    try
                    {
                        int custId = existing.Id;

                        // Example: requested [3,3,5,0] with primary lawyer 5 gives [3]. With
                        // existing links {3,8}, link 8 is removed and nothing is added. The
                        // primary lawyer is never also stored as a co-lawyer.
                        List<int> requestedIds = (dto.CoLawyerUserIds ?? new List<int>())
                                                    .Where(x => x > 0)
                                                    .Distinct()
                                                    .ToList();

                        if (primaryIdToUse.HasValue && primaryIdToUse.Value > 0)
                            requestedIds = requestedIds.Where(x => x != primaryIdToUse.Value).Distinct().ToList();

                        var existingLinks = await db.Set<CustomerCoLawyer>()
                                                    .Where(x => x.CustomerId == custId)
                                                    .ToListAsync();

                        var existingIds = existingLinks.Select(x => x.UserId).ToHashSet();

                        var toRemove = existingLinks.Where(x => !requestedIds.Contains(x.UserId)).ToList();
                        if (toRemove.Count > 0)
                            db.RemoveRange(toRemove);

                        var toAdd = requestedIds.Where(id => !existingIds.Contains(id)).ToList();
                        if (toAdd.Count > 0)
                        {
                            foreach (var uid in toAdd)
                                db.Add(new CustomerCoLawyer { CustomerId = custId, UserId = uid });
                        }

                        // The second save runs only when links changed. It shares the open
                        // transaction, so it is committed together with the client.
                        if (toRemove.Count > 0 || toAdd.Count > 0)
                            await db.SaveChangesAsync();
                    }
                    catch
                    {
                        throw;
                    }

                    await tx.CommitAsync();

                    // Events fire only after commit, so listeners read committed data. The created
                    // event fires for new clients only.
                    AppEvents.RaiseCustomersChanged();

                    if (isNew)
                    {
                        AppEvents.RaiseCustomerCreated(new CustomerCreatedEvent
                        {
                            CustomerId = existing.Id,
                            Name = existing.Name,
                            CreatedAtUtc = existing.CreatedAt
                        });
                    }

                    // The success message carries the id and code as "OK:{id}:{code}", which also
                    // returns the newly assigned code to the caller.
                    finalResult = ServiceResult.Ok($"OK:{existing.Id}:{existing.Code}");
                }
                catch (Exception ex)
                {
                    // Rolls back everything saved so far, including the first SaveChanges, and
                    // reports the full chain of exception messages.
                    await tx.RollbackAsync();
                    finalResult = ServiceResult.Fail("خطأ أثناء حفظ العميل: " + GetFullExceptionMessage(ex));
                }
            });

            return finalResult;
        }

        /// <summary>
        /// Walks the InnerException chain and keeps each distinct non-blank message once, in order.
        /// Example: "A" wrapping "B" wrapping "A" gives "A | B". When nothing is kept, a fixed
        /// fallback message is returned.
        /// </summary>
        private static string GetFullExceptionMessage(Exception ex)
        {
            var msgs = new List<string>();
            var current = ex;
            while (current != null)
            {
                if (!string.IsNullOrWhiteSpace(current.Message) && !msgs.Contains(current.Message))
                    msgs.Add(current.Message);

                current = current.InnerException;
            }
            return msgs.Count > 0 ? string.Join(" | ", msgs) : "حدث خطأ غير معروف.";
        }

        /// <summary>
        /// Explicit interface member that forwards to the SearchAsync overload with
        /// CancellationToken.None, so calls through the interface cannot be cancelled.
        /// </summary>
        Task<CustomersSearchResultDto> ICustomersService.SearchAsync(CustomersSearchFilterDto filter)
            => SearchAsync(filter, CancellationToken.None);
    }
}
