/*
 * Derives change-detection inputs for the network policy from three feed files in a definitions
 * directory and a JSON settings file. InputHash folds the policy string, per-file SHA-256 digests
 * and a digest of selected settings into one hash, while BlockedPorts and FeedMatches turn the
 * same sources into a port list and matching host names. File digests are cached by length and
 * last-write time, and the parsed settings, the port array and the feed domain set are rebuilt
 * only when the digest they depend on changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrinoZo
{
    internal sealed class NetworkPolicyInputs
    {
        /// <summary>
        /// Only these keys feed the settings digest, so edits to other keys in the settings file
        /// leave InputHash unchanged.
        /// </summary>
        private static readonly string[] SettingsKeys = { "net.maliciousIps", "net.maliciousPorts",
            "net.trustedSites", "ips.trustedIps", "ips.signatures", "ips.maliciousIpBlocking" };
        private static readonly string[] FeedFiles = { "threat-feed-ips.txt", "threat-feed-urls.txt",
            "network-rules.json" };
        private readonly string definitionsDirectory;
        private readonly string settingsFile;
        private readonly Dictionary<string, CachedFile> cache = new Dictionary<string, CachedFile>(
            StringComparer.OrdinalIgnoreCase);
        private HashSet<string> feedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string feedDigest, portsKey, settingsDigestSeen;
        private Dictionary<string, object> settingsSeen;
        private int[] ports = new int[0];

        internal NetworkPolicyInputs(string definitionsDirectory, string settingsFile)
        {
            this.definitionsDirectory = definitionsDirectory;
            this.settingsFile = settingsFile;
        }

        /// <summary>
        /// The hashed text has one line per source: policy=..., then name=digest for each feed file
        /// (or missing or unreadable), then settings=..., so a change in any of them changes the
        /// result.
        /// </summary>
        internal string InputHash(string policy)
        {
            StringBuilder input = new StringBuilder("policy=").Append(policy).Append('\n');
            foreach (string name in FeedFiles)
                input.Append(name).Append('=')
                    .Append(FileDigest(Path.Combine(definitionsDirectory, name))).Append('\n');
            input.Append("settings=").Append(SettingsDigest()).Append('\n');
            return Sha256(Encoding.UTF8.GetBytes(input.ToString()));
        }

        internal int[] BlockedPorts(string policy)
        {
            Dictionary<string, object> settings = ReadSettings();
            // Reads policy[1] and policy[2], so a shorter string throws. Blocking is active when
            // position 1 is '1', or position 2 is '1' and ips.signatures does not parse as false;
            // a missing or unparseable setting counts as true.
            bool ipsActive = policy[1] == '1' || (policy[2] == '1'
                && SettingBool(settings, "ips.signatures", true));
            if (!ipsActive) return new int[0];
            // The cached array is reused while both the rules file digest and the raw
            // maliciousPorts text stay the same.
            string key = FileDigest(Path.Combine(definitionsDirectory, "network-rules.json"))
                + "|" + SettingText(settings, "net.maliciousPorts");
            if (key != portsKey)
            {
                SortedSet<int> values = new SortedSet<int> { 4444, 6667 };
                foreach (string value in SettingText(settings, "net.maliciousPorts").Split('\n').Concat(JsonRulePorts()))
                {
                    int port;
                    if (int.TryParse(value, out port) && port > 0 && port <= 65535)
                        values.Add(port);
                }
                // Later calls return this same array instance until the key changes.
                ports = values.ToArray();
                portsKey = key;
            }
            return ports;
        }

        /// <summary>
        /// Deferred: neither the digest check nor matching runs until the result is enumerated.
        /// </summary>
        internal IEnumerable<string> FeedMatches(IEnumerable<string> hosts)
        {
            string key = FileDigest(Path.Combine(definitionsDirectory, "threat-feed-urls.txt"));
            if (key != feedDigest)
            {
                feedDomains = LoadFeedDomains();
                feedDigest = key;
            }
            foreach (string candidate in hosts)
            {
                // Tries the host and then each parent suffix, e.g. a.b.example.com, b.example.com,
                // example.com, com, and yields the normalized host once at the first hit.
                string value = (candidate ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                for (string suffix = value; suffix.Length > 0; )
                {
                    if (feedDomains.Contains(suffix)) { yield return value; break; }
                    int dot = suffix.IndexOf('.');
                    suffix = dot < 0 ? "" : suffix.Substring(dot + 1);
                }
            }
        }

        private HashSet<string> LoadFeedDomains()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string raw in File.ReadLines(Path.Combine(definitionsDirectory, "threat-feed-urls.txt")).Take(100000))
                {
                    string line = raw.Trim().TrimEnd('.');
                    if (line.Length == 0 || line[0] == '#') continue;
                    Uri uri;
                    if (Uri.TryCreate(line.Contains("://") ? line : "https://" + line,
                            UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        result.Add(uri.IdnHost.TrimEnd('.'));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>
        /// Returns an uppercase hex SHA-256 of the file, missing, or after a read or access error
        /// the last cached digest if there is one, else unreadable.
        /// </summary>
        private string FileDigest(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) { cache.Remove(path); return "missing"; }
                CachedFile cached;
                if (cache.TryGetValue(path, out cached) && cached.Length == info.Length
                        && cached.Stamp == info.LastWriteTimeUtc)
                    return cached.Digest;
                // Rehashed only when the filesystem stamp or length changes.
                string digest = Sha256(File.ReadAllBytes(path));
                cache[path] = new CachedFile { Length = info.Length, Stamp = info.LastWriteTimeUtc,
                    Digest = digest };
                return digest;
            }
            catch (IOException) { CachedFile cached; return cache.TryGetValue(path, out cached) ? cached.Digest : "unreadable"; }
            catch (UnauthorizedAccessException) { CachedFile cached; return cache.TryGetValue(path, out cached) ? cached.Digest : "unreadable"; }
        }

        private string SettingsDigest()
        {
            // Markers pass through. If the file does not parse to a JSON object, the raw file
            // digest is used, so any byte change counts; otherwise only the listed keys' values
            // are hashed.
            string raw = FileDigest(settingsFile);
            if (raw == "missing" || raw == "unreadable") return raw;
            Dictionary<string, object> settings = ReadSettings();
            if (settings == null) return raw;
            StringBuilder values = new StringBuilder();
            foreach (string key in SettingsKeys)
                values.Append(key).Append('=').Append(SettingText(settings, key)).Append('\n');
            return Sha256(Encoding.UTF8.GetBytes(values.ToString()));
        }

        private Dictionary<string, object> ReadSettings()
        {
            string raw = FileDigest(settingsFile);
            // Reparses only when the file digest changes. Read errors return the previous parse
            // without recording the digest, so the next call tries again; a parse error caches
            // null for this digest.
            if (raw == settingsDigestSeen) return settingsSeen;
            try
            {
                settingsSeen = Parser().DeserializeObject(File.ReadAllText(settingsFile)) as Dictionary<string, object>;
            }
            catch (IOException) { return settingsSeen; }
            catch (UnauthorizedAccessException) { return settingsSeen; }
            catch (Exception) { settingsSeen = null; }
            settingsDigestSeen = raw;
            return settingsSeen;
        }

        private IEnumerable<string> JsonRulePorts()
        {
            Dictionary<string, object> root = null;
            try
            {
                root = Parser().DeserializeObject(File.ReadAllText(Path.Combine(definitionsDirectory,
                    "network-rules.json"))) as Dictionary<string, object>;
            }
            catch (Exception) { }
            if (root == null) yield break;
            foreach (KeyValuePair<string, object> pair in root)
            {
                // Only array-valued top-level properties named BlockedPorts or maliciousPorts, in
                // any case, contribute; strings are excluded because they are also IEnumerable.
                IEnumerable items = pair.Value as IEnumerable;
                if (items == null || pair.Value is string) continue;
                if (!pair.Key.Equals("BlockedPorts", StringComparison.OrdinalIgnoreCase)
                        && !pair.Key.Equals("maliciousPorts", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (object item in items)
                    yield return Convert.ToString(item);
            }
        }

        private static JavaScriptSerializer Parser()
        {
            // Raising MaxJsonLength keeps large files from failing the serializer's default length
            // limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static string SettingText(Dictionary<string, object> settings, string key)
        {
            object value;
            // Null settings or an absent key give an empty string; a JSON number such as 4444
            // becomes the text 4444.
            return settings != null && settings.TryGetValue(key, out value)
                ? Convert.ToString(value) ?? "" : "";
        }

        private static bool SettingBool(Dictionary<string, object> settings, string key, bool fallback)
        {
            bool value;
            return bool.TryParse(SettingText(settings, key), out value) ? value : fallback;
        }
        private static string Sha256(byte[] data)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
        }

        private sealed class CachedFile
        {
            public long Length;
            public DateTime Stamp;
            public string Digest;
        }
    }
}
