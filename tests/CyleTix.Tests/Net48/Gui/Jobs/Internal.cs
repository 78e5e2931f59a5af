/*
 * Invokes static methods of the GUI assembly by reflection. It unwraps TargetInvocationException
 * so tests see the invoked method's own exceptions.
 */
using System.Reflection;

namespace CyleTix.Tests.Gui.Jobs;

/// <summary>Calls the program's internal members (RalleRio.exe exposes no internals to the tests).</summary>
static class Internal
{
    static readonly Assembly Gui = typeof(CyleTix.ModernUI.Engine.OfflineScanEngine).Assembly;

    public static object? Call(string type, string method, params object?[] args)
    {
        // The method is matched by name and argument count only, so among overloads with the same
        // count the first one listed is taken.
        var m = Gui.GetType(type, true)!.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
    }
}
