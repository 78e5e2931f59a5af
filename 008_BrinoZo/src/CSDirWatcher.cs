using System;
using System.IO;

namespace BrinoZo
{
    /// <summary>
    /// Watches a guard root (with its subfolders) and raises FileAddedEvent for each file created
    /// or renamed into it whose extension matches fileFilterType.
    /// </summary>
    public class CSDirWatcher : IDisposable
    {
        public delegate void CSDirWatcherEventHandler(object sender, CSDirWatcherEventArgs e);
        public event CSDirWatcherEventHandler FileAddedEvent;

        private FileSystemWatcher mWatcher;

        /// <summary>
        /// Pipe-separated extensions without the dot, e.g. "exe|dl*"; a trailing "*" matches by
        /// prefix. Empty admits every file.
        /// </summary>
        public string fileFilterType = "";

        public CSDirWatcher(string sRootPath)
        {
            mWatcher = new FileSystemWatcher(sRootPath);
            mWatcher.IncludeSubdirectories = true;
            mWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            mWatcher.Created += new FileSystemEventHandler(mWatcher_Created);
            mWatcher.Renamed += new RenamedEventHandler(mWatcher_Renamed);
            mWatcher.EnableRaisingEvents = true;
        }

        private void mWatcher_Created(object sender, FileSystemEventArgs e)
        {
            fileAdded(e.FullPath);
        }

        private void mWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            fileAdded(e.FullPath);
        }

        private void fileAdded(string sFilePath)
        {
            // Folders are reported by the watcher too; only files are handed on.
            if (Directory.Exists(sFilePath) || !matchesFilter(sFilePath))
                return;
            CSDirWatcherEventHandler handler = FileAddedEvent;
            if (handler != null)
                handler(this, new CSDirWatcherEventArgs(sFilePath));
        }

        private bool matchesFilter(string sFilePath)
        {
            if (string.IsNullOrEmpty(fileFilterType))
                return true;
            string sExt = Path.GetExtension(sFilePath).TrimStart('.').ToLowerInvariant();
            if (sExt.Length == 0)
                return false;
            foreach (string part in fileFilterType.Split('|'))
            {
                string sPattern = part.Trim().ToLowerInvariant();
                if (sPattern.Length == 0)
                    continue;
                if (sPattern.EndsWith("*"))
                {
                    if (sExt.StartsWith(sPattern.Substring(0, sPattern.Length - 1), StringComparison.Ordinal))
                        return true;
                }
                else if (sExt == sPattern)
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
            if (mWatcher != null)
            {
                mWatcher.EnableRaisingEvents = false;
                mWatcher.Created -= new FileSystemEventHandler(mWatcher_Created);
                mWatcher.Renamed -= new RenamedEventHandler(mWatcher_Renamed);
                mWatcher.Dispose();
                mWatcher = null;
            }
        }
    }

    public class CSDirWatcherEventArgs : EventArgs
    {
        private string m_sFilePath;

        public CSDirWatcherEventArgs(string sFilePath)
        {
            m_sFilePath = sFilePath;
        }

        public string FilePath
        {
            get { return m_sFilePath; }
        }
    }
}
