// STAND-IN for the vendor's definitions build and feed (see DefinitionSetBuilder and FeedServer).
//   build  --hashes <list> --out <dir> [--sequence N] [--version V] [--days D] [--key <pem>]
//   serve  --root <dir> [--port 8787]
using CyleTix.DefinitionsFeed;

static string? Arg(string[] args, string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }

if (args.Length == 0) { Console.Error.WriteLine("usage: build --hashes <list> --out <dir> [--sequence N] [--version V] [--days D] [--key <pem>] | serve --root <dir> [--port P]"); return 2; }
string keyPath = Arg(args, "--key") ?? DefinitionSetBuilder.DefaultKeyPath;
var builder = new DefinitionSetBuilder();
if (long.TryParse(Arg(args, "--sequence"), out long sequence)) builder.Sequence = sequence;
builder.BaseVersion = Arg(args, "--version");
if (int.TryParse(Arg(args, "--days"), out int days)) builder.Lifetime = TimeSpan.FromDays(days);
switch (args[0])
{
    case "build":
        string list = Arg(args, "--hashes") ?? throw new ArgumentException("--hashes <file> required");
        string output = Arg(args, "--out") ?? throw new ArgumentException("--out <dir> required");
        builder.AddHashList(list);
        builder.Build(output, keyPath);
        Console.WriteLine($"built set sequence={builder.Sequence} in {Path.GetFullPath(output)}");
        return 0;
    case "serve":
        int port = int.TryParse(Arg(args, "--port"), out int p) ? p : 8787;
        using (var server = new FeedServer(Arg(args, "--root") ?? ".", port))
        {
            Console.WriteLine($"serving {Path.GetFullPath(Arg(args, "--root") ?? ".")}; CYLETIX_DEFINITIONS_MANIFEST_URL={server.ManifestUrl}");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    default:
        Console.Error.WriteLine("unknown command " + args[0]);
        return 2;
}
