/*
 * Keeps small GUI preferences as string key/value pairs in a JSON file in the data folder, loaded
 * once into a static cache and rewritten in full after every change. Each public getter and setter
 * holds the shared lock around both Load and Save, which do not lock themselves. Booleans, strings
 * and newline-joined lists are all stored as strings, and read or write failures are swallowed so
 * settings calls do not throw. SyncStartupRegistry stands apart and mirrors the start-with-Windows
 * choice into the user's Run key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine
{
    public static class GuiLocalSettings
    {
        private static readonly object _gate = new();
        /// <summary>
        /// Null until the first Load; after that every call works on this same dictionary.
        /// </summary>
        private static Dictionary<string, string>? _cache;
        private static string FilePath => Path.Combine(AppPaths.DataDir, "gui-settings.json");

        private static Dictionary<string, string> Load()
        {
            if (_cache != null) return _cache;
            try
            {
                if (File.Exists(FilePath))
                {
                    _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>();
                    return _cache;
                }
            }
            catch { }
            // A missing, unreadable or malformed file gives an empty cache, and the next setter
            // then overwrites the file with only the keys set since.
            _cache = new Dictionary<string, string>();
            return _cache;
        }

        private static void Save()
        {
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // If the write fails, the change stays in memory for the rest of the process but
                // is lost on restart.
                File.WriteAllText(path, JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        public static bool GetBool(string key, bool fallback = false)
        {
            // A missing key or any text that bool.TryParse rejects returns the fallback; parsing
            // ignores case, so "True" also reads as true.
            lock (_gate) return Load().TryGetValue(key, out var raw) && bool.TryParse(raw, out var value) ? value : fallback;
        }

        public static void SetBool(string key, bool value)
        {
            lock (_gate) { Load()[key] = value ? "true" : "false"; Save(); }
        }

        public static string GetString(string key, string fallback = "")
        {
            lock (_gate) return Load().TryGetValue(key, out var raw) && raw != null ? raw : fallback;
        }

        public static void SetString(string key, string value)
        {
            // A null value is stored as an empty string, so GetString returns "" for it rather
            // than the fallback.
            lock (_gate) { Load()[key] = value ?? ""; Save(); }
        }

        public static IReadOnlyList<string> GetList(string key)
        {
            lock (_gate)
            {
                if (!Load().TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw)) return System.Array.Empty<string>();
                // Empty lines are dropped, so "a\n\nb" gives two items; a stored value that itself
                // contained a newline comes back as several entries.
                return raw.Split('\n').Where(s => s.Length > 0).ToArray();
            }
        }

        public static void SetList(string key, IEnumerable<string> values)
        {
            lock (_gate)
            {
                // Blank and whitespace-only entries are dropped before joining; an empty result is
                // stored as an empty string and reads back as an empty list.
                var clean = string.Join("\n", values.Where(s => !string.IsNullOrWhiteSpace(s)));
                Load()[key] = clean;
                Save();
            }
        }

        /// <summary>
        /// Adds or removes the CyleTix value under the current user's Run key. Failures are
        /// ignored.
        /// </summary>
        public static void SyncStartupRegistry(bool enabled)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (key == null) return;
                if (enabled)
                {
                    // Falls back to the main module path when ProcessPath is null; an empty or
                    // nonexistent path leaves the Run key untouched.
                    var path = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    // The path is quoted so a folder with spaces survives, and --tray is passed
                    // when started from the Run key.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) key.SetValue("CyleTix", $"\"{path}\" --tray");
                }
                else key.DeleteValue("CyleTix", false);
            }
            catch { }
        }
    }
}
