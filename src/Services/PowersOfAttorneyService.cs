/*
 * Reads and writes power-of-attorney records through an EF Core context and turns a list of them
 * into a right-to-left spreadsheet. Listing, lookup and export read without tracking and fill
 * customer and lawyer labels from separate lookups. Create, update, deactivate and delete load or
 * add tracked rows and commit with one save each. The static ResolveAuthContext delegate is the
 * only source of the current user: it decides which rows a list returns and fills the creator or
 * updater id when the caller leaves it empty. Power numbers are trimmed before every comparison
 * and kept unique by a check made before saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

/// <summary>
/// خدمة إدارة التوكيلات القضائية (PowerOfAttorney) في قسم إدارة الدعاوى.
/// </summary>
public sealed class PowersOfAttorneyService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Static and shared by all instances; FormatHijri uses it to split a Gregorian date into Um
    /// Al-Qura year, month and day.
    /// </summary>
    private static readonly UmAlQuraCalendar _umAlQuraCalendar = new();

    /// <summary>
    /// يُستخدم لاسترجاع هوية المستخدم الحالي لالتقاط من ينشئ/يعدل التوكيل. تُعيَّن من طبقة الواجهة.
    /// </summary>
    public static Func<AuthContext>? ResolveAuthContext { get; set; }

    public PowersOfAttorneyService(AppDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Returns null when no resolver is set or it yields no context, so the created-by or
    /// updated-by field then stays null.
    /// </summary>
    private static int? TryGetCurrentUserId() => ResolveAuthContext?.Invoke()?.UserId;

    /// <summary>
    /// Returns records newest first, with customer name, code and lawyer name copied onto label
    /// fields that the export can fall back on. Both filters are optional and combine with AND;
    /// null means no filter on that column.
    /// </summary>
    public async Task<List<PowerOfAttorney>> GetListAsync(int? customerId = null, bool? isActive = null, CancellationToken ct = default)
    {
        // The customer is included because both the access filter and the label fill below read
        // it.
        IQueryable<PowerOfAttorney> query = _db.PowersOfAttorney
            .Include(p => p.Customer)
            .AsNoTracking();

        if (customerId.HasValue)
        {
            query = query.Where(p => p.CustomerId == customerId.Value);
        }
        if (isActive.HasValue)
        {
            query = query.Where(p => p.IsActive == isActive.Value);
        }

        var authCtx = ResolveAuthContext?.Invoke();
        var userId = authCtx?.UserId ?? 0;
        // Any of these flags, or no context at all, counts as full access and skips the ownership
        // filter below.
        var isSystemLike = authCtx == null
            || authCtx.IsSystem
            || authCtx.IsAdmin
            || authCtx.CanEditAll
            || authCtx.HasRole("sysadmin")
            || authCtx.HasRole("admin");

        // A restricted user sees only records whose customer names them as primary lawyer or as
        // creator, and records without a customer are dropped. The filter is applied only when the
        // user id is positive.
        if (!isSystemLike && userId > 0)
        {
            query = query.Where(p =>
                p.Customer != null &&
                (
                    p.Customer.PrimaryLawyerUserId == userId
                    || p.Customer.CreatedByUserId == userId
                ));
        }

        query = query.OrderByDescending(p => p.CreatedAt);

        var list = await query.ToListAsync(ct);

        // تعبئة حقول التسميات المستقاة من الكيان العميل وربطها بالمحامي الأساسي عبر جدول المستخدمين.
        var lawyerIds = list
            .Select(p => p.Customer?.PrimaryLawyerUserId)
            .Where(id => id.HasValue && id.Value > 0)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // All distinct primary lawyers are looked up in one query. For example, three records
        // whose customers share lawyer 7 produce the single id 7. When there are no ids, the query
        // is skipped and the dictionary stays empty.
        var lawyerNamesById = new Dictionary<int, string>();
        if (lawyerIds.Count > 0)
        {
            var lawyers = await _db.Users
                .AsNoTracking()
                .Where(u => lawyerIds.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName })
                .ToListAsync(ct);
            // A null full name becomes an empty string, so a lawyer who exists but has no name
            // shows as blank.
            lawyerNamesById = lawyers.ToDictionary(l => l.Id, l => l.FullName ?? string.Empty);
        }

        // All three labels are assigned on every item, null included, so they always reflect this
        // query's customer and lawyer data.
        foreach (var item in list)
        {
            if (item.Customer != null)
            {
                item.CustomerName = item.Customer.Name;
                item.CustomerCode = item.Customer.Code;
                if (item.Customer.PrimaryLawyerUserId.HasValue
                    && lawyerNamesById.TryGetValue(item.Customer.PrimaryLawyerUserId.Value, out var lawyerName))
                {
                    item.PrimaryLawyerName = lawyerName;
                }
                else
                {
                    item.PrimaryLawyerName = null;
                }
            }
            else
            {
                item.CustomerName = null;
                item.CustomerCode = null;
                item.PrimaryLawyerName = null;
            }
        }

        return list;
    }

    public async Task<PowerOfAttorney?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Ids of zero or below return null without a query.
        if (id <= 0) return null;
        return await _db.PowersOfAttorney
            .Include(p => p.Attachments)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<PowerOfAttorney?> GetByPowerNumberAsync(string powerNumber, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(powerNumber)) return null;
        // Trimming matches the form that CreateAsync and UpdateAsync store, so padded input still
        // finds the record; blank input returns null.
        powerNumber = powerNumber.Trim();
        return await _db.PowersOfAttorney
            .Include(p => p.Attachments)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PowerNumber == powerNumber, ct);
    }

    public async Task<PowerOfAttorney> CreateAsync(PowerOfAttorney entity, CancellationToken ct = default)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));

        // Zeroing the id makes the entity count as new, so its key is generated on insert whatever
        // id the caller passed.
        entity.Id = 0;

        if (string.IsNullOrWhiteSpace(entity.PowerNumber))
            throw new InvalidOperationException("يجب إدخال رقم الوكالة.");

        entity.PowerNumber = entity.PowerNumber.Trim();

        // Uniqueness is checked against the trimmed number, the same form that is stored.
        if (await _db.PowersOfAttorney.AnyAsync(p => p.PowerNumber == entity.PowerNumber, ct))
            throw new InvalidOperationException("رقم الوكالة مستخدم مسبقاً في سجل آخر.");

        // A caller-supplied creation time is kept; only the default value is replaced with UTC
        // now.
        if (entity.CreatedAt == default)
            entity.CreatedAt = DateTime.UtcNow;

        if (!entity.CreatedByUserId.HasValue)
            entity.CreatedByUserId = TryGetCurrentUserId();

        _db.PowersOfAttorney.Add(entity);
        await _db.SaveChangesAsync(ct);
        return entity;
    }

    /// <summary>
    /// Loads the tracked row and copies the listed fields onto it. Fields not copied here, such as
    /// CreatedAt and CreatedByUserId, keep their stored values.
    /// </summary>
    public async Task<PowerOfAttorney> UpdateAsync(PowerOfAttorney entity, CancellationToken ct = default)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        if (entity.Id <= 0) throw new InvalidOperationException("معرّف التوكيل غير صالح للتعديل.");

        var existing = await _db.PowersOfAttorney
            .Include(p => p.Attachments)
            .FirstOrDefaultAsync(p => p.Id == entity.Id, ct);

        if (existing == null)
            throw new InvalidOperationException("لم يتم العثور على التوكيل المطلوب.");

        if (string.IsNullOrWhiteSpace(entity.PowerNumber))
            throw new InvalidOperationException("يجب إدخال رقم الوكالة.");

        var trimmedPowerNumber = entity.PowerNumber.Trim();

        // Excluding the record's own id lets it keep its current number while still rejecting a
        // number held by any other record.
        if (await _db.PowersOfAttorney.AnyAsync(p => p.Id != entity.Id && p.PowerNumber == trimmedPowerNumber, ct))
            throw new InvalidOperationException("رقم الوكالة مستخدم مسبقاً في سجل آخر.");

        existing.CustomerId = entity.CustomerId;
        existing.PowerNumber = trimmedPowerNumber;
        existing.PrincipalName = entity.PrincipalName;
        existing.IssueDate = entity.IssueDate;
        existing.ExpiryDate = entity.ExpiryDate;
        existing.IssueDateHijri = entity.IssueDateHijri;
        existing.ExpiryDateHijri = entity.ExpiryDateHijri;
        existing.Status = entity.Status;
        existing.Notes = entity.Notes;
        existing.IsActive = entity.IsActive;
        existing.TrackInDashboard = entity.TrackInDashboard;
        existing.UpdatedAt = DateTime.UtcNow;
        // A caller-supplied updater wins; otherwise the current user id is used, which may be
        // null.
        existing.UpdatedByUserId = entity.UpdatedByUserId ?? TryGetCurrentUserId();

        // Attachments are replaced wholesale: every stored attachment is removed and each incoming
        // one is added as a new row. An update with an empty or null list therefore leaves the
        // record with none.
        if (existing.Attachments != null && existing.Attachments.Any())
        {
            _db.PowerOfAttorneyAttachments.RemoveRange(existing.Attachments);
        }
        existing.Attachments = new List<PowerOfAttorneyAttachment>();

        if (entity.Attachments != null)
        {
            foreach (var item in entity.Attachments)
            {
                // New objects are built instead of attaching the incoming ones. A missing name,
                // type or byte array gets a default, and a default CreatedAt becomes UTC now.
                existing.Attachments.Add(new PowerOfAttorneyAttachment
                {
                    FileName = item.FileName ?? "file",
                    ContentType = item.ContentType ?? "application/octet-stream",
                    Bytes = item.Bytes ?? Array.Empty<byte>(),
                    CreatedAt = item.CreatedAt != default ? item.CreatedAt : DateTime.UtcNow
                });
            }
        }

        // One save commits the field changes, the removals and the new attachments together.
        await _db.SaveChangesAsync(ct);
        return existing;
    }

    /// <summary>
    /// Soft delete. Returns false only for an id of zero or below or an unknown id. An already
    /// inactive record returns true without saving, so its UpdatedAt and updater stay unchanged.
    /// </summary>
    public async Task<bool> DeactivateAsync(int id, int? updatedByUserId = null, CancellationToken ct = default)
    {
        if (id <= 0) return false;

        var entity = await _db.PowersOfAttorney.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (entity == null) return false;
        if (!entity.IsActive) return true;

        entity.IsActive = false;
        entity.UpdatedAt = DateTime.UtcNow;
        entity.UpdatedByUserId = updatedByUserId ?? TryGetCurrentUserId();

        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Removes the row itself, returning false for invalid or unknown ids and true after the save.
    /// </summary>
    public async Task<bool> DeleteAsync(int id, CancellationToken ct = default)
    {
        if (id <= 0) return false;

        var entity = await _db.PowersOfAttorney.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (entity == null) return false;

        _db.PowersOfAttorney.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Writes to a file named with the local time to the second, in a Melrinix_Exports folder under
    /// the temp path, then asks the shell to open it. A failure to launch is ignored, so the
    /// written file remains even when nothing opens.
    /// </summary>
    public async Task ExportToExcelAsync(IEnumerable<PowerOfAttorney> items, CancellationToken ct = default)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Melrinix_Exports");
        Directory.CreateDirectory(folder);
        var fileName = $"PowersOfAttorney_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
        var fullPath = Path.Combine(folder, fileName);

        await ExportToExcelAsync(items, fullPath, ct);

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fullPath,
                UseShellExecute = true
            });
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Checks run before any query: null items, a blank path and an empty list all throw, so an
    /// empty workbook is never written. Returns the path it saved to.
    /// </summary>
    public async Task<string> ExportToExcelAsync(IEnumerable<PowerOfAttorney> items, string outputFilePath, CancellationToken ct = default)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (string.IsNullOrWhiteSpace(outputFilePath))
            throw new ArgumentException("مسار ملف التصدير مطلوب.", nameof(outputFilePath));

        var list = items.ToList();
        if (list.Count == 0)
            throw new InvalidOperationException("لا توجد بيانات ظاهرة للتصدير.");

        // استخراج معرّفات العملاء الفريدة من التوكيلات لجلب (الكود + الاسم + المحامي الأساسي) في استعلام واحد
        var customerIds = list
            .Select(p => p.CustomerId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // Customer code, name and lawyer are read again from the database, so current values win.
        // An item's own labels are used only when its customer isn't found, e.g. a CustomerId of
        // 0.
        var customers = await _db.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new
            {
                c.Id,
                c.Code,
                c.Name,
                c.PrimaryLawyerUserId
            })
            .ToListAsync(ct);

        // جلب أسماء المحامين الأساسيين للعملاء في استعلام واحد.
        var lawyerIds = customers
            .Where(c => c.PrimaryLawyerUserId.HasValue)
            .Select(c => c.PrimaryLawyerUserId!.Value)
            .Distinct()
            .ToList();

        var lawyers = await _db.Users
            .AsNoTracking()
            .Where(u => lawyerIds.Contains(u.Id))
            .Select(u => new { u.Id, u.FullName })
            .ToListAsync(ct);

        // Ids come from distinct rows, so keys are unique, and the row loop below needs no query
        // per item.
        var customersById = customers.ToDictionary(c => c.Id, c => c);

        var lawyerNamesById = lawyers.ToDictionary(l => l.Id, l => l.FullName ?? string.Empty);

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("التوكيلات");
        ws.RightToLeft = true;

        // Row 1 holds the headers; data starts at row 2 because the row is incremented before each
        // item is written.
        int row = 1;
        string[] headers =
        {
            "رقم التوكيل",
            "اسم الموكل",
            "كود العميل",
            "اسم العميل",
            "المحامي الأساسي",
            "تاريخ الإصدار (ميلادي)",
            "تاريخ الإصدار (هجري)",
            "تاريخ الانتهاء (ميلادي)",
            "تاريخ الانتهاء (هجري)",
            "الحالة",
            "التتبع في لوحة المتابعة",
            "ملاحظات",
            "تاريخ الإنشاء"
        };

        // Header i goes in column i + 1 because worksheet cells are 1-based. The thirteen headers
        // fix the column order that the data cells below follow.
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        foreach (var item in list)
        {
            row++;

            customersById.TryGetValue(item.CustomerId, out var customer);

            var customerName = customer?.Name ?? item.CustomerName ?? string.Empty;
            var lawyerName = item.PrimaryLawyerName ?? string.Empty;
            // The resolved name replaces the item's label only when the customer has a primary
            // lawyer with a matching user row. Otherwise the label from GetListAsync, or a blank,
            // stays.
            if (customer?.PrimaryLawyerUserId is int lawyerId && lawyerNamesById.TryGetValue(lawyerId, out var resolvedLawyerName))
            {
                lawyerName = resolvedLawyerName;
            }

            ws.Cell(row, 1).Value = item.PowerNumber ?? string.Empty;
            ws.Cell(row, 2).Value = item.PrincipalName ?? string.Empty;
            ws.Cell(row, 3).Value = customer?.Code ?? item.CustomerCode ?? string.Empty;
            ws.Cell(row, 4).Value = customerName;
            ws.Cell(row, 5).Value = lawyerName;
            // Dates are converted to local time before being formatted as yyyy-MM-dd; ToLocalTime
            // treats values of unspecified kind as UTC.
            ws.Cell(row, 6).Value = item.IssueDate?.ToLocalTime().ToString("yyyy-MM-dd") ?? string.Empty;
            // Stored Hijri text is written as is; a date is computed from the Gregorian value only
            // when that text is blank.
            ws.Cell(row, 7).Value = !string.IsNullOrWhiteSpace(item.IssueDateHijri)
                ? item.IssueDateHijri
                : FormatHijri(item.IssueDate);
            ws.Cell(row, 8).Value = item.ExpiryDate?.ToLocalTime().ToString("yyyy-MM-dd") ?? string.Empty;
            ws.Cell(row, 9).Value = !string.IsNullOrWhiteSpace(item.ExpiryDateHijri)
                ? item.ExpiryDateHijri
                : FormatHijri(item.ExpiryDate);
            ws.Cell(row, 10).Value = item.Status ?? string.Empty;
            ws.Cell(row, 11).Value = item.TrackInDashboard ? "نعم" : "لا";
            ws.Cell(row, 12).Value = item.Notes ?? string.Empty;
            ws.Cell(row, 13).Value = item.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd");
        }

        // The used range spans the header row and every data row, so borders and vertical centring
        // cover the whole table.
        var rng = ws.RangeUsed();
        if (rng != null)
        {
            rng.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            rng.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            rng.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        ws.Columns().AdjustToContents();

        // Creates the target folder when it is missing, before saving.
        Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath) ?? ".");
        wb.SaveAs(outputFilePath);
        return outputFilePath;
    }

    /// <summary>
    /// Formats a date as a zero-padded Um Al-Qura year-month-day after dropping the time of day.
    /// For example, year 1445, month 3, day 7 gives 1445-03-07; null gives an empty string.
    /// </summary>
    private static string FormatHijri(DateTime? gregorian)
    {
        if (gregorian == null) return string.Empty;
        var d = gregorian.Value.ToLocalTime().Date;
        int y = _umAlQuraCalendar.GetYear(d);
        int m = _umAlQuraCalendar.GetMonth(d);
        int day = _umAlQuraCalendar.GetDayOfMonth(d);
        return $"{y:0000}-{m:00}-{day:00}";
    }
}
