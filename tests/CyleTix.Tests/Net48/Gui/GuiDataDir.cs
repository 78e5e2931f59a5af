namespace CyleTix.Tests.Gui;

/// <summary>
/// GUI tests point CYLETIX_DATA_DIR (read at each call through AppPaths) at a fresh folder, so they
/// run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class GuiDataDir
{
    public const string Name = "GUI data directory";
}
