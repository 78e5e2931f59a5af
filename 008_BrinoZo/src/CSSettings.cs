/*
 * Stores the program's settings as typed static properties backed by an XML store. It also
 * enforces access rules on every entry under a machine data folder. Every property getter rereads
 * its key with CSXml.readElementDefault, using the matching Def string as the fallback, and caches
 * the result in a private static field. Every setter writes the new value back. Flags are stored
 * as "1"/"0" text and integers go through ParseIntSetting. ProtectMachineSettings pins the parent
 * folder and the data folder, then walks the tree depth-first, pinning each entry through
 * PinOrWarn before checking its ACL. PinOrWarn retries against one shared deadline and records
 * skipped entries in ProtectWarnings.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;

namespace BrinoZo
{
    /// <summary>
    /// Static holder with no instance state. Every setting lives in the XML file that
    /// setSettingsFilePath points to, so getters and setters have no effect on each other beyond
    /// that store.
    /// </summary>
    public class CSSettings
    {
        /// <summary>
        /// Assigned only by setSettingsFilePath in this class, together with CSXml.XmlFilePath.
        /// </summary>
        public static string sSettingFilePath = "";
        /// <summary>
        /// Fields without the Def suffix are caches. refreshSettings and the matching property's
        /// getter and setter overwrite them, but no getter returns a cached value without reading
        /// the XML first, so a cache only mirrors the last read or write.
        /// </summary>
        private static string sUpdateLast;
        /// <summary>
        /// Def fields hold defaults in stored text form: "1"/"0" for flags, decimal digits for
        /// integers. ParseIntSetting parses them again on every read.
        /// </summary>
        private static string sUpdateLastDef = "";
        /// <summary>
        /// Read only through PavUpdateBaseUrl, and through it by PavUpdateManifestUrl when no
        /// direct manifest URL is stored.
        /// </summary>
        private static string sPavUpdateBaseUrlDef = "https://updates.example";
        /// <summary>
        /// Empty by default, so PavUpdateManifestUrl builds the manifest address from the base URL
        /// and channel unless a key overrides it.
        /// </summary>
        private static string sPavUpdateManifestUrlDef = "";
        /// <summary>
        /// Channel name used as a path segment in the composed manifest URL.
        /// </summary>
        private static string sPavUpdateChannelDef = "stable";
        private static string sPavBaseVersionDef = "";
        private static string sSoftwareVersionIniUrlDef = "";
        private static string sUpdateEnabledDef = "1";
        private static bool bUpdateEnabled;
        private static string sUpdateTime;
        /// <summary>
        /// Kept and returned as text; nothing in this class parses it into a time.
        /// </summary>
        private static string sUpdateTimeDef = "00.00.00";
        private static string sUpdateCheckIntervalMinDef = "120"; // hlavní timer softwareového update
        private static string sExtensionPattern;
        /// <summary>
        /// Pipe-separated extension list in which some entries carry a '*' wildcard. This class
        /// only stores and returns the string and never splits or matches it.
        /// </summary>
        private static string sExtensionPatternDef = "386|asp|bat|bin|bmp|boo|chm|cla|clas|cmd|cnm|com|cpl|dev|dll|do*|drv|eml|exe|gif|hlp|ht*|ini|jpeg*|jpg|js*|lnk|md*|msg|nws|ocs|ov*|pcx|pdf|pgm|php*|pif|pl*|png|pot|pp*|scr|shs|snm|sys|tif|vbe|vbs|vbx|vxd|xl*|xml|zl*|zip|rar|tz|jar";
        private static string sLogDebugActiveDef = "0";
        private static bool bLogDebugActive;
        private static string sFileGuardActiveDef = "0"; // bFileGuardActive — je mít aktivní file guarda
        private static bool bFileGuardActive;
        /// <summary>
        /// Integer default for FileGuardResolution; no unit is applied here.
        /// </summary>
        private static string sFileGuardResolutionDef = "10";
        private static int iFileGuardResolution;
        private static string sFileGuardRootPathDef = ""; // File guard root path
        private static string sFileGuardRootPath;

        // AV Engine + pipe
        private static string sAVEngineAutoStartDef = "1"; // AV engine auto-startuje
        private static bool bAVEngineAutoStart;
        private static string sPipeSocketTimeOutDef = "30";
        private static int iPipeSocketTimeOut;
        private static string sIdleMainTimerDef = "60"; // hlavní timer idle
        private static int iIdleMainTimer;
        private static string sIdleQueueTimerMillisecDef = "100"; // timer idle pro queue worker
        private static int iIdleQueueTimerMillisec;
        private static string sIdleMemoryScanMinDef = "10"; // interval paměťového skenování (minuty)
        private static int iIdleMemoryScanMin;
        private static string sIdleCheckStatusMinDef = "5";
        private static int iIdleCheckStatusMin;
        private static string sFirewallActiveDef = "1"; // firewall aktivní
        private static bool bFirewallActive;
        private static string sAVEngineIsStoppedDef = "0";
        private static bool bAVEngineIsStopped;
        /// <summary>
        /// Has no Def field. The empty literal is passed as the default at both read sites,
        /// refreshSettings and the FolderToSkip getter.
        /// </summary>
        private static string sFolderToSkip = "";

        /// <summary>
        /// The real-time shield defaults to off, and to observe-only mode once it is enabled.
        /// </summary>
        private static string sRTShieldEnabledDef = "0";
        private static bool bRTShieldEnabled;
        private static string sRTShieldObserveOnlyDef = "1";
        private static bool bRTShieldObserveOnly;
        /// <summary>
        /// Upper file size in megabytes as stored; RTShieldMaxFileSizeMB returns it without range
        /// checks.
        /// </summary>
        private static string sRTShieldMaxFileSizeMBDef = "64";
        private static int iRTShieldMaxFileSizeMB;
        private static string sRTShieldScanTimeoutSecDef = "10";
        private static int iRTShieldScanTimeoutSec;
        private static string sRTShieldExclusionPathsDef = "";
        private static string sRTShieldExclusionPaths;
        /// <summary>
        /// Defaults to "0", so the flag stays false unless the key holds a nonzero integer.
        /// </summary>
        private static string sQaSyntheticVaultEnabledDef = "0";
        private static bool bQaSyntheticVaultEnabled;
        /// <summary>
        /// PinOrWarn appends to this list when it skips or only partly checks an entry. Nothing in
        /// this class clears it, so messages pile up across calls to ProtectMachineSettings.
        /// </summary>
        internal static readonly List<string> ProtectWarnings = new List<string>();

        /// <summary>
        /// Parses sValue and falls back to parsing sDefault. For example, "abc" with default "10"
        /// gives 10, and "2147483648" overflows int and also gives the default. If the default does
        /// not parse either, TryParse leaves 0 in iValue, so the result is 0.
        /// </summary>
        private static int ParseIntSetting(string sValue, string sDefault)
        {
            int iValue;
            if (int.TryParse(sValue, out iValue)) return iValue;
            int.TryParse(sDefault, out iValue);
            return iValue;
        }
        #region "FUNKCE"
        /// <summary>
        /// Points both this class and CSXml at the same settings file, so later reads and writes
        /// through CSXml use the path given last.
        /// </summary>
        public static void setSettingsFilePath(string m_sSettingFilePath)
        {
            sSettingFilePath = m_sSettingFilePath;
            CSXml.XmlFilePath = m_sSettingFilePath;
        }

        /// <summary>
        /// Applies the machine data ACL policy to a folder tree. Failures throw an IOException,
        /// while entries that vanish or stay busy are skipped. The parent folder stays pinned for
        /// the whole walk.
        /// </summary>
        public static void ProtectMachineSettings(string directory)
        {
            // The parent is pinned without denying writers, and the using block keeps it pinned
            // until the walk ends.
            using (SettingsFileBoundary parent = SettingsFileBoundary.PinDirectory(
                Path.GetDirectoryName(Path.GetFullPath(directory)), false))
            {
                // Creates the folder, and any missing parents, with the policy ACL from
                // CreateMachineDataAcl(true).
                Directory.CreateDirectory(directory,
                    (DirectorySecurity)CreateMachineDataAcl(true));
                // One deadline serves every PinOrWarn call in this run, so retry sleeps across all
                // entries together last about 20 seconds. After that an access error rethrows and
                // a sharing error becomes a warning.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                // The root is pinned with writers denied. If PinOrWarn returns null because the
                // folder vanished or stayed busy, the code pins it again without denying writers,
                // and that fallback call may throw.
                using (SettingsFileBoundary root = PinOrWarn(directory, directory, true,
                    ref deadline) ?? SettingsFileBoundary.PinDirectory(directory, false))
                {
                    // Settings.xml is checked through SettingsRepairGate before any entry is
                    // visited.
                    SettingsRepairGate.RequireReady(
                        Path.Combine(directory, "Settings.xml"));
                    // An explicit stack replaces recursion, so deep trees cannot overflow the call
                    // stack. Children are visited last-pushed first.
                    var stack = new Stack<string>();
                    stack.Push(directory);
                    int entries = 0;
                    while (stack.Count > 0)
                    {
                        string item = stack.Pop();
                        // Every popped path counts against the budget, including the root and
                        // entries later found missing. The 50,001st pop throws and aborts the rest
                        // of the repair.
                        if (++entries > 50000)
                            throw new IOException(
                                "Machine data ACL repair budget exceeded");
                        FileAttributes attrs;
                        // An entry deleted between enumeration and this point is skipped rather
                        // than failing the run.
                        try { attrs = File.GetAttributes(item); }
                        catch (FileNotFoundException) { continue; }
                        catch (DirectoryNotFoundException) { continue; }
                        // A link anywhere in the tree, the root included, stops the whole run.
                        // Without this check the walk could descend through a link into content
                        // outside the folder.
                        if ((attrs & FileAttributes.ReparsePoint) != 0)
                            throw new IOException(
                                "Linked machine data refused");
                        // The directory flag chooses how the entry is pinned and whether its
                        // children are pushed.
                        bool directoryEntry =
                            (attrs & FileAttributes.Directory) != 0;
                        // A directory pins itself with writers denied. A file pins its parent
                        // directory without denying writers and then pins the file itself. The
                        // item path is the one reported in warnings.
                        using (SettingsFileBoundary entry = PinOrWarn(item,
                            directoryEntry ? item : Path.GetDirectoryName(item),
                            directoryEntry, ref deadline, directoryEntry ? null : item))
                        {
                            // Null means the entry vanished or was skipped with a warning.
                            if (entry == null) continue;
                            try
                            {
                                // The not-found handlers below skip only when the entry is really
                                // gone. If it still exists, the exception is rethrown.
                                SettingsFileBoundary.RequirePrivilegedPolicyAcl(item,
                                    directoryEntry, false);
                            }
                            catch (FileNotFoundException)
                            {
                                if (!EntryExists(item)) continue;
                                throw;
                            }
                            catch (DirectoryNotFoundException)
                            {
                                if (!EntryExists(item)) continue;
                                throw;
                            }
                            // Entries under the Quarantine folder also get the private check. The
                            // match is case-insensitive and needs a separator after the folder
                            // name, so a sibling such as "Quarantine2" is not treated as
                            // quarantine.
                            string quarantine = Path.Combine(directory, "Quarantine");
                            if (string.Equals(item, quarantine, StringComparison.OrdinalIgnoreCase)
                                || item.StartsWith(quarantine + Path.DirectorySeparatorChar,
                                StringComparison.OrdinalIgnoreCase))
                                QuarantineFileBoundary.RequirePrivate(item, directoryEntry);
                            // Only directories are enumerated. The "health" folder directly under
                            // the root is never pushed, so that subtree is not visited at all.
                            if (directoryEntry)
                            {
                                string journalRoot = Path.Combine(directory, "health");
                                try
                                {
                                    foreach (string child
                                        in Directory.EnumerateFileSystemEntries(item))
                                    {
                                        if (!string.Equals(child, journalRoot,
                                            StringComparison.OrdinalIgnoreCase))
                                            stack.Push(child);
                                    }
                                }
                                catch (DirectoryNotFoundException) { continue; }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a pinned boundary that the caller owns and must dispose, or null when the entry
        /// is gone or skipped. Access and sharing errors are retried every 500 ms until the shared
        /// deadline passes.
        /// </summary>
        private static SettingsFileBoundary PinOrWarn(string reported, string directory,
            bool denyWriters, ref DateTime deadline, string file = null)
        {
            while (true)
            {
                SettingsFileBoundary boundary = null;
                try
                {
                    boundary = SettingsFileBoundary.PinDirectory(directory, denyWriters);
                    // If PinFile throws, the directory boundary already exists. Each catch below
                    // disposes it, except the branch that returns it.
                    if (file != null) boundary.PinFile(file);
                    return boundary;
                }
                catch (IOException ex) when (HasErrorCode(ex, 2)
                    || HasErrorCode(ex, 3))
                {
                    if (boundary != null) boundary.Dispose();
                    return null;
                }
                catch (IOException ex) when (file != null
                    && boundary != null
                    && (HasErrorCode(ex, 225)
                    || HasErrorCode(ex, 226)))
                {
                    ProtectWarnings.Add("Machine data entry blocked by another antivirus, read check skipped this start: "
                        + reported);
                    return boundary;
                }
                catch (IOException ex)
                    when (HasErrorCode(ex, 5)
                        && !IsSharingViolation(ex))
                {
                    if (boundary != null) boundary.Dispose();
                    if (!EntryExists(reported)) return null;
                    if (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    throw;
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    if (boundary != null) boundary.Dispose();
                    if (!EntryExists(reported)) return null;
                    if (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    var native = ex.InnerException as Win32Exception;
                    ProtectWarnings.Add("Machine data entry in use, check skipped this start: "
                        + reported + " error "
                        + (native == null ? "unknown" : native.NativeErrorCode.ToString()));
                    return null;
                }
                catch
                {
                    if (boundary != null) boundary.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Only an inner Win32Exception is inspected. An IOException without one matches no code,
        /// so PinOrWarn sends it to the final rethrow.
        /// </summary>
        private static bool HasErrorCode(IOException ex, int code)
        {
            var native = ex.InnerException as Win32Exception;
            return native != null && native.NativeErrorCode == code;
        }

        /// <summary>
        /// True when the path exists as either a file or a directory, which suits callers that do
        /// not know the entry's kind.
        /// </summary>
        private static bool EntryExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Tests the native code of the inner Win32Exception against 32 and 33. Without that inner
        /// exception, the result is false.
        /// </summary>
        private static bool IsSharingViolation(IOException ex)
        {
            var native = ex.InnerException as Win32Exception;
            return native != null
                && (native.NativeErrorCode == 32
                || native.NativeErrorCode == 33);
        }

        /// <summary>
        /// Passes straight through to SettingsFileBoundary.CreatePolicyAcl. ProtectMachineSettings
        /// calls it with true and casts the result to DirectorySecurity.
        /// </summary>
        public static FileSystemSecurity CreateMachineDataAcl(bool folder)
        {
            return SettingsFileBoundary.CreatePolicyAcl(folder);
        }
        #endregion

        #region "VALUE"
        /// <summary>
        /// Passes an empty default, so a caller gets "" where a typed property would give its Def
        /// value.
        /// </summary>
        public static string getValue(string sSettingName)
        {
            string value = CSXml.readElementDefault(sSettingName, "");
            return value;
        }

        /// <summary>
        /// Writes the key and value as given, with no parsing or range check.
        /// </summary>
        public static void setValue(string sKey, string sValue)
        {
            CSXml.writeElement(sKey, sValue);
        }

        /// <summary>
        /// Reloads every cached field in one pass. Keys without a cache field, such as
        /// UPDATE_CHECK_INTERVAL_MIN, the PAV_* keys and RT_KERNEL_R5_MODE, are not read here.
        /// </summary>
        public static void refreshSettings()
        {
            sUpdateLast = CSXml.readElementDefault("UPDATE_LAST", sUpdateLastDef);
            // Flags treat any nonzero integer as true: "2" and "-1" both enable. Text that fails
            // to parse, such as "yes", falls back to the default.
            bUpdateEnabled = ParseIntSetting(CSXml.readElementDefault("UPDATE_ENABLED", sUpdateEnabledDef), sUpdateEnabledDef) != 0;
            sUpdateTime = CSXml.readElementDefault("UPDATE_TIME", sUpdateTimeDef);
            sExtensionPattern = CSXml.readElementDefault("EXTENSION_PATTERN", sExtensionPatternDef);
            bLogDebugActive = ParseIntSetting(CSXml.readElementDefault("LOG_DEBUG_ACTIVE", sLogDebugActiveDef), sLogDebugActiveDef) != 0;

            // File guard
            bFileGuardActive = ParseIntSetting(CSXml.readElementDefault("FILE_GUARD_ACTIVE", sFileGuardActiveDef), sFileGuardActiveDef) != 0;
            iFileGuardResolution = ParseIntSetting(CSXml.readElementDefault("FILE_GUARD_RESOLUTION", sFileGuardResolutionDef), sFileGuardResolutionDef);
            sFileGuardRootPath = CSXml.readElementDefault("FILE_GUARD_ROOT_PATH", sFileGuardRootPathDef);

            // AV Engine + pipe
            bAVEngineAutoStart = ParseIntSetting(CSXml.readElementDefault("AV_ENGINE_AUTO_START", sAVEngineAutoStartDef), sAVEngineAutoStartDef) != 0;
            iPipeSocketTimeOut = ParseIntSetting(CSXml.readElementDefault("SOCKET_TIME_OUT", sPipeSocketTimeOutDef), sPipeSocketTimeOutDef);
            iIdleMainTimer = ParseIntSetting(CSXml.readElementDefault("IDLE_MAIN_TIMER_SEC", sIdleMainTimerDef), sIdleMainTimerDef);
            iIdleQueueTimerMillisec = ParseIntSetting(CSXml.readElementDefault("IDLE_QUEUE_TIMER_MILLISEC", sIdleQueueTimerMillisecDef), sIdleQueueTimerMillisecDef);
            iIdleMemoryScanMin = ParseIntSetting(CSXml.readElementDefault("IDLE_MEMORY_SCAN_MIN", sIdleMemoryScanMinDef), sIdleMemoryScanMinDef);
            iIdleCheckStatusMin = ParseIntSetting(CSXml.readElementDefault("IDLE_CHECK_STATUS_MIN", sIdleCheckStatusMinDef), sIdleCheckStatusMinDef);
            bFirewallActive = ParseIntSetting(CSXml.readElementDefault("FIREWALL_ACTIVE", sFirewallActiveDef), sFirewallActiveDef) != 0;
            bAVEngineIsStopped = ParseIntSetting(CSXml.readElementDefault("AV_ENGINE_IS_STOPPED", sAVEngineIsStoppedDef), sAVEngineIsStoppedDef) != 0;
            sFolderToSkip = CSXml.readElementDefault("FOLDER_TO_SKIP", "");

            bRTShieldEnabled = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_ENABLED", sRTShieldEnabledDef), sRTShieldEnabledDef) != 0;
            bRTShieldObserveOnly = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_OBSERVE_ONLY", sRTShieldObserveOnlyDef), sRTShieldObserveOnlyDef) != 0;
            iRTShieldMaxFileSizeMB = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_MAX_FILE_SIZE_MB", sRTShieldMaxFileSizeMBDef), sRTShieldMaxFileSizeMBDef);
            iRTShieldScanTimeoutSec = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_SCAN_TIMEOUT_SEC", sRTShieldScanTimeoutSecDef), sRTShieldScanTimeoutSecDef);
            sRTShieldExclusionPaths = CSXml.readElementDefault("RT_SHIELD_EXCLUSION_PATHS", sRTShieldExclusionPathsDef);
            bQaSyntheticVaultEnabled = ParseIntSetting(CSXml.readElementDefault("QA_SYNTHETIC_VAULT_ENABLED", sQaSyntheticVaultEnabledDef), sQaSyntheticVaultEnabledDef) != 0;
        }

        // Setting now MachineDataRoot (ProgramData), not TEMP.
        public static string N360DataFolder
        {
            // CommonApplicationData plus the fixed vendor subfolder. The embedded backslash
            // survives Path.Combine, so this path ends with a separator.
            get
            {
                string sFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix\\");
                return sFolderPath;
            }
        }

        public static string N360DBPath
        {
            get
            {
                // Same base folder with a db subfolder, without a trailing separator.
                string sFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix\\db");
                return sFolderPath;
            }
        }

        public static string EngineRuntimeDir
        {
            get
            {
                // Same base folder with an engine subfolder, without a trailing separator.
                string sFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix\\engine");
                return sFolderPath;
            }
        }

        public static string UpdateLast
        {
            // Uses an empty literal as the default. That matches sUpdateLastDef, which
            // refreshSettings uses for the same key.
            get
            {
                sUpdateLast = CSXml.readElementDefault("UPDATE_LAST", "");
                return sUpdateLast;
            }
            set
            {
                sUpdateLast = value;
                CSXml.writeElement("UPDATE_LAST", sUpdateLast);
            }
        }

        public static string PavUpdateBaseUrl
        {
            get { return CSXml.readElementDefault("PAV_UPDATE_BASE_URL", sPavUpdateBaseUrlDef); }
            set { CSXml.writeElement("PAV_UPDATE_BASE_URL", value); }
        }

        public static string PavUpdateManifestUrl
        {
            get
            {
                // A stored non-empty URL wins. Otherwise the base URL loses any trailing slashes
                // and the channel is inserted: base "root/" with channel "beta" gives
                // "root/pav/beta/manifest.json".
                string direct = CSXml.readElementDefault("PAV_UPDATE_MANIFEST_URL", sPavUpdateManifestUrlDef);
                if (!string.IsNullOrEmpty(direct)) return direct;
                return PavUpdateBaseUrl.TrimEnd('/') + "/pav/" + PavUpdateChannel + "/manifest.json";
            }
            set { CSXml.writeElement("PAV_UPDATE_MANIFEST_URL", value); }
        }

        public static string PavUpdateChannel
        {
            get { return CSXml.readElementDefault("PAV_UPDATE_CHANNEL", sPavUpdateChannelDef); }
            set { CSXml.writeElement("PAV_UPDATE_CHANNEL", value); }
        }

        public static string PavBaseVersion
        {
            get { return CSXml.readElementDefault("PAV_BASE_VERSION", sPavBaseVersionDef); }
            set { CSXml.writeElement("PAV_BASE_VERSION", value); }
        }

        public static string PavUpdatePublicKeyPath
        {
            get
            {
                // A configured path wins even if the file does not exist. The bundled search runs
                // only when the key is empty.
                string configured = CSXml.readElementDefault("PAV_UPDATE_PUBLIC_KEY_PATH", "");
                if (!string.IsNullOrEmpty(configured)) return configured;
                // Default: resources v binary dir (AppRoot) / ProgramData.
                return ResolveBundledPublicKey();
            }
            set { CSXml.writeElement("PAV_UPDATE_PUBLIC_KEY_PATH", value); }
        }

        /// <summary>
        /// Returns the first existing candidate in order: the resources folder under the app base,
        /// then the app base itself, then the ProgramData key folder. It returns "" when none
        /// exists or when any call throws, so callers see no exception.
        /// </summary>
        private static string ResolveBundledPublicKey()
        {
            try
            {
                // If BaseDirectory were null, the first two candidates would become relative
                // paths, resolved by File.Exists against the current directory.
                string appRoot = AppDomain.CurrentDomain.BaseDirectory ?? "";
                string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string[] candidates = new[]
                {
                    Path.Combine(appRoot, "resources", "update-public-key", "cyletix-update-public.xml"),
                    Path.Combine(appRoot, "cyletix-update-public.xml"),
                    Path.Combine(programData, "CyleTix", "update-public-key", "cyletix-update-public.xml")
                };
                foreach (string c in candidates)
                {
                    if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c;
                }
            }
            catch
            {
            }
            return "";
        }

        public static string SoftwareVersionIniUrl
        {
            get { return CSXml.readElementDefault("SOFTWARE_VERSION_INI_URL", sSoftwareVersionIniUrlDef); }
            set { CSXml.writeElement("SOFTWARE_VERSION_INI_URL", value); }
        }

        public static bool UpdateEnabled
        {
            get
            {
                // Reread on every get, so a change made through setValue or by another writer of
                // the XML shows up at once.
                bUpdateEnabled = ParseIntSetting(CSXml.readElementDefault("UPDATE_ENABLED", sUpdateEnabledDef), sUpdateEnabledDef) != 0;
                return bUpdateEnabled;
            }
            set
            {
                bUpdateEnabled = value;
                // Stored as "1"/"0" so the getter's integer parse can read it back.
                int iValue = bUpdateEnabled == true ? 1 : 0;
                CSXml.writeElement("UPDATE_ENABLED", iValue.ToString());
            }
        }

        public static string UpdateTime
        {
            get
            {
                sUpdateTime = CSXml.readElementDefault("UPDATE_TIME", sUpdateTimeDef);
                return sUpdateTime;
            }
            set
            {
                sUpdateTime = value;
                CSXml.writeElement("UPDATE_TIME", sUpdateTime);
            }
        }

        public static int UpdateCheckIntervalMin
        {
            // No cache field. An unparsable stored value gives 120 through ParseIntSetting.
            get { return ParseIntSetting(CSXml.readElementDefault("UPDATE_CHECK_INTERVAL_MIN", sUpdateCheckIntervalMinDef), sUpdateCheckIntervalMinDef); }
            set { CSXml.writeElement("UPDATE_CHECK_INTERVAL_MIN", value.ToString()); }
        }

        public static string ExtensionPattern
        {
            get
            {
                sExtensionPattern = CSXml.readElementDefault("EXTENSION_PATTERN", sExtensionPatternDef);
                return sExtensionPattern;
            }
            set
            {
                sExtensionPattern = value;
                CSXml.writeElement("EXTENSION_PATTERN", sExtensionPattern);
            }
        }

        public static string FolderToSkip
        {
            get
            {
                // sFolderToSkip is set during init
                // read the value from xml when refreshing
                sFolderToSkip = CSXml.readElementDefault("FOLDER_TO_SKIP", "");

                return sFolderToSkip;

            }
            set
            {
                sFolderToSkip = value;
                CSXml.writeElement("FOLDER_TO_SKIP", sFolderToSkip);
            }
        }

        public static bool LogDebugActive
        {
            get
            {
                // Same flag convention as the other booleans: any nonzero stored integer reads as
                // true.
                bLogDebugActive = ParseIntSetting(CSXml.readElementDefault("LOG_DEBUG_ACTIVE", sLogDebugActiveDef), sLogDebugActiveDef) != 0;
                return bLogDebugActive;
            }
            set
            {
                bLogDebugActive = value;
                int iValue = bLogDebugActive == true ? 1 : 0;
                CSXml.writeElement("LOG_DEBUG_ACTIVE", iValue.ToString());
            }
        }

        public static bool FileGuardActive
        {
            get
            {
                bFileGuardActive = ParseIntSetting(CSXml.readElementDefault("FILE_GUARD_ACTIVE", sFileGuardActiveDef), sFileGuardActiveDef) != 0;
                return bFileGuardActive;
            }
            set
            {
                bFileGuardActive = value;
                int iValue = bFileGuardActive == true ? 1 : 0;
                CSXml.writeElement("FILE_GUARD_ACTIVE", iValue.ToString());
            }
        }

        public static int FileGuardResolution
        {
            get
            {
                // An unparsable stored value gives the default of 10. Negative or zero values are
                // returned unchanged.
                iFileGuardResolution = ParseIntSetting(CSXml.readElementDefault("FILE_GUARD_RESOLUTION", sFileGuardResolutionDef), sFileGuardResolutionDef);
                return iFileGuardResolution;
            }
            set
            {
                iFileGuardResolution = value;
                CSXml.writeElement("FILE_GUARD_RESOLUTION", iFileGuardResolution.ToString());
            }
        }

        public static string FileGuardRootPath
        {
            get
            {
                sFileGuardRootPath = CSXml.readElementDefault("FILE_GUARD_ROOT_PATH", sFileGuardRootPathDef);
                return sFileGuardRootPath;
            }
            set
            {
                sFileGuardRootPath = value;
                CSXml.writeElement("FILE_GUARD_ROOT_PATH", sFileGuardRootPath);
            }
        }

        /// <summary>
        /// KernelPolicyMigration.MissingDefaults receives a reader that gives "" for a key with no
        /// value and yields key/value pairs. Each pair is written, and a log line is added only
        /// when writeElement returns true.
        /// </summary>
        internal static void ApplyMissingKernelDefaults()
        {
            foreach (KeyValuePair<string, string> setting
                in KernelPolicyMigration.MissingDefaults(delegate (string name)
                { return CSXml.readElementDefault(name, ""); }))
                if (CSXml.writeElement(setting.Key, setting.Value))
                    CSLog.addInfoLog("Kernel policy default applied: " + setting.Key + "=" + setting.Value);
        }

        public static uint KernelR5Mode
        {
            get
            {
                // Values outside 0..2 collapse to 0 rather than to the nearest bound. Stored "5"
                // or "-1" gives 0, "2" gives 2, and unparsable text gives 0.
                int mode = ParseIntSetting(CSXml.readElementDefault("RT_KERNEL_R5_MODE", "0"), "0");
                if (mode < 0) mode = 0;
                if (mode > 2) mode = 0;
                return (uint)mode;
            }
            set
            {
                // The setter uses the same rule, so setting 7 stores "0". Because the type is
                // unsigned, no negative check is needed.
                uint clamped = value;
                if (clamped > 2) clamped = 0;
                CSXml.writeElement("RT_KERNEL_R5_MODE", clamped.ToString());
            }
        }

        public static bool RTShieldEnabled
        {
            get
            {
                bRTShieldEnabled = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_ENABLED", sRTShieldEnabledDef), sRTShieldEnabledDef) != 0;
                return bRTShieldEnabled;
            }
            set
            {
                bRTShieldEnabled = value;
                // Written as "1"/"0", matching the nonzero test in the getter and in
                // refreshSettings.
                CSXml.writeElement("RT_SHIELD_ENABLED", (bRTShieldEnabled == true ? 1 : 0).ToString());
            }
        }

        public static bool RTShieldObserveOnly
        {
            get
            {
                // Defaults to true when the key is missing or unparsable, per
                // sRTShieldObserveOnlyDef.
                bRTShieldObserveOnly = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_OBSERVE_ONLY", sRTShieldObserveOnlyDef), sRTShieldObserveOnlyDef) != 0;
                return bRTShieldObserveOnly;
            }
            set
            {
                bRTShieldObserveOnly = value;
                CSXml.writeElement("RT_SHIELD_OBSERVE_ONLY", (bRTShieldObserveOnly == true ? 1 : 0).ToString());
            }
        }

        public static int RTShieldMaxFileSizeMB
        {
            get
            {
                // Returned as stored, with no bound check; unparsable text gives 64.
                iRTShieldMaxFileSizeMB = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_MAX_FILE_SIZE_MB", sRTShieldMaxFileSizeMBDef), sRTShieldMaxFileSizeMBDef);
                return iRTShieldMaxFileSizeMB;
            }
            set
            {
                iRTShieldMaxFileSizeMB = value;
                CSXml.writeElement("RT_SHIELD_MAX_FILE_SIZE_MB", iRTShieldMaxFileSizeMB.ToString());
            }
        }

        public static int RTShieldScanTimeoutSec
        {
            get
            {
                // Unparsable text gives 10; zero or negative values pass through unchanged.
                iRTShieldScanTimeoutSec = ParseIntSetting(CSXml.readElementDefault("RT_SHIELD_SCAN_TIMEOUT_SEC", sRTShieldScanTimeoutSecDef), sRTShieldScanTimeoutSecDef);
                return iRTShieldScanTimeoutSec;
            }
            set
            {
                iRTShieldScanTimeoutSec = value;
                CSXml.writeElement("RT_SHIELD_SCAN_TIMEOUT_SEC", iRTShieldScanTimeoutSec.ToString());
            }
        }

        public static string RTShieldExclusionPaths
        {
            get
            {
                // Kept as one raw string. This class never splits it into separate paths.
                sRTShieldExclusionPaths = CSXml.readElementDefault("RT_SHIELD_EXCLUSION_PATHS", sRTShieldExclusionPathsDef);
                return sRTShieldExclusionPaths;
            }
            set
            {
                sRTShieldExclusionPaths = value;
                CSXml.writeElement("RT_SHIELD_EXCLUSION_PATHS", sRTShieldExclusionPaths);
            }
        }

        public static bool QaSyntheticVaultEnabled
        {
            get
            {
                // Reread on every get, like the other flags; the cached field is only a copy.
                bQaSyntheticVaultEnabled = ParseIntSetting(CSXml.readElementDefault("QA_SYNTHETIC_VAULT_ENABLED", sQaSyntheticVaultEnabledDef), sQaSyntheticVaultEnabledDef) != 0;
                return bQaSyntheticVaultEnabled;
            }
            set
            {
                bQaSyntheticVaultEnabled = value;
                CSXml.writeElement("QA_SYNTHETIC_VAULT_ENABLED", (bQaSyntheticVaultEnabled == true ? 1 : 0).ToString());
            }
        }

        public static bool AVEngineAutoStart
        {
            get
            {
                // Defaults to true, so a missing key leaves auto-start enabled.
                bAVEngineAutoStart = ParseIntSetting(CSXml.readElementDefault("AV_ENGINE_AUTO_START", sAVEngineAutoStartDef), sAVEngineAutoStartDef) != 0;
                return bAVEngineAutoStart;
            }
            set
            {
                bAVEngineAutoStart = value;
                int iValue = bAVEngineAutoStart == true ? 1 : 0;
                CSXml.writeElement("AV_ENGINE_AUTO_START", iValue.ToString());
            }
        }

        public static int PipeSocketTimeOut
        {
            get
            {
                // Stored under SOCKET_TIME_OUT, a key name that differs from the property name.
                // Unparsable text gives 30.
                iPipeSocketTimeOut = ParseIntSetting(CSXml.readElementDefault("SOCKET_TIME_OUT", sPipeSocketTimeOutDef), sPipeSocketTimeOutDef);
                return iPipeSocketTimeOut;
            }
            set
            {
                iPipeSocketTimeOut = value;
                CSXml.writeElement("SOCKET_TIME_OUT", iPipeSocketTimeOut.ToString());
            }
        }

        public static int IdleMainTimer
        {
            get
            {
                // Stored under IDLE_MAIN_TIMER_SEC. Unparsable text gives 60.
                iIdleMainTimer = ParseIntSetting(CSXml.readElementDefault("IDLE_MAIN_TIMER_SEC", sIdleMainTimerDef), sIdleMainTimerDef);
                return iIdleMainTimer;
            }
            set
            {
                iIdleMainTimer = value;
                CSXml.writeElement("IDLE_MAIN_TIMER_SEC", iIdleMainTimer.ToString());
            }
        }

        public static int IdleQueueTimerMillisec
        {
            get
            {
                // Unparsable text gives 100; the value is returned without a lower bound.
                iIdleQueueTimerMillisec = ParseIntSetting(CSXml.readElementDefault("IDLE_QUEUE_TIMER_MILLISEC", sIdleQueueTimerMillisecDef), sIdleQueueTimerMillisecDef);
                return iIdleQueueTimerMillisec;
            }
            set
            {
                iIdleQueueTimerMillisec = value;
                CSXml.writeElement("IDLE_QUEUE_TIMER_MILLISEC", iIdleQueueTimerMillisec.ToString());
            }
        }

        public static int IdleMemoryScanMin
        {
            get
            {
                // Unparsable text gives 10.
                iIdleMemoryScanMin = ParseIntSetting(CSXml.readElementDefault("IDLE_MEMORY_SCAN_MIN", sIdleMemoryScanMinDef), sIdleMemoryScanMinDef);
                return iIdleMemoryScanMin;
            }
            set
            {
                iIdleMemoryScanMin = value;
                CSXml.writeElement("IDLE_MEMORY_SCAN_MIN", iIdleMemoryScanMin.ToString());
            }
        }

        public static int IdleCheckStatusMin
        {
            get
            {
                // Unparsable text gives 5.
                iIdleCheckStatusMin = ParseIntSetting(CSXml.readElementDefault("IDLE_CHECK_STATUS_MIN", sIdleCheckStatusMinDef), sIdleCheckStatusMinDef);
                return iIdleCheckStatusMin;
            }
            set
            {
                iIdleCheckStatusMin = value;
                CSXml.writeElement("IDLE_CHECK_STATUS_MIN", iIdleCheckStatusMin.ToString());
            }
        }

        public static bool FirewallActive
        {
            get
            {
                // Defaults to true when the key is missing or unparsable.
                bFirewallActive = ParseIntSetting(CSXml.readElementDefault("FIREWALL_ACTIVE", sFirewallActiveDef), sFirewallActiveDef) != 0;
                return bFirewallActive;
            }
            set
            {
                bFirewallActive = value;
                int iValue = bFirewallActive == true ? 1 : 0;
                CSXml.writeElement("FIREWALL_ACTIVE", iValue.ToString());
            }
        }

        public static bool AVEngineIsStopped
        {
            get
            {
                // Defaults to false. Any nonzero stored integer reports the engine as stopped.
                bAVEngineIsStopped = ParseIntSetting(CSXml.readElementDefault("AV_ENGINE_IS_STOPPED", sAVEngineIsStoppedDef), sAVEngineIsStoppedDef) != 0;
                return bAVEngineIsStopped;
            }
            set
            {
                bAVEngineIsStopped = value;
                int iValue = bAVEngineIsStopped == true ? 1 : 0;
                CSXml.writeElement("AV_ENGINE_IS_STOPPED", iValue.ToString());
            }
        }


        #endregion
    }
}
