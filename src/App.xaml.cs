/*
 * Starts the WPF application and catches failures across the whole process. The constructor
 * subscribes three process-wide exception handlers. Each handler logs to the first writable log
 * directory, then shows one right-to-left error box at a time, guarded by a shared flag. Startup
 * applies Arabic culture, layout direction and a time zone resource, then checks the demo licence
 * and loads configuration. It connects the config store to the DbContext factory, bootstraps the
 * database unless it is already seeded, runs the login dialog, attaches the signed-in user to the
 * services and opens the main window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Infrastructure.Configuration;
using IxreNor.Infrastructure.Diagnostics;
using IxreNor.Infrastructure.Licensing;
using IxreNor.Infrastructure.Maintenance;
using IxreNor.Infrastructure.Runtime;
using IxreNor.Infrastructure.Startup;
using IxreNor.Services;
using IxreNor.Views;

namespace IxreNor
{
    public partial class App : Application
    {
        /// <summary>
        /// Interlocked flag: 0 means no error box is showing and 1 means one is showing. While it
        /// is 1, later errors are still logged but get no message box.
        /// </summary>
        private static int _isShowingUnexpectedErrorMessage;

        public App()
        {
            // Handlers are attached here rather than in Startup, so failures during startup itself
            // are already covered.
            HookGlobalExceptionHandlers();
        }

        /// <summary>
        /// Resolves Riyadh time through the Windows zone id. If that id is missing on the machine,
        /// it builds a fixed UTC+3 zone with no daylight rules.
        /// </summary>
        private static TimeZoneInfo GetRiyadhTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
            }
            catch
            {
                return TimeZoneInfo.CreateCustomTimeZone(
                    "RiyadhFallback",
                    TimeSpan.FromHours(3),
                    "Riyadh (Fallback)",
                    "Riyadh (Fallback)");
            }
        }

        /// <summary>
        /// Each subscription removes the handler before adding it, so calling this again never
        /// attaches a handler twice. Each step is wrapped on its own, so one failure does not skip
        /// the others.
        /// </summary>
        private void HookGlobalExceptionHandlers()
        {
            try
            {
                DispatcherUnhandledException -= App_DispatcherUnhandledException;
                DispatcherUnhandledException += App_DispatcherUnhandledException;
            }
            catch
            {
            }

            try
            {
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            }
            catch
            {
            }

            try
            {
                TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles exceptions thrown on the UI thread. Connection failures get the database guard's
        /// own message and all other errors get a generic one.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                LogUnhandledException("DispatcherUnhandledException", e.Exception);

                if (DatabaseConnectionGuard.IsConnectionFailure(e.Exception))
                {
                    ShowFriendlyRuntimeError(
                        DatabaseConnectionGuard.GetUserMessage(e.Exception),
                        "Melrinix - انقطاع اتصال الخادم");
                }
                else
                {
                    ShowFriendlyRuntimeError(
                        "حدث خطأ غير متوقع أثناء تنفيذ العملية الحالية.\n\nتم إيقاف عرض الخطأ الخام للمستخدم.\nيمكنك إعادة المحاولة، وإذا تكرر الخطأ فأبلغ المطور وسيجد التفاصيل في سجل الأخطاء.",
                        "Melrinix - خطأ أثناء التشغيل");
                }
            }
            catch
            {
            }
            finally
            {
                // Set in finally so the exception is marked handled and the app keeps running even
                // if logging or the message box threw.
                try
                {
                    e.Handled = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs for exceptions on any thread. Unlike the dispatcher event, it has no Handled flag,
        /// so it can only log the error and inform the user.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject may not be an Exception. In that case its text is wrapped in a
                // new Exception so the logger always receives one.
                var ex = e.ExceptionObject as Exception
                    ?? new Exception(Convert.ToString(e.ExceptionObject, CultureInfo.InvariantCulture) ?? "Unknown unhandled exception");

                LogUnhandledException("AppDomain.UnhandledException", ex);
                ShowFriendlyRuntimeError(
                    "حدث خطأ غير متوقع على مستوى التطبيق.\n\nتم تسجيل التفاصيل للمطور.\nقد تحتاج إلى إغلاق النافذة الحالية أو إعادة تشغيل البرنامج إذا لم تكتمل العملية.",
                    "Melrinix - خطأ عام");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raised when a faulted task's exception was never awaited or read.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                LogUnhandledException("TaskScheduler.UnobservedTaskException", e.Exception);
                ShowFriendlyRuntimeError(
                    "حدث خطأ غير متوقع في عملية داخلية بالخلفية.\n\nتم تسجيل التفاصيل للمطور، ولن يتم عرض Exception خام للمستخدم.",
                    "Melrinix - خطأ داخلي");
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // Marks the exception observed even if logging or display failed, so the
                    // runtime's unobserved-exception policy is not applied to it.
                    e.SetObserved();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows at most one error box at a time. Whichever of the three handlers arrives first
        /// while the flag is 0 wins, and the rest return at once.
        /// </summary>
        private static void ShowFriendlyRuntimeError(string message, string title)
        {
            // Always resets the flag to 0 in its finally block, so the next error can show a box
            // again after this one closes.
            void ShowMessage()
            {
                try
                {
                    MessageBox.Show(
                        message,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error,
                        MessageBoxResult.OK,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                }
                catch
                {
                    // Retries without the right-to-left options, in case the first call threw
                    // because of them.
                    try
                    {
                        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    try
                    {
                        Interlocked.Exchange(ref _isShowingUnexpectedErrorMessage, 0);
                    }
                    catch
                    {
                    }
                }
            }

            try
            {
                // Exchange sets the flag and returns its old value in one atomic step. A return of
                // 1 means another box is already pending or open.
                if (Interlocked.Exchange(ref _isShowingUnexpectedErrorMessage, 1) == 1)
                    return;

                var dispatcher = Application.Current?.Dispatcher;
                // Background threads must not create UI, so the box is shown through the UI
                // dispatcher, and the calling thread waits until it closes. When
                // Application.Current is null, the box is shown on the calling thread.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    // The flag stays at 1 until ShowMessage runs on the UI thread and resets it.
                    dispatcher.Invoke(DispatcherPriority.Send, new Action(ShowMessage));
                    return;
                }

                ShowMessage();
            }
            catch
            {
                // If queuing or showing threw, the flag is reset here so later errors can still
                // show a box.
                try
                {
                    Interlocked.Exchange(ref _isShowingUnexpectedErrorMessage, 0);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a single block with a separator, local time, scope name and the full exception
        /// text. It appends that block to a daily file named by the date.
        /// </summary>
        private static void LogUnhandledException(string scope, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine($"Scope: {scope}");
                sb.AppendLine(ex.ToString());
                sb.AppendLine();

                foreach (var dir in GetRuntimeLogDirectories())
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        File.AppendAllText(
                            Path.Combine(dir, $"runtime-errors_{DateTime.Now:yyyyMMdd}.log"),
                            sb.ToString(),
                            Encoding.UTF8);
                        // Stops after the first directory that accepts the write. Later
                        // directories are tried only if creating the directory or writing the file
                        // failed.
                        return;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns candidate log directories in priority order: the app's base directory, then the
        /// SQLite root, then the per-user local app data folder. Each step is guarded on its own so
        /// one failure does not drop the rest.
        /// </summary>
        private static IEnumerable<string> GetRuntimeLogDirectories()
        {
            var dirs = new List<string>();
            // Duplicates are ignored without regard to case. When the SQLite root equals the base
            // directory, the path is tried only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddDirectory(string path)
            {
                if (!string.IsNullOrWhiteSpace(path) && seen.Add(path))
                    dirs.Add(path);
            }

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                    AddDirectory(Path.Combine(baseDir, "Logs"));
            }
            catch
            {
            }

            try
            {
                var sqliteRoot = AppRuntimeOptions.SqliteRootDirectory;
                if (!string.IsNullOrWhiteSpace(sqliteRoot))
                    AddDirectory(Path.Combine(sqliteRoot, "Logs"));
            }
            catch
            {
            }

            try
            {
                AddDirectory(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxreNor",
                    "Logs"));
            }
            catch
            {
            }

            return dirs;
        }

        /// <summary>
        /// Connects the config store to the DbContext factory by reflection, looking up members by
        /// name. If the type cannot be found, it returns without registering a connection string
        /// provider.
        /// </summary>
        private static void TryWireConfigStore()
        {
            try
            {
                var cfgStoreType = Type.GetType("IxreNor.Infrastructure.Configuration.ConfigStore, IxreNor", false);
                if (cfgStoreType == null)
                    return;

                const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags anyFlags = BindingFlags.Instance | staticFlags;

                // Calls only the first of these static parameterless methods that exists. Any
                // exception before the registration below leaves no provider registered.
                foreach (var methodName in new[] { "Initialize", "EnsureInitialized", "Load", "LoadOrInit" })
                {
                    var method = cfgStoreType.GetMethod(methodName, staticFlags);
                    if (method != null)
                    {
                        method.Invoke(null, null);
                        break;
                    }
                }

                // The lambda runs each time the factory asks for a connection string. It returns
                // the first non-blank string found, or null when nothing matches or any step
                // throws.
                AppDbContextFactory.RegisterConnectionStringProvider(() =>
                {
                    try
                    {
                        var targets = new[] { "Current", "Instance", "Default" }
                            .Select(n => cfgStoreType.GetProperty(n, staticFlags))
                            .Where(p => p != null)
                            .Select(p => p!.GetValue(null))
                            .Where(v => v != null)
                            .ToList();
                        // Null comes first so the type's static members are tried before any
                        // instance exposed through Current, Instance or Default.
                        targets.Insert(0, null);

                        foreach (var target in targets)
                        {
                            // For a null target, the config store type itself is searched. For an
                            // instance, its runtime type is searched.
                            var type = target?.GetType() ?? cfgStoreType;

                            foreach (var propertyName in new[] { "EffectiveConnectionString", "ConnectionString" })
                            {
                                var property = type.GetProperty(propertyName, anyFlags);
                                if (property != null)
                                {
                                    var value = property.GetValue(target) as string;
                                    if (!string.IsNullOrWhiteSpace(value))
                                        return value;
                                }
                            }

                            foreach (var methodName in new[] { "GetEffectiveConnectionString", "GetConnectionString" })
                            {
                                var method = type.GetMethod(methodName, anyFlags);
                                if (method != null)
                                {
                                    var value = method.Invoke(target, null) as string;
                                    if (!string.IsNullOrWhiteSpace(value))
                                        return value;
                                }
                            }

                            // Last resort for each target: pick the Connections dictionary entry
                            // whose key matches the mode, ignoring case. When there is no mode
                            // member or it is null, the mode defaults to "Local". For example,
                            // with mode "server" and keys Local and Server, the Server value is
                            // returned.
                            var modeProperty = type.GetProperty("DatabaseMode", anyFlags)
                                ?? type.GetProperty("Mode", anyFlags);
                            var connectionsProperty = type.GetProperty("Connections", anyFlags);
                            if (connectionsProperty != null
                                && connectionsProperty.GetValue(target) is IDictionary connections
                                && connections.Count > 0)
                            {
                                var mode = modeProperty?.GetValue(target)?.ToString() ?? "Local";
                                foreach (DictionaryEntry entry in connections)
                                {
                                    if (string.Equals(entry.Key?.ToString(), mode, StringComparison.OrdinalIgnoreCase))
                                    {
                                        var value = entry.Value?.ToString();
                                        if (!string.IsNullOrWhiteSpace(value))
                                            return value;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    return null;
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the database can be reached, a server database has no pending
        /// migrations, and the seed data exists: user sysadmin, role admin or sysadmin, and at
        /// least one permission. Any exception returns false, which sends startup into the
        /// bootstrapper.
        /// </summary>
        private static async Task<bool> IsDatabaseReadyForLoginAsync()
        {
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                if (!await db.Database.CanConnectAsync())
                    return false;

                if (!AppDbContextFactory.IsSqliteMode
                    && (await db.Database.GetPendingMigrationsAsync()).Any())
                    return false;

                if (AppDbContextFactory.IsSqliteMode)
                {
                    // IgnoreQueryFilters makes a sysadmin row count even when a global query
                    // filter would hide it.
                    return await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Username == "sysadmin")
                        && await db.Roles.AnyAsync(r => r.Name == "admin" || r.Name == "sysadmin")
                        && await db.Permissions.AnyAsync();
                }

                var conn = db.Database.GetDbConnection();
                // Opens the connection only if it was closed, and the finally block closes only
                // what this method opened.
                var shouldClose = conn.State != ConnectionState.Open;
                if (shouldClose)
                    await db.Database.OpenConnectionAsync();

                try
                {
                    using var cmd = conn.CreateCommand();
                    // The OBJECT_ID checks make missing tables return 0 instead of causing a query
                    // error.
                    cmd.CommandText = @"
IF OBJECT_ID(N'dbo.Users', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Permissions', N'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.Users WHERE Username = N'sysadmin')
   AND EXISTS (SELECT 1 FROM dbo.Roles WHERE Name IN (N'admin', N'sysadmin'))
   AND EXISTS (SELECT 1 FROM dbo.Permissions)
    SELECT CAST(1 AS bit)
ELSE
    SELECT CAST(0 AS bit);";

                    var result = await cmd.ExecuteScalarAsync();
                    return result != null
                        && result != DBNull.Value
                        && Convert.ToBoolean(result, CultureInfo.InvariantCulture);
                }
                finally
                {
                    if (shouldClose)
                        await db.Database.CloseConnectionAsync();
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Async void event handler. The outer catch handles every failure, including those after
        /// an await, with a log entry, a message and a shutdown.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                try
                {
                    var culture = (CultureInfo)new CultureInfo("ar-SA").Clone();
                    // Swaps ar-SA's default calendar for the Gregorian calendar while keeping
                    // Arabic names and number formats. The default-thread settings apply to
                    // threads that have not set their own culture.
                    culture.DateTimeFormat.Calendar = new GregorianCalendar(GregorianCalendarTypes.Localized);
                    CultureInfo.DefaultThreadCurrentCulture = culture;
                    CultureInfo.DefaultThreadCurrentUICulture = culture;

                    // These overrides make every FrameworkElement default to the Arabic language
                    // and right-to-left layout. WPF throws if metadata is overridden twice for the
                    // same type, so this must run only once per process.
                    FrameworkElement.LanguageProperty.OverrideMetadata(
                        typeof(FrameworkElement),
                        new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
                    FrameworkElement.FlowDirectionProperty.OverrideMetadata(
                        typeof(FrameworkElement),
                        new FrameworkPropertyMetadata(FlowDirection.RightToLeft));

                    // Lies inside the same try block, so if an earlier line in the block throws,
                    // this resource is not set.
                    Resources["RiyadhTimeZone"] = GetRiyadhTimeZone();
                }
                catch
                {
                }

                // Raises the binding trace threshold so only binding warnings and errors are
                // traced.
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;

                var license = DemoLicenseService.ValidateOrInitialize();
                // An invalid demo licence removes demo data, explains why and ends the app before
                // any configuration or database work runs.
                if (license.IsDemo && !license.IsValid)
                {
                    DemoDataRetentionService.PurgeDemoData();
                    MessageBox.Show(
                        license.Message,
                        "Melrinix Demo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    Application.Current?.Shutdown();
                    return;
                }

                if (license.IsDemo)
                    DemoDataRetentionService.EnforceStartupPolicy();

                try
                {
                    ConfigStore.TryLoadOrCreateDefault();
                }
                catch
                {
                }

                // Must run before the readiness check, because the DbContext factory gets its
                // connection string through the provider registered here.
                TryWireConfigStore();

                if (!await IsDatabaseReadyForLoginAsync())
                    await Bootstrapper.RunAsync();

                var app = Application.Current;
                // Without this, closing the login dialog would close the app's only window, so
                // under the default shutdown mode the app would exit before the main window opens.
                if (app != null)
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                var login = new LoginWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                if (login.ShowDialog() == true)
                {
                    var auth = AuthService.GetCurrentUser();
                    var properties = Application.Current?.Properties;
                    // Services are wired only when both the properties bag and a current user
                    // exist. The main window is still shown when they are missing.
                    if (properties != null && auth != null)
                    {
                        properties["AuthContext"] = auth;

                        Bootstrapper.WireAuthIntoServices(auth);
                        // Each delegate reads the current user again on every call, so these
                        // consumers never keep an old copy of the user.
                        CustomersService.ResolveAuthContext = () => AuthService.GetCurrentUser();
                        CustomersListView.ResolveAuthContext = () => AuthService.GetCurrentUser();
                        CustomersWizard.ResolveAuthContext = () => AuthService.GetCurrentUser();
                    }

                    var mainWindow = new Views.MainWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                    var current = Application.Current;
                    if (current != null)
                    {
                        current.MainWindow = mainWindow;
                        // From here on, closing the main window ends the app.
                        current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    }

                    mainWindow.Show();
                }
                else
                {
                    Application.Current?.Shutdown();
                }
            }
            catch (Exception ex)
            {
                LogUnhandledException("Application_Startup", ex);
                MessageBox.Show(GetStartupErrorMessage(ex), "Melrinix", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current?.Shutdown();
            }
        }

        /// <summary>
        /// Uses the innermost exception's message. Messages that contain one of three specific
        /// server-database phrases are shown unchanged; any other non-blank message is wrapped with
        /// a generic explanation, and a blank one gets the generic text alone.
        /// </summary>
        private static string GetStartupErrorMessage(Exception ex)
        {
            try
            {
                var message = ex.GetBaseException().Message;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (message.Contains("قاعدة بيانات الخادم", StringComparison.OrdinalIgnoreCase)
                        || message.Contains("وضع قاعدة البيانات مضبوط على Server", StringComparison.OrdinalIgnoreCase)
                        || message.Contains("لن يتم فتح قاعدة محلية", StringComparison.OrdinalIgnoreCase))
                        return message;

                    return "تعذر بدء تشغيل وثيق بسبب خطأ في الإعدادات أو الاتصال.\n\nالتفاصيل: " + message + "\n\nتم تسجيل التفاصيل في سجل الأخطاء.";
                }
            }
            catch
            {
            }

            return "تعذر بدء تشغيل وثيق بسبب خطأ غير متوقع.\nتم تسجيل التفاصيل في سجل الأخطاء.";
        }

        /// <summary>
        /// Flips the AppTheme resource between Light and Dark. A missing or non-string value counts
        /// as Light, and any value other than Dark, ignoring case, becomes Dark, so the first
        /// toggle always gives Dark.
        /// </summary>
        public static void ToggleTheme()
        {
            try
            {
                var app = Application.Current;
                if (app == null)
                    return;

                var current = app.Resources["AppTheme"] as string ?? "Light";
                var next = current.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
                app.Resources["AppTheme"] = next;
            }
            catch (Exception ex)
            {
                LogUnhandledException("ToggleTheme", ex);
                MessageBox.Show(
                    "حدث خطأ أثناء تبديل الثيم.\nتم تسجيل التفاصيل للمطور.",
                    "Melrinix - الثيم",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
