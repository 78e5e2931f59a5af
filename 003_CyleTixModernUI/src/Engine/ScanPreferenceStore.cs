/*
 * Persists the scan schedule and path exclusions as indented JSON in the app data directory,
 * copies each save to a machine-wide folder under CommonApplicationData, and decides whether a
 * given path is excluded. Every load and save of the two JSON files runs under one shared lock.
 * Any read or parse failure falls back to defaults or an empty list rather than throwing. The last
 * scheduled run time is kept separately in GuiLocalSettings under a fixed key. ScanResultPolicy
 * turns a raw engine verdict string into a ScanFileResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleTix.ModernUI.Engine;

/// <summary>Scheduling + persisted exclusions.</summary>
public static class ScanPreferenceStore
{
    private const string LastRunKey = "scan.schedule.lastRunUtc";

    /// <summary>
    /// Serialises the file reads and writes in this class, so a save never interleaves with a load
    /// of the same file.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string SchedulePath => Path.Combine(AppPaths.DataDir, "scan-schedule.json");
    private static string ExclusionsPath => Path.Combine(AppPaths.DataDir, "scan-exclusions.json");

    public static ScheduleConfig LoadSchedule()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(SchedulePath)) return DefaultSchedule();
                var dto = JsonSerializer.Deserialize<ScheduleDto>(File.ReadAllText(SchedulePath));
                if (dto is null) return DefaultSchedule();
                // Days is indexed by DayOfWeek (Sunday = 0 through Saturday = 6), so an array that
                // is not exactly seven long is replaced by all-false instead of risking an
                // out-of-range index later.
                var days = dto.Days is { Length: 7 } ? dto.Days : new bool[7];
                // The kind name is matched ignoring case, so "full" and "Full" both load; an
                // unknown name falls back to Quick, and a missing or unparsable time falls back to
                // 02:00.
                var kind = Enum.TryParse<ScanKind>(dto.ScanType, true, out var sk) ? sk : ScanKind.Quick;
                var time = TimeOnly.TryParse(dto.Time, out var tt) ? tt : new TimeOnly(2, 0);
                return new ScheduleConfig(dto.Enabled, time, days, kind);
            }
            catch { return DefaultSchedule(); }
        }
    }

    public static void SaveSchedule(ScheduleConfig s)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                // The time is stored as 24-hour "HH:mm" and read back with TimeOnly.TryParse, so
                // seconds are dropped.
                var dto = new ScheduleDto
                {
                    Enabled = s.Enabled,
                    Time = s.Time.ToString("HH:mm"),
                    Days = s.Days is { Length: 7 } ? s.Days : new bool[7],
                    ScanType = s.ScanType.ToString(),
                    SavedUtc = DateTime.UtcNow.ToString("o"),
                };
                // The local file is written before the machine-wide copy, so a failure in the copy
                // never loses the local file; a failure here skips the copy, because the exception
                // jumps to the outer catch.
                File.WriteAllText(SchedulePath, JsonSerializer.Serialize(dto, JsonOpts));
                // Persist to machine data dir for the service side.
                WriteServiceSchedule(s);
            }
            catch
            {
                // best-effort local persistence
            }
        }
    }

    /// <summary>
    /// Writes the machine-wide copy with hour and minute split out and the local time zone id
    /// attached; all errors are swallowed and the local file stays primary.
    /// </summary>
    private static void WriteServiceSchedule(ScheduleConfig s)
    {
        try
        {
            var machineDir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "CyleTix");
            Directory.CreateDirectory(machineDir);
            var svc = new
            {
                enabled = s.Enabled,
                hour = s.Time.Hour,
                minute = s.Time.Minute,
                days = s.Days is { Length: 7 } ? s.Days : new bool[7],
                scanType = s.ScanType.ToString(),
                customRoot = "",
                tzId = TimeZoneInfo.Local.Id,
                savedUtc = DateTime.UtcNow.ToString("o"),
            };
            File.WriteAllText(Path.Combine(machineDir, "scan-schedule.json"), JsonSerializer.Serialize(svc, JsonOpts));
        }
        catch
        {
            // Machine path may be unavailable in some contexts; GUI-local file is primary.
        }
    }

    public static IReadOnlyList<ExclusionItem> LoadExclusions()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(ExclusionsPath)) return Array.Empty<ExclusionItem>();
                var dtos = JsonSerializer.Deserialize<List<ExclusionDto>>(File.ReadAllText(ExclusionsPath));
                if (dtos is null) return Array.Empty<ExclusionItem>();
                // Entries with blank paths are dropped, the rest are trimmed, and an unrecognised
                // kind loads as File; for example {"Path":" C:\\Temp ","Kind":"folder"} becomes a
                // Folder item for C:\Temp.
                return dtos.Where(x => !string.IsNullOrWhiteSpace(x.Path))
                    .Select(x => new ExclusionItem(
                        x.Path.Trim(),
                        Enum.TryParse<ExclusionKind>(x.Kind, true, out var k) ? k : ExclusionKind.File))
                    .ToList();
            }
            catch { return Array.Empty<ExclusionItem>(); }
        }
    }

    public static void SaveExclusions(IEnumerable<ExclusionItem> items)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                // Items are saved as given, without trimming or deduplicating; the same JSON text
                // goes to the local file and then to the machine-wide copy, and the copy fails
                // independently.
                var dtos = items.Select(i => new ExclusionDto { Path = i.Path, Kind = i.Kind.ToString() }).ToList();
                var json = JsonSerializer.Serialize(dtos, JsonOpts);
                File.WriteAllText(ExclusionsPath, json);
                // Mirror for service side (scan-exclusions.json).
                try
                {
                    var machineDir = Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                        "CyleTix");
                    Directory.CreateDirectory(machineDir);
                    File.WriteAllText(Path.Combine(machineDir, "scan-exclusions.json"), json);
                }
                catch { /* best-effort */ }
            }
            catch
            {
                // best-effort local persistence
            }
        }
    }

    /// <summary>True when <paramref name="path"/> matches an exclusion.</summary>
    public static bool IsExcluded(string path, IReadOnlyList<ExclusionItem>? items = null)
    {
        // With no list passed in, the exclusions are reread from disk on every call, so checking
        // many paths is cheaper with one loaded list passed to each call.
        items ??= LoadExclusions();
        if (string.IsNullOrWhiteSpace(path) || items.Count == 0) return false;

        string full;
        // Relative paths resolve against the current directory; if the path cannot be normalised,
        // the raw string is compared instead.
        try { full = Path.GetFullPath(path); }
        catch { full = path; }

        var name = Path.GetFileName(full) ?? "";
        var ext = Path.GetExtension(full) ?? "";

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Path)) continue;
            switch (item.Kind)
            {
                case ExclusionKind.File:
                    try
                    {
                        // A File entry matches only the same full path, ignoring case; if the
                        // entry cannot be normalised, its raw text is compared.
                        if (string.Equals(Path.GetFullPath(item.Path), full, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { if (string.Equals(item.Path, full, StringComparison.OrdinalIgnoreCase)) return true; }
                    break;
                case ExclusionKind.Folder:
                    try
                    {
                        // Example: entry C:\Temp\ gives prefix C:\Temp\, which matches
                        // C:\Temp\a.txt and C:\Temp itself (through the separator-ended copy in
                        // fullDir). It does not match C:\Temporary\x.txt, because the prefix ends
                        // with the separator. An entry that cannot be normalised is skipped.
                        var folder = Path.GetFullPath(item.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var prefix = folder + Path.DirectorySeparatorChar;
                        var fullDir = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
                        if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                            fullDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(Path.GetFullPath(item.Path), full, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                    break;
                case ExclusionKind.Extension:
                    // Entries "*.log", "log" and ".log" all become ".log" and are compared with
                    // the path's extension; the entry is also compared with the whole file name.
                    var wantExt = item.Path.StartsWith('.') ? item.Path : "." + item.Path.TrimStart('*', '.');
                    if (string.Equals(ext, wantExt, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, item.Path, StringComparison.OrdinalIgnoreCase))
                        return true;
                    break;
            }
        }
        return false;
    }

    public static DateTime? GetLastScheduledRunUtc()
    {
        var raw = GuiLocalSettings.GetString(LastRunKey, "");
        // RoundtripKind keeps the UTC kind of the "o" string written by SetLastScheduledRunUtc; an
        // unparsable value yields null.
        return DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null;
    }

    public static void SetLastScheduledRunUtc(DateTime utc) =>
        GuiLocalSettings.SetString(LastRunKey, utc.ToUniversalTime().ToString("o"));

    private static ScheduleConfig DefaultSchedule() =>
        new ScheduleConfig(false, new TimeOnly(2, 0), new bool[7], ScanKind.Quick);

    private sealed class ScheduleDto
    {
        public bool Enabled { get; set; }
        public string SavedUtc { get; set; }
        public string Time { get; set; } = "02:00";
        public bool[] Days { get; set; } = new bool[7];
        public string ScanType { get; set; } = "Quick";
    }

    private sealed class ExclusionDto
    {
        public string Path { get; set; } = "";
        public string Kind { get; set; } = "File";
    }
}

/// <summary>Pure rules for scan outcomes.</summary>
public static class ScanResultPolicy
{
    /// <summary>
    /// Only these three exact, case-sensitive strings count as detections; CLEAN, TIMEOUT, null and
    /// anything else do not.
    /// </summary>
    public static bool IsDetection(string verdict) =>
        verdict is "INFECTED" or "DETECTED" or "SUSPICION";

    /// <summary>EICAR pass requires: engine up, EICAR detected, not an engine error/timeout.</summary>
    public static bool PassedEicarDetection(bool engineAvailable, ScanFileResult result) =>
        engineAvailable && result.Detected && IsDetection(result.Verdict) && string.IsNullOrEmpty(result.Error);

    /// <summary>
    /// Example: Map(p, "TIMEOUT", "X") gives Detected false, an empty threat name, verdict TIMEOUT
    /// and error "engine verdict TIMEOUT". A null verdict becomes verdict ERROR with error "engine
    /// verdict &lt;missing&gt;", and CLEAN gives an empty error.
    /// </summary>
    public static ScanFileResult Map(string path, string verdict, string name)
    {
        var detected = IsDetection(verdict);
        var err = detected || verdict == "CLEAN" ? "" : $"engine verdict {verdict ?? "<missing>"}";
        return new ScanFileResult(path, detected, detected ? name ?? "" : "", verdict ?? "ERROR", err);
    }
}
