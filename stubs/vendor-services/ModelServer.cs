// STAND-IN for a local Ollama model server (http://localhost:11434), which the GUI's AI assistant uses when
// CYLETIX_ENABLE_AI_ASSISTANT=1 and Settings -> AI is set to local. A plain text model: each models/<name>.txt
// is a model "<name>:latest"; /api/generate answers with the sentences of the model's text that share the
// most words with the prompt. GET /api/tags -> {models:[{name}]}; POST /api/generate {model, prompt,
// images?, stream:false} -> {model, response, done}.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CyleTix.VendorServices;

public sealed class ModelServer : IRoute
{
    readonly Dictionary<string, string[]> _models = new(StringComparer.OrdinalIgnoreCase);

    public ModelServer(string? folder)
    {
        if (folder == null || !Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, "*.txt").OrderBy(f => f, StringComparer.Ordinal))
            _models[Path.GetFileNameWithoutExtension(file) + ":latest"] =
                Regex.Split(File.ReadAllText(file), @"(?<=[.!?])\s+").Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    public IReadOnlyCollection<string> Models => _models.Keys;

    public Reply? Answer(string method, string path, string query, string body)
    {
        if (method == "GET" && path == "/api/tags")
            return Reply.Json(new JsonObject { ["models"] = new JsonArray(_models.Keys.Select(n => (JsonNode)new JsonObject { ["name"] = n, ["model"] = n }).ToArray()) });
        if (method != "POST" || path != "/api/generate") return null;
        var request = Listener.Object(body);
        var model = Listener.Str(request, "model");
        if (!_models.TryGetValue(model, out var sentences) && !_models.TryGetValue(model + ":latest", out sentences))
            return Reply.Json(new JsonObject { ["error"] = $"model '{model}' not found" }, 404);
        return Reply.Json(new JsonObject { ["model"] = model, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"), ["response"] = Generate(sentences, Listener.Str(request, "prompt")), ["done"] = true });
    }

    /// <summary>The two sentences sharing the most words (three letters or more) with the prompt, in text order;
    /// the first sentence when none shares a word.</summary>
    public static string Generate(string[] sentences, string prompt)
    {
        if (sentences.Length == 0) return "";
        static HashSet<string> Words(string s) => Regex.Matches(s.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToHashSet();
        var asked = Words(prompt);
        var best = sentences.Select((s, i) => (i, score: Words(s).Count(asked.Contains)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.i).Take(2).OrderBy(x => x.i).ToList();
        return best.Count == 0 ? sentences[0] : string.Join(" ", best.Select(x => sentences[x.i]));
    }
}
