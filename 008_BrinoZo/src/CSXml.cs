using System;
using System.IO;
using System.Runtime.Versioning;
using System.Xml;

namespace BrinoZo
{
    /// <summary>
    /// Static key/value store over a "/root/pair" XML file; every read and write goes through one
    /// process-wide lock and reloads the file, so no parsed document is cached between calls.
    /// </summary>
    public class CSXml
    {
        public static string XmlFilePath = "";
        private static readonly object sLock = new object();

        public CSXml()
        {
        }

        private static XmlDocument LoadDocument(string path)
        {
            XmlDocument doc = new XmlDocument();
            // Hostile settings-file input must never reach a DTD, custom resolver, entity expansion,
            // or on-disk/UNC resource.  XmlReaderSettings enforces these before DocumentElement exists.
            doc.XmlResolver = null;
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            // Caps the parsed document at 1,048,576 characters; a larger settings file fails the
            // load and reads fall back to "".
            readerSettings.MaxCharactersInDocument = 1024 * 1024L;
            // Never pass an on-disk path to XmlDocument.Load. Open the raw handle ourselves
            // and stream it through an XmlReader that resolves nothing.
            using (SettingsFileBoundaryLease lease = new SettingsFileBoundaryLease(path))
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader reader = XmlReader.Create(fs, readerSettings))
            {
                doc.Load(reader);
            }
            // A parse failure throws out of this method: no document is returned.
            return doc;
        }

        /// <summary>
        /// Holds the directory pin for the duration of one load; if any pin or ACL check throws,
        /// the directory pin is released before the exception escapes.
        /// </summary>
        private sealed class SettingsFileBoundaryLease : IDisposable
        {
            private readonly SettingsFileBoundary lease;

            internal SettingsFileBoundaryLease(String path)
            {
                String directory = Path.GetDirectoryName(Path.GetFullPath(path));
                lease = SettingsFileBoundary.PinDirectory(directory, false);
                try
                {
                    lease.PinFile(path);
                    // The repair gate is checked after the file is pinned, so the gated state and
                    // the opened file refer to the same pinned path.
                    SettingsRepairGate.RequireReady(path);
                    SettingsFileBoundary.RequirePrivilegedPolicyAcl(directory, true, false);
                    SettingsFileBoundary.RequirePrivilegedPolicyAcl(path, false, false);
                }
                catch
                {
                    lease.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                lease.Dispose();
            }
        }

        public static string readElement(string sName)
        {
            return readElementFromFile(sName, XmlFilePath);
        }

        public static string readElement(string sName, string xmlFilePath)
        {
            // These overloads also replace the shared default path, so later calls without a path
            // use whichever file was passed last.
            XmlFilePath = xmlFilePath;
            return readElementFromFile(sName, xmlFilePath);
        }

        public static string readElementDefault(string sName, string sDefault)
        {
            String result = readElementFromFile(sName, XmlFilePath);
            // An empty stored value is indistinguishable from a missing key or a failed load; all
            // three yield the default.
            return (result != "") ? result : sDefault;
        }

        public static string readElementDefault(string sName, string sDefault, string xmlFilePath)
        {
            XmlFilePath = xmlFilePath;
            String result = readElementFromFile(sName, xmlFilePath);
            return (result != "") ? result : sDefault;
        }

        private static string readElementFromFile(string sName, string xmlFilePath)
        {
            // A null or empty path is treated as "no setting" rather than an error.
            if (string.IsNullOrEmpty(xmlFilePath)) return "";
            lock (sLock)
            {
                try
                {
                    XmlDocument doc = LoadDocument(xmlFilePath);
                    XmlNode node = FindPair(doc, sName);
                    if (node != null && node.Attributes["value"] != null)
                        return node.Attributes["value"].Value;
                }
                catch (Exception) { }
                // Any load or parse failure, including ACL or repair-gate rejection, reads as "".
                return "";
            }
        }

        public static bool writeElement(string sName, string sValue)
        {
            return writeElementToFile(sName, sValue, XmlFilePath);
        }

        public static bool writeElement(string sName, string sValue, string xmlFilePath)
        {
            XmlFilePath = xmlFilePath;
            return writeElementToFile(sName, sValue, xmlFilePath);
        }

        private static bool writeElementToFile(string sName, string sValue, string xmlFilePath)
        {
            if (string.IsNullOrEmpty(xmlFilePath)) return false;
            lock (sLock)
            {
                string temporaryPath = null;
                SettingsFileBoundary directoryLease = null;
                try
                {
                    // Writes are refused until the repair gate reports ready; the exception turns
                    // into a false return.
                    SettingsRepairGate.RequireReady(xmlFilePath);
                    string directory = Path.GetDirectoryName(Path.GetFullPath(xmlFilePath));
                    // Keep the directory open until replacement is committed; otherwise a pinned-file
                    // or junction swap could bind one alias to another path's rename.
                    directoryLease = SettingsFileBoundary.PinDirectory(directory, false);
                    SettingsFileBoundary.RequirePrivilegedPolicyAcl(directory, true, false);
                    // Rejects the write while other writers hold the directory, before any scratch
                    // file is created there.
                    SettingsFileBoundary.RejectExistingDirectoryWriters(directory);

                    XmlDocument doc;
                    // A missing file starts from an empty root; an existing but unparsable file
                    // makes the write fail instead of overwriting it.
                    bool existed = File.Exists(xmlFilePath);
                    if (existed)
                    {
                        doc = LoadDocument(xmlFilePath);
                    }
                    else
                    {
                        doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml("<root/>");
                    }
                    XmlNode node = FindPair(doc, sName);
                    if (node == null)
                    {
                        XmlNode root = doc.SelectSingleNode("root");
                        // Adds a root only when the document lacks one; pairs are always appended
                        // under "root" so FindPair can find them.
                        if (root == null) root = doc.AppendChild(doc.CreateElement("root"));
                        XmlElement pair = doc.CreateElement("pair");
                        pair.SetAttribute("key", sName);
                        pair.SetAttribute("value", sValue);
                        root.AppendChild(pair);
                    }
                    else
                    {
                        ((XmlElement)node).SetAttribute("value", sValue);
                    }
                    // Complete the new XML before it gets a target name. If serialization or flush
                    // fails, finally removes the random scratch file and the last committed XML stays.
                    temporaryPath = Path.Combine(directory,
                        ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
                    using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        doc.Save(stream);
                        // This is a scratch file until the replacement commits; a crash can discard it.  The
                        // old XML remains the authority, so a flush failure still fails closed.
                        stream.Flush(true);
                    }
                    // Replace keeps the original file's ACL; there is no remove-before-rename period
                    // where a crash can leave the user with neither old nor complete new settings.
                    if (File.Exists(xmlFilePath))
                        File.Replace(temporaryPath, xmlFilePath, null);
                    else
                        File.Move(temporaryPath, xmlFilePath);
                    // Cleared only after the rename succeeds, so finally deletes the scratch file
                    // on every earlier failure.
                    temporaryPath = null;
                    // Recorded only after the commit, so a failed replacement is never logged as
                    // an authorized write.
                    SettingsRepairGate.RecordAuthorizedWrite(xmlFilePath);
                    return true;
                }
                catch (Exception) { return false; }
                finally
                {
                    if (temporaryPath != null)
                    {
                        try { File.Delete(temporaryPath); } catch { }
                    }
                    if (directoryLease != null)
                        directoryLease.Dispose();
                }
            }
        }

        /// <summary>
        /// Matches keys case-sensitively and returns the first of any duplicate pairs, so a write
        /// updates only that first one.
        /// </summary>
        private static XmlNode FindPair(XmlDocument doc, string key)
        {
            XmlNodeList nodes = doc.SelectNodes("/root/pair");
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes["key"] != null && node.Attributes["key"].Value == key)
                {
                    return node;
                }
            }
            return null;
        }
    }
}
