using System.Diagnostics;
using System.IO;

namespace CyleTix.Tests.Gui.Window;

/// <summary>
/// Windows Forms on Mono needs an X display before its first use. When DISPLAY is not set, the
/// window tests start their own Xvfb for the rest of the test run (stopped when the process ends).
/// </summary>
internal static class WindowDisplay
{
    private static readonly object Gate = new();
    private static Process? _xvfb;

    public static void Ensure()
    {
        lock (Gate)
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            for (int n = 90 + Process.GetCurrentProcess().Id % 100; ; n++)
            {
                if (File.Exists($"/tmp/.X11-unix/X{n}") || File.Exists($"/tmp/.X{n}-lock")) continue;
                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{n} -screen 0 1400x900x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardError = true });
                for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) System.Threading.Thread.Sleep(50);
                Environment.SetEnvironmentVariable("DISPLAY", $":{n}");
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _xvfb.Kill(); } catch { } };
                return;
            }
        }
    }
}
