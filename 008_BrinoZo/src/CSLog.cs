/*
 * Appends timestamped, level-tagged lines to one log file chosen by setLogFile, rotating it into
 * up to three numbered backups once it reaches 5 MB. The level wrappers add a tag and pass the
 * line to addLog. addLog does nothing until a path is set; otherwise, under one lock, it creates
 * the folder, rotates, then appends.
 */
using System;
using System.IO;

namespace BrinoZo
{
  public static class CSLog
  {
    private static string sLogFilePath;
    private static readonly object sLock = new object();
    private const long MaxLogSizeBytes = 5 * 1024 * 1024; // 5 MB
    private const int MaxBackupCount = 3;

    public static void setLogFile(string m_sLogFilePath)
    {
      sLogFilePath = m_sLogFilePath;
    }

    public static void addInfoLog(string sLogText)
    {
      addLog("INF " + sLogText);
    }

    public static void addDebugLog(string sLogText)
    {
      // Debug lines are written only while CSSettings.LogDebugActive is true.
      if (CSSettings.LogDebugActive)
        addLog("DBG " + sLogText);
    }

    public static void addErrorLog(string sLogText)
    {
      addLog("ERR " + sLogText);
    }

    public static void addWarningLog(string sLogText)
    {
      addLog("WRN " + sLogText);
    }

    public static void addLog(string sLogText)
    {
      if (string.IsNullOrEmpty(sLogFilePath))
        return;

      // One lock orders rotation and append across threads in this process, so no file is moved
      // while another thread writes to it.
      lock (sLock)
      {
        // Any exception from folder creation, rotation or writing is dropped, so a log call never
        // throws to its caller.
        try
        {
          ensureDirectory();
          // Size is checked before the line is written, so the file can grow past 5 MB by one
          // line.
          rotateIfNeeded();
          string line = DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + " " + sLogText;
          using (StreamWriter sw = File.AppendText(sLogFilePath))
          {
            sw.WriteLine(line);
          }
        }
        catch { }
      }
    }

    private static void ensureDirectory()
    {
      string dir = Path.GetDirectoryName(sLogFilePath);
      if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        Directory.CreateDirectory(dir);
    }

    private static void rotateIfNeeded()
    {
      if (!File.Exists(sLogFilePath))
        return;

      var fi = new FileInfo(sLogFilePath);
      if (fi.Length < MaxLogSizeBytes)
        return;

      // Delete oldest backup if it exists
      string oldest = sLogFilePath + "." + MaxBackupCount;
      if (File.Exists(oldest))
        File.Delete(oldest);

      // Shift existing backups: .2 -> .3, .1 -> .2
      for (int i = MaxBackupCount - 1; i >= 1; i--)
      {
        // Going from 2 down to 1 frees each target before it is filled: .3 is deleted, .2 becomes
        // .3, .1 becomes .2, and then the live log becomes .1.
        string src = sLogFilePath + "." + i;
        string dst = sLogFilePath + "." + (i + 1);
        if (File.Exists(src))
          File.Move(src, dst);
      }

      // Move current log to .1
      File.Move(sLogFilePath, sLogFilePath + ".1");
    }
  }
}
