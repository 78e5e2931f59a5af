using System.Diagnostics;
using System.IO;

namespace CyleTix.Tests.Gui.Window;

/// <summary>
/// Windows Forms on Mono needs an X display before its first use. When DISPLAY is not set, the
/// window tests start their own Xvfb, with a watcher that stops it once the test process has ended.
/// </summary>
internal static class WindowDisplay
{
    private static readonly object Gate = new();

    public static void Ensure()
    {
        lock (Gate)
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            for (int n = 90 + Process.GetCurrentProcess().Id % 100; ; n++)
            {
                if (File.Exists($"/tmp/.X11-unix/X{n}") || File.Exists($"/tmp/.X{n}-lock")) continue;
                int self = Process.GetCurrentProcess().Id;
                Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"Xvfb :{n} -screen 0 1400x900x24 -nolisten tcp 2>/dev/null & x=$!; while kill -0 {self} 2>/dev/null; do sleep 1; done; kill $x\"") { UseShellExecute = false });
                for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) System.Threading.Thread.Sleep(50);
                Environment.SetEnvironmentVariable("DISPLAY", $":{n}");
                return;
            }
        }
    }
}
