using CyleTix.ModernUI.Engine;
namespace CyleTix.ModernUI.Screens;

/// <summary>PC tuner pages embedded in Performance: RAM (with large files and game mode) and privacy clean-up.</summary>
internal sealed partial class BoosterToolsScreen
{
    private readonly Label[] metrics;
    private readonly Label[] privacyMetrics;
    private readonly LuxuryFindingList processList;
    private readonly LuxuryFindingList largeFileList;
    private readonly System.Windows.Forms.Panel ram;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };

    public BoosterToolsScreen(IScanEngine engine) : base(engine, "booster.title", "booster.subtitle", "booster.tab.ram", "booster.tab.privacy")
    {
        ram = Page();
        Hero(ram, "booster.ram.title", "booster.ram.note");
        metrics = Metrics(ram, 138, ("—", "booster.ram.used"), ("—", "booster.ram.total"), ("—", "booster.ram.freed"));
        Action(ram, 262, "lux.refresh", LoadAsync);
        Action(ram, 262, "booster.ram.trim", RepairAsync, 300);
        Action(ram, 320, "booster.large.scan", ScanAsync);
        Action(ram, 320, "booster.gamemode", GameModeAsync, 300);
        processList = Output(ram, 378, 420);
        largeFileList = Output(ram, 810, 420);

        var privacy = Page();
        Hero(privacy, "booster.privacy.title", "booster.privacy.note");
        privacyMetrics = Metrics(privacy, 138, ("—", "booster.privacy.recent"), (T("booster.privacy.clipboard.unknown"), "booster.privacy.clipboard"));
        Action(privacy, 262, "booster.privacy.clean", CleanPrivacyAsync);
        Action(privacy, 262, "booster.privacy.history", HistoryAsync, 300);

        // The RAM figures refresh every 5 s, and at once when the RAM page becomes visible; both
        // paths go through VisibilityChanged, which skips hidden pages.
        timer.Tick += VisibilityChanged;
        VisibleChanged += VisibilityChanged;
        ram.VisibleChanged += VisibilityChanged;
        Disposed += DisposeTimer;
        timer.Start();
        CompactUtilityPages();
        UpdatePage();
    }
}
