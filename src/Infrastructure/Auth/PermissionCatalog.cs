/*
 * Supplies the fixed set of permission keys and the catalog records built from them. Nested static
 * classes hold the dotted key strings that callers check against. GetBuiltinPermissions pairs each
 * key with an Arabic category and action label and builds Permission entities marked built-in and
 * active. AllKeys and IsKnown derive a case-insensitive lookup from that same list. A key
 * therefore counts as known only once it is registered in GetBuiltinPermissions, not merely
 * declared as a constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Auth;

/// <summary>
/// Every lookup here is computed on demand from GetBuiltinPermissions, so the catalog holds no
/// static collection that could drift from the registrations below.
/// </summary>
internal static class PermissionCatalog
{
    /// <summary>
    /// Category labels are shared by every permission of one module: each becomes that group's
    /// Category value and the second half of its DisplayName.
    /// </summary>
    private const string CAT_USERS = "المستخدمون";
    private const string CAT_CUSTOMERS = "العملاء";
    private const string CAT_CONTRACTS = "العقود";
    private const string CAT_CASES = "القضايا";
    private const string CAT_POA = "التوكيلات";
    private const string CAT_TASKS = "المهام";
    private const string CAT_FIN_RECEIPTS = "سندات القبض";
    private const string CAT_FIN_PAYMENTS = "سندات الصرف";
    private const string CAT_REP_CUSTOMERS = "تقارير العملاء";
    private const string CAT_REP_FINANCE = "التقارير المالية";
    private const string CAT_OFFICE_SETTINGS = "إعدادات المكتب";
    private const string CAT_DATABASE = "صيانة قاعدة البيانات";
    private const string CAT_IDENTITY = "الهوية التعريفية";
    private const string CAT_EMPLOYEES = "شؤون الموظفين";
    private const string CAT_PAYROLL_RUNS = "مسير الرواتب";

    /// <summary>
    /// Action labels are reused across categories and form the first half of DisplayName, so the
    /// same action text appears under many modules.
    /// </summary>
    private const string ACT_VIEW = "استعراض";
    private const string ACT_ADD = "إضافة";
    private const string ACT_EDIT = "تعديل";
    private const string ACT_DELETE = "حذف";
    private const string ACT_EXPORT = "تصدير";
    private const string ACT_ASSIGN = "إسناد";
    private const string ACT_BACKUP = "نسخ احتياطي";
    private const string ACT_RESTORE = "استعادة";
    private const string ACT_RESET = "إعادة ضبط البيانات";
    private const string ACT_CREATE = "إنشاء";
    private const string ACT_UPDATE = "تحديث";
    private const string ACT_POST = "ترحيل";
    private const string ACT_UNPOST = "إلغاء ترحيل";
    private const string ACT_VIEW_LINES = "استعراض البنود";
    private const string ACT_GENERATE_LINES = "توليد البنود";
    private const string ACT_SET_ACTIVE = "تفعيل/تعطيل";
    private const string ACT_RESET_PASSWORD = "إعادة تعيين كلمة المرور";
    private const string ACT_ASSIGN_ROLES = "تعيين الأدوار";
    private const string ACT_ASSIGN_TEAMS = "تعيين الفِرَق";

    /// <summary>
    /// Builds a fresh HashSet on every call by running GetBuiltinPermissions, and compares ignoring
    /// case, so "users.view" matches "Users.View"; each caller gets its own mutable set, and
    /// changing it has no effect on the catalog.
    /// </summary>
    public static ISet<string> AllKeys() =>
        new HashSet<string>(GetBuiltinPermissions().Select(p => p.Key), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty or whitespace keys return false before any lookup; any other key causes the
    /// whole permission list and set to be rebuilt for this one check.
    /// </summary>
    public static bool IsKnown(string key) =>
        !string.IsNullOrWhiteSpace(key) && AllKeys().Contains(key);

    /// <summary>
    /// Returns a new list of new entity instances on each call, in the order of the add calls
    /// below, so callers may attach or modify the entities without affecting later calls.
    /// </summary>
    public static IReadOnlyList<Permission> GetBuiltinPermissions()
    {
        // Read once so that every entry built in this call gets the identical UTC CreatedAt value.
        var now = DateTime.UtcNow;
        // 100 is only the starting capacity; the 71 entries registered below fit without resizing,
        // and adding more simply grows the list.
        var list = new List<Permission>(100);
        // Local helper that fills in the fixed fields; DisplayName is the action label, a space,
        // then the category label, and Description is always left null.
        void add(string key, string category, string action)
        {
            list.Add(new Permission
            {
                Key = key,
                Category = category,
                Action = action,
                DisplayName = $"{action} {category}",
                Description = null,
                IsBuiltin = true,
                IsActive = true,
                CreatedAt = now
            });
        }

        // Each call must pass a key constant with its matching labels; a constant declared in a
        // nested class but never passed here is absent from AllKeys and rejected by IsKnown.
        add(Users.View, CAT_USERS, ACT_VIEW);
        add(Users.Add, CAT_USERS, ACT_ADD);
        add(Users.Edit, CAT_USERS, ACT_EDIT);
        add(Users.SetActive, CAT_USERS, ACT_SET_ACTIVE);
        add(Users.ResetPassword, CAT_USERS, ACT_RESET_PASSWORD);
        add(Users.AssignRoles, CAT_USERS, ACT_ASSIGN_ROLES);
        add(Users.AssignTeams, CAT_USERS, ACT_ASSIGN_TEAMS);
        add(Users.Delete, CAT_USERS, ACT_DELETE);
        add(Users.Export, CAT_USERS, ACT_EXPORT);

        add(Customers.View, CAT_CUSTOMERS, ACT_VIEW);
        add(Customers.Add, CAT_CUSTOMERS, ACT_ADD);
        add(Customers.Edit, CAT_CUSTOMERS, ACT_EDIT);
        add(Customers.Delete, CAT_CUSTOMERS, ACT_DELETE);
        add(Customers.Export, CAT_CUSTOMERS, ACT_EXPORT);

        add(Contracts.View, CAT_CONTRACTS, ACT_VIEW);
        add(Contracts.Add, CAT_CONTRACTS, ACT_ADD);
        add(Contracts.Edit, CAT_CONTRACTS, ACT_EDIT);
        add(Contracts.Delete, CAT_CONTRACTS, ACT_DELETE);
        add(Contracts.Export, CAT_CONTRACTS, ACT_EXPORT);

        add(Cases.View, CAT_CASES, ACT_VIEW);
        add(Cases.Add, CAT_CASES, ACT_ADD);
        add(Cases.Edit, CAT_CASES, ACT_EDIT);
        add(Cases.Delete, CAT_CASES, ACT_DELETE);
        add(Cases.Export, CAT_CASES, ACT_EXPORT);

        add(PowersOfAttorney.View, CAT_POA, ACT_VIEW);
        add(PowersOfAttorney.Add, CAT_POA, ACT_ADD);
        add(PowersOfAttorney.Edit, CAT_POA, ACT_EDIT);
        add(PowersOfAttorney.Delete, CAT_POA, ACT_DELETE);
        add(PowersOfAttorney.Export, CAT_POA, ACT_EXPORT);

        add(Tasks.View, CAT_TASKS, ACT_VIEW);
        add(Tasks.Add, CAT_TASKS, ACT_ADD);
        add(Tasks.Edit, CAT_TASKS, ACT_EDIT);
        add(Tasks.Delete, CAT_TASKS, ACT_DELETE);
        add(Tasks.Export, CAT_TASKS, ACT_EXPORT);
        // Tasks is the only module with an assign action in addition to the five standard ones.
        add(Tasks.Assign, CAT_TASKS, ACT_ASSIGN);

        add(FinanceReceipts.View, CAT_FIN_RECEIPTS, ACT_VIEW);
        add(FinanceReceipts.Add, CAT_FIN_RECEIPTS, ACT_ADD);
        add(FinanceReceipts.Edit, CAT_FIN_RECEIPTS, ACT_EDIT);
        add(FinanceReceipts.Delete, CAT_FIN_RECEIPTS, ACT_DELETE);
        add(FinanceReceipts.Export, CAT_FIN_RECEIPTS, ACT_EXPORT);

        add(FinancePayments.View, CAT_FIN_PAYMENTS, ACT_VIEW);
        add(FinancePayments.Add, CAT_FIN_PAYMENTS, ACT_ADD);
        add(FinancePayments.Edit, CAT_FIN_PAYMENTS, ACT_EDIT);
        add(FinancePayments.Delete, CAT_FIN_PAYMENTS, ACT_DELETE);
        add(FinancePayments.Export, CAT_FIN_PAYMENTS, ACT_EXPORT);
        // Payments has a post action that Receipts lacks, so the two finance groups are not
        // symmetric.
        add(FinancePayments.Post, CAT_FIN_PAYMENTS, ACT_POST);

        // Report groups register only view and export; no add, edit or delete keys exist for them.
        add(ReportsCustomers.View, CAT_REP_CUSTOMERS, ACT_VIEW);
        add(ReportsCustomers.Export, CAT_REP_CUSTOMERS, ACT_EXPORT);

        add(ReportsFinance.View, CAT_REP_FINANCE, ACT_VIEW);
        add(ReportsFinance.Export, CAT_REP_FINANCE, ACT_EXPORT);

        add(OfficeSettings.View, CAT_OFFICE_SETTINGS, ACT_VIEW);
        add(OfficeSettings.Edit, CAT_OFFICE_SETTINGS, ACT_EDIT);

        // Database upkeep has no view key; each of its three keys stands for a single operation.
        add(Database.Backup, CAT_DATABASE, ACT_BACKUP);
        add(Database.Restore, CAT_DATABASE, ACT_RESTORE);
        add(Database.ResetData, CAT_DATABASE, ACT_RESET);

        add(Identity.View, CAT_IDENTITY, ACT_VIEW);
        add(Identity.Edit, CAT_IDENTITY, ACT_EDIT);

        // Employees registers only view and add; no edit or delete keys are declared for it.
        add(Employees.View, CAT_EMPLOYEES, ACT_VIEW);
        add(Employees.Add, CAT_EMPLOYEES, ACT_ADD);

        // Run-level and line-level payroll keys share one category, twelve entries in all.
        add(PayrollRuns.View, CAT_PAYROLL_RUNS, ACT_VIEW);
        add(PayrollRuns.Create, CAT_PAYROLL_RUNS, ACT_CREATE);
        add(PayrollRuns.Update, CAT_PAYROLL_RUNS, ACT_UPDATE);
        add(PayrollRuns.Post, CAT_PAYROLL_RUNS, ACT_POST);
        add(PayrollRuns.Unpost, CAT_PAYROLL_RUNS, ACT_UNPOST);
        add(PayrollRuns.Delete, CAT_PAYROLL_RUNS, ACT_DELETE);
        add(PayrollRuns.ViewLines, CAT_PAYROLL_RUNS, ACT_VIEW_LINES);
        add(PayrollRuns.GenerateLines, CAT_PAYROLL_RUNS, ACT_GENERATE_LINES);
        // AddLine, EditLine and DeleteLine reuse the plain add, edit and delete labels, so
        // PayrollRuns.Delete and PayrollRuns.DeleteLine get the same DisplayName and differ only
        // by Key.
        add(PayrollRuns.AddLine, CAT_PAYROLL_RUNS, ACT_ADD);
        add(PayrollRuns.EditLine, CAT_PAYROLL_RUNS, ACT_EDIT);
        add(PayrollRuns.DeleteLine, CAT_PAYROLL_RUNS, ACT_DELETE);
        add(PayrollRuns.Export, CAT_PAYROLL_RUNS, ACT_EXPORT);

        return list;
    }

    /// <summary>
    /// These are const strings, so callers compile the literal value into their own code; the
    /// string itself is the stored permission key, and changing it changes which stored permissions
    /// match.
    /// </summary>
    internal static class Users
    {
        public const string View = "Users.View";
        public const string Add = "Users.Add";
        public const string Edit = "Users.Edit";
        public const string SetActive = "Users.SetActive";
        public const string ResetPassword = "Users.ResetPassword";
        public const string AssignRoles = "Users.AssignRoles";
        public const string AssignTeams = "Users.AssignTeams";
        public const string Delete = "Users.Delete";
        public const string Export = "Users.Export";
    }

    internal static class Customers
    {
        public const string View = "Customers.View";
        public const string Add = "Customers.Add";
        public const string Edit = "Customers.Edit";
        public const string Delete = "Customers.Delete";
        public const string Export = "Customers.Export";
    }

    internal static class Contracts
    {
        public const string View = "Contracts.View";
        public const string Add = "Contracts.Add";
        public const string Edit = "Contracts.Edit";
        public const string Delete = "Contracts.Delete";
        public const string Export = "Contracts.Export";
    }

    internal static class Cases
    {
        public const string View = "Cases.View";
        public const string Add = "Cases.Add";
        public const string Edit = "Cases.Edit";
        public const string Delete = "Cases.Delete";
        public const string Export = "Cases.Export";
    }

    internal static class PowersOfAttorney
    {
        public const string View = "PowersOfAttorney.View";
        public const string Add = "PowersOfAttorney.Add";
        public const string Edit = "PowersOfAttorney.Edit";
        public const string Delete = "PowersOfAttorney.Delete";
        public const string Export = "PowersOfAttorney.Export";
    }

    internal static class Tasks
    {
        public const string View = "Tasks.View";
        public const string Add = "Tasks.Add";
        public const string Edit = "Tasks.Edit";
        public const string Delete = "Tasks.Delete";
        public const string Export = "Tasks.Export";
        public const string Assign = "Tasks.Assign";
    }

    /// <summary>
    /// The key value has three dotted parts ("Finance.Receipts") even though the class name joins
    /// them, so keys cannot be inferred from class names.
    /// </summary>
    internal static class FinanceReceipts
    {
        public const string View = "Finance.Receipts.View";
        public const string Add = "Finance.Receipts.Add";
        public const string Edit = "Finance.Receipts.Edit";
        public const string Delete = "Finance.Receipts.Delete";
        public const string Export = "Finance.Receipts.Export";
    }

    internal static class FinancePayments
    {
        public const string View = "Finance.Payments.View";
        public const string Add = "Finance.Payments.Add";
        public const string Edit = "Finance.Payments.Edit";
        public const string Delete = "Finance.Payments.Delete";
        public const string Export = "Finance.Payments.Export";
        public const string Post = "Finance.Payments.Post";
    }

    /// <summary>
    /// Report keys follow the same three-part "Reports.&lt;area&gt;.&lt;action&gt;" pattern rather
    /// than the nested class name.
    /// </summary>
    internal static class ReportsCustomers
    {
        public const string View = "Reports.Customers.View";
        public const string Export = "Reports.Customers.Export";
    }

    internal static class ReportsFinance
    {
        public const string View = "Reports.Finance.View";
        public const string Export = "Reports.Finance.Export";
    }

    internal static class OfficeSettings
    {
        public const string View = "OfficeSettings.View";
        public const string Edit = "OfficeSettings.Edit";
    }

    internal static class Database
    {
        public const string Backup = "Database.Backup";
        public const string Restore = "Database.Restore";
        public const string ResetData = "Database.ResetData";
    }

    internal static class Identity
    {
        public const string View = "Identity.View";
        public const string Edit = "Identity.Edit";
    }

    internal static class Employees
    {
        public const string View = "Employees.View";
        public const string Add = "Employees.Add";
    }

    /// <summary>
    /// Line-level constants such as AddLine carry their own key strings distinct from run-level
    /// Create, Update and Delete.
    /// </summary>
    internal static class PayrollRuns
    {
        public const string View = "PayrollRuns.View";
        public const string Create = "PayrollRuns.Create";
        public const string Update = "PayrollRuns.Update";
        public const string Post = "PayrollRuns.Post";
        public const string Unpost = "PayrollRuns.Unpost";
        public const string Delete = "PayrollRuns.Delete";
        public const string ViewLines = "PayrollRuns.ViewLines";
        public const string GenerateLines = "PayrollRuns.GenerateLines";
        public const string AddLine = "PayrollRuns.AddLine";
        public const string EditLine = "PayrollRuns.EditLine";
        public const string DeleteLine = "PayrollRuns.DeleteLine";
        public const string Export = "PayrollRuns.Export";
    }
}
