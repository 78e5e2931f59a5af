namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Start-up hook for enterprise inspection commands. No caller anywhere in the product names an
/// argument for it, so it recognises none and start-up continues to the next mode.
/// </summary>
public static class EnterpriseInspectionCli
{
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        return false;
    }
}
