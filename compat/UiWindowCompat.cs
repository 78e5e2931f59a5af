// net48 compat for the GUI's window (003): Windows Forms members of .NET 6+ that the first commit's lines call.
// Compiled only in RalleRio (CYLETIX_UI, set in its project); UiCompat.cs holds the non-window members.
#if CYLETIX_UI
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of .NET 6's Application.SetHighDpiMode.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    /// <summary>What the .NET 6+ Windows Forms SDK generates for a project: the usual start-up settings.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class UiWindowCompat
    {
        extension(Application)
        {
            /// <summary>
            /// .NET Framework fixes DPI awareness per process at start (manifest or SetProcessDPIAware),
            /// and GDI scaling only through the manifest, so only the system-aware modes can be applied
            /// here, on Windows; returns whether the mode was applied.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                return mode is HighDpiMode.SystemAware or HighDpiMode.PerMonitor or HighDpiMode.PerMonitorV2 && SetProcessDPIAware();
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>
            /// The grey hint shown while the box is empty: a cue banner (EM_SETCUEBANNER) on Windows,
            /// and the accessible description everywhere.
            /// </summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                    box.AccessibleDescription = value;
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                    if (box.IsHandleCreated) SetCue(box);
                    else box.HandleCreated += (_, _) => SetCue(box);
                }
            }
        }

        private static void SetCue(TextBox box) => SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>.NET Framework always shows the classic folder dialog; the value is accepted and not used.</summary>
            public bool AutoUpgradeEnabled { get => false; set { } }
        }
    }
}
#endif
