/*
 * Collects the file paths of running processes, case-insensitively deduplicated in first-seen
 * order. Without bAllModules it takes each process's main module and skips PIDs 0 to 4. With it,
 * it takes every loaded module of every process, and no PID filter applies. A process whose
 * modules can't be read is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BrinoZo
{
    internal static class CSProcessWatcher
    {
        public static string[] enumerateProcess(bool bAllModules)
        {
            var paths = new List<string>();
            // seen.Add returns false for a path already present, so a module loaded by many
            // processes appears once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    p.Refresh();

                    if (bAllModules)
                    {
                        foreach (ProcessModule m in p.Modules)
                        {
                            string fn = m.FileName;
                            if (!string.IsNullOrEmpty(fn) && seen.Add(fn))
                                paths.Add(fn);
                        }
                    }
                    else
                    {
                        // ignore PID 0 (Idle), 4 (System)
                        if (p.Id > 4)
                        {
                            // MainModule can throw for processes this caller can't open; the catch
                            // below logs that and moves on.
                            ProcessModule mainModule = p.MainModule;
                            if (mainModule != null)
                            {
                                string fn = mainModule.FileName;
                                if (!string.IsNullOrEmpty(fn) && seen.Add(fn))
                                    paths.Add(fn);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CSLog.addErrorLog("enumerateProcess [PID " + p.Id + "]: " + ex.Message);
                }
                finally
                {
                    // Disposing in finally frees each process handle even when reading its modules
                    // failed.
                    p.Dispose();
                }
            }

            return paths.ToArray();
        }
    }
}
