/*
 * Keeps one app-wide AppConfig, loaded from a JSON file in the user's application-data folder, and
 * creates and saves defaults when that file is missing. Every load and save also copies the
 * config's effective connection string into AppDbContext.DefaultConnectionString, so database
 * contexts created afterwards use it. TryLoadOrCreateDefault should run first, because until then
 * Current is null and the mode and logo helpers fall back to "Unknown" or the bundled files. The
 * office name and logo are worked out again on every read, and any failure gives a fallback value
 * instead of an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure.Runtime;   // لتكوين مجلد التشغيل الموحد
 
namespace IxreNor.Infrastructure.Configuration
{
    public static class ConfigStore
    {
        // حمّل مجلد التشغيل من AppRuntimeOptions
        private static readonly string AppFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                AppRuntimeOptions.RuntimeDataFolderName
            );

        /// <summary>
        /// The folder name comes from AppRuntimeOptions, so the config file sits in the shared
        /// runtime data folder; both paths are fixed once, when the class is first used.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(AppFolder, "appconfig.json");

        /// <summary>
        /// Null until TryLoadOrCreateDefault or Save assigns it; after TryLoadOrCreateDefault it is
        /// never null, because every failure path assigns AppConfig.CreateDefault().
        /// </summary>
        public static AppConfig Current { get; private set; }
        /// <summary>
        /// Set to true on both the success and the failure path, so it means loading was attempted,
        /// not that the file was read.
        /// </summary>
        public static bool IsLoaded { get; private set; }

        // === الشعار الفعلي مع Fallback ===
        public static string EffectiveOfficeLogoPath
        {
            // Tries the configured path, used only if the file exists, then the bundled
            // Assets/Brand/logo.png beside the executable; when neither exists the result is null
            // and callers must handle it.
            get
            {
                try
                {
                    // 1) من الكونفغ
                    var p = Current?.GetOfficeLogoPathOrNull();
                    if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                        return p;

                    // 2) Fallback: الشعار الافتراضي المضمَّن مع البرنامج
                    //    Assets/Brand/logo.png في مجلد التشغيل
                    var defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Brand", "logo.png");
                    if (File.Exists(defaultPath))
                        return defaultPath;
                }
                catch { /* تجاهل */ }

                return null;
            }
        }

        // === اسم المكتب الفعلي (من IdentitySettings) ===
        public static string EffectiveOfficeName
        {
            get
            {
                // Runs a database query on every read, and an empty or failed lookup gives the
                // fixed Arabic default name.
                string name = TryGetOfficeNameFromDb();
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
                return "مكتب المحاماة";
            }
        }

        public static void TryLoadOrCreateDefault()
        {
            try
            {
                // Creating the folder first lets Save write the default file on the first run;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(AppFolder);

                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // A file holding only the JSON literal null turns into defaults that are not
                    // written back; invalid JSON throws into the outer catch, which also uses
                    // defaults without saving them.
                    Current = JsonSerializer.Deserialize<AppConfig>(
                        json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true }
                    ) ?? AppConfig.CreateDefault();
                }
                else
                {
                    Current = AppConfig.CreateDefault();
                    Save();
                }

                // فعّل نصّ الاتصال الموحّد فوراً
                try
                {
                    // Applied at once, so contexts created after startup use the configured
                    // database; a blank string leaves AppDbContext's existing default in place.
                    var cs = Current.GetEffectiveConnectionString();
                    if (!string.IsNullOrWhiteSpace(cs))
                        AppDbContext.DefaultConnectionString = cs;
                }
                catch { /* تجاهل */ }

                IsLoaded = true;
            }
            catch
            {
                Current = AppConfig.CreateDefault();
                try
                {
                    var cs = Current.GetEffectiveConnectionString();
                    if (!string.IsNullOrWhiteSpace(cs))
                        AppDbContext.DefaultConnectionString = cs;
                }
                catch { /* تجاهل */ }
                IsLoaded = true;
            }
        }

        public static void Save()
        {
            try
            {
                // Covers a Save called before any load; in that case the defaults are persisted.
                if (Current == null) Current = AppConfig.CreateDefault();
                Directory.CreateDirectory(AppFolder);

                // Property names are written as declared, and the loader reads them without regard
                // to case.
                var json = JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigPath, json);

                // تحديث نصّ الاتصال الموحّد
                try
                {
                    // Repeats the load-time step, so a changed connection string takes effect for
                    // contexts created after this save.
                    var cs = Current.GetEffectiveConnectionString();
                    if (!string.IsNullOrWhiteSpace(cs))
                        AppDbContext.DefaultConnectionString = cs;
                }
                catch { /* تجاهل */ }
            }
            catch
            {
                // تجاهل
            }
        }

        public static string GetActiveMode()
        {
            try
            {
                // Gives the enum name of DatabaseMode, or "Unknown" before loading.
                return Current != null ? Current.DatabaseMode.ToString() : "Unknown";
            }
            catch { return "Unknown"; }
        }

        // ==== Local helpers ====

        private static string TryGetOfficeNameFromDb()
        {
            try
            {
                // Each call opens its own context from AppDbContextFactory and disposes it when
                // the method ends.
                using var db = AppDbContextFactory.CreateDbContext();
                // Picks the active IdentitySettings row changed most recently, using CreatedAt
                // when UpdatedAt is null, so a row created later but never updated outranks a row
                // last updated earlier than that creation. The Arabic name is preferred over the
                // English one, both are trimmed, and if both are blank the result is null.
                var s = db.Set<IxreNor.Entities.IdentitySettings>()
                          .AsNoTracking()
                          .Where(x => x.IsActive)
                          .OrderByDescending(x => x.UpdatedAt ?? x.CreatedAt)
                          .FirstOrDefault();
                if (s == null) return null;
                if (!string.IsNullOrWhiteSpace(s.ArabicName)) return s.ArabicName.Trim();
                if (!string.IsNullOrWhiteSpace(s.EnglishName)) return s.EnglishName.Trim();
                return null;
            }
            catch { return null; }
        }
    }
}
