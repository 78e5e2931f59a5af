/*
 * Sends text prompts and image checks either to an Ollama server on the local machine or to a
 * cloud provider (Gemini or Groq), picking the route from stored settings that are read again on
 * every property access. Save writes the mode, provider, model names, local endpoint and key, then
 * records whether the result is usable. IsConfigured and SupportsImages guard the public entry
 * points. ChatAsync and the cloud branch of TestAsync go through ChatRawAsync, which hands off to
 * the Ollama, Groq or Gemini sender; AnalyzeImageAsync goes straight to Ollama or Gemini vision.
 * Failures come back as strings starting with "[error]", a prefix TestAsync strips by length.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CyleTix.ModernUI.Engine;

/// <summary>Switchable AI providers for the assistant + image analysis. Default is Google Gemini (cloud);
/// local Ollama is also supported. Cloud uses the user's own key (BYOK) — no shared key.</summary>
public static class AiProviders
{
    /// <summary>
    /// Settings keys. Save stores only "local" or "cloud" for the mode and only "groq" or "gemini"
    /// for the provider, so any other provider value is treated as Gemini.
    /// </summary>
    private const string KMode = "ai.mode";               // "local" | "cloud" (default)
    private const string KProvider = "ai.cloudProvider";  // "gemini" | "groq"
    private const string KGemModel = "ai.geminiModel";
    private const string KGroqModel = "ai.groqModel";
    private const string KOllamaUrl = "ai.ollamaUrl";
    private const string KOllamaMdl = "ai.ollamaModel";

    /// <summary>
    /// Each access reads the settings again, so a Save takes effect on the next call. Nz falls back
    /// to the default when the stored model or URL is blank or whitespace.
    /// </summary>
    public static string Mode => GuiLocalSettings.GetString(KMode, "cloud");   // default AI: Google Gemini
    public static string CloudProvider => GuiLocalSettings.GetString(KProvider, "gemini");
    public static string GeminiModel => Nz(GuiLocalSettings.GetString(KGemModel, ""), "gemini-1.5-flash");
    public static string GroqModel => Nz(GuiLocalSettings.GetString(KGroqModel, ""), "llama-3.1-8b-instant");
    public static string OllamaUrl => Nz(GuiLocalSettings.GetString(KOllamaUrl, ""), "http://localhost:11434");

    internal static bool IsLocalEndpoint(string value)
    {
        // The local model endpoint must be an explicit loopback http(s) URL without
        // credentials, query or fragment.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
               uri.IsLoopback &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               string.IsNullOrEmpty(uri.Query) &&
               string.IsNullOrEmpty(uri.Fragment);
    }

    private static string LocalEndpoint()
    {
        var value = OllamaUrl;
        if (!IsLocalEndpoint(value)) throw new InvalidDataException("local_ai_endpoint_invalid");
        return value.TrimEnd('/');
    }
    /// <summary>
    /// Blank means no model is chosen. IsConfigured then reports local mode as unconfigured, while
    /// the chat and image paths substitute their own defaults.
    /// </summary>
    public static string OllamaModel => GuiLocalSettings.GetString(KOllamaMdl, "");

    /// <summary>
    /// Callers here test IsLocal, so a stored mode that is neither word takes the cloud path.
    /// </summary>
    public static bool IsCloud => Mode == "cloud";
    public static bool IsLocal => Mode == "local";

    private static string Nz(string v, string d) => string.IsNullOrWhiteSpace(v) ? d : v;

    /// <summary>
    /// Blank Gemini or Groq model names leave the stored ones as they are. A blank Ollama URL
    /// resets to the default endpoint, and a blank Ollama model clears the choice. A null apiKey
    /// keeps the stored key. The configured flag is computed last, after mode and key are written,
    /// so it reflects the new values.
    /// </summary>
    public static void Save(string mode, string cloudProvider, string apiKey, string ollamaUrl, string ollamaModel = "",
                            string geminiModel = "", string groqModel = "")
    {
        GuiLocalSettings.SetString(KMode, mode == "local" ? "local" : "cloud");
        GuiLocalSettings.SetString(KProvider, cloudProvider == "groq" ? "groq" : "gemini");
        if (!string.IsNullOrWhiteSpace(geminiModel)) GuiLocalSettings.SetString(KGemModel, geminiModel.Trim());
        if (!string.IsNullOrWhiteSpace(groqModel)) GuiLocalSettings.SetString(KGroqModel, groqModel.Trim());
        GuiLocalSettings.SetString(KOllamaUrl, string.IsNullOrWhiteSpace(ollamaUrl) ? "http://localhost:11434" : ollamaUrl.Trim());
        GuiLocalSettings.SetString(KOllamaMdl, (ollamaModel ?? "").Trim());
        if (apiKey != null) AiKeyStore.Save(apiKey.Trim());
        GuiLocalSettings.SetBool("ai.providerConfigured", IsConfigured());
    }

    public static bool IsConfigured()
    {
        // Local mode needs only a chosen model name; cloud mode needs only a stored key, whichever
        // provider is selected.
        if (IsLocal) return OllamaModel.Length > 0;
        return AiKeyStore.HasKey();
    }

    public static bool SupportsImages()
    {
        // Local vision support is inferred from the model name: "llava:13b" or "llama3.2-vision"
        // qualify, "llama3.2" does not. In cloud mode only Gemini counts, so Groq users get the
        // setup message from AnalyzeImageAsync.
        if (IsLocal) return OllamaModel.ToLowerInvariant().Contains("llava") || OllamaModel.ToLowerInvariant().Contains("vision");
        return CloudProvider == "gemini" && AiKeyStore.HasKey();
    }

    private static HttpClient NewHttp()
    {
        // A new client is built per request with redirects disabled, so a 3xx reply is returned as
        // a non-success status and not followed. The 30-second timeout surfaces as an exception
        // that the callers' catch blocks turn into text.
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(30) };
    }

    public sealed record TestResult(bool Ok, string Message);

    /// <summary>Perform a real, minimal provider test and return the outcome.</summary>
    public static async Task<TestResult> TestAsync()
    {
        // Any exception becomes a failed TestResult carrying the exception message. That includes
        // an invalid local endpoint thrown from inside OllamaGenerateAsync.
        try
        {
            if (IsLocal)
            {
                var status = await OllamaStatusAsync().ConfigureAwait(false);
                if (!status.Running) return new TestResult(false, "Ollama is not running at " + OllamaUrl + ". Install Ollama, then run: ollama serve");
                if (status.Models.Count == 0) return new TestResult(false, "Ollama is running but has no models. Pull one, e.g.: ollama pull llama3.2");
                // The test falls back to the first installed model, so it can succeed before a
                // model is selected in Settings.
                var model = OllamaModel.Length > 0 ? OllamaModel : status.Models[0];
                var r = await OllamaGenerateAsync(model, "Reply with the single word: OK").ConfigureAwait(false);
                // "[error]" is seven characters long; Substring(7) drops it and Trim removes the
                // space that follows.
                if (r.StartsWith("[error]")) return new TestResult(false, r.Substring(7).Trim());
                // An empty reply means the model returned no text or OllamaGenerateAsync could not
                // parse its body.
                return r.Length > 0 ? new TestResult(true, "Connected to Ollama · model '" + model + "' replied.") : new TestResult(false, "Ollama reachable but the model did not reply. Try a different model.");
            }
            else
            {
                if (!AiKeyStore.HasKey()) return new TestResult(false, "Enter your API key first.");
                var txt = await ChatRawAsync("Reply with the single word: OK").ConfigureAwait(false);
                // Success is judged only by the absence of the "[error]" prefix; the reply is not
                // checked for the word OK.
                if (txt.StartsWith("[error]")) return new TestResult(false, txt.Substring(7).Trim());
                return new TestResult(true, (CloudProvider == "groq" ? "Groq" : "Google Gemini") + " key verified — the model replied.");
            }
        }
        catch (Exception ex) { return new TestResult(false, ex.Message); }
    }

    // ---------- Chat ----------

    /// <summary>Free-form prompt → text reply. Never throws; returns a friendly message on failure.</summary>
    public static async Task<string> ChatAsync(string prompt)
    {
        // Returns a setup hint without calling any provider, worded for the current mode.
        if (!IsConfigured())
            return IsLocal
                ? "Setup required: select a local Ollama model in Settings → AI Assistant (install Ollama and pull a model first)."
                : "Setup required: add your API key in Settings → AI Assistant, then press Test connection.";
        try { return await ChatRawAsync(prompt).ConfigureAwait(false); }
        catch (Exception ex) { return "[error] " + ex.Message; }
    }

    private static async Task<string> ChatRawAsync(string prompt)
    {
        if (IsLocal)
        {
            var model = OllamaModel.Length > 0 ? OllamaModel : "llama3.2";
            var r = await OllamaGenerateAsync(model, prompt).ConfigureAwait(false);
            // An empty Ollama reply becomes an explicit error, so this path never returns an empty
            // string.
            return r.Length > 0 ? r : "[error] No response from Ollama model '" + model + "'.";
        }
        return CloudProvider == "groq" ? await GroqChatAsync(prompt).ConfigureAwait(false)
                                        : await GeminiChatAsync(prompt).ConfigureAwait(false);
    }

    /// <summary>Analyze an image file with a vision model; returns the assessment text or a friendly error.</summary>
    public static async Task<string> AnalyzeImageAsync(string path)
    {
        if (!SupportsImages()) return "Provider required for image analysis. Configure Google Gemini (BYOK) or a local Ollama vision model (e.g. llava) in Settings → AI Assistant.";
        try
        {
            // The whole file is read into memory and base64-encoded. A missing or unreadable file
            // throws and comes back as "[error]" text.
            var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(path).ConfigureAwait(false));
            // The MIME type comes only from the extension: "shot.PNG" gives image/png, ".webp"
            // gives image/webp, and anything else, ".gif" included, is labelled image/jpeg. Only
            // Gemini receives the type; Ollama gets the bare base64.
            var mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" :
                       path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/jpeg";
            var instr = "You are a safety assistant. Look at this image (e.g. a screenshot/message). Is it a likely scam, phishing, or fraud? Answer briefly: SAFE / SUSPICIOUS / SCAM, then one line why.";
            // The "llava" fallback is not reached through SupportsImages, which already requires a
            // local model name containing llava or vision.
            if (IsLocal) return await OllamaGenerateAsync(OllamaModel.Length > 0 ? OllamaModel : "llava", instr, b64).ConfigureAwait(false);
            return await GeminiVisionAsync(instr, b64, mime).ConfigureAwait(false);
        }
        catch (Exception ex) { return "[error] " + ex.Message; }
    }

    private static async Task<string> GeminiChatAsync(string prompt)
    {
        var key = AiKeyStore.Load();
        // The key is sent as the key query parameter, escaped so characters such as '+' or '/'
        // survive.
        var url = "https://generativelanguage.googleapis.com/v1beta/models/" + GeminiModel + ":generateContent?key=" + Uri.EscapeDataString(key);
        // Serializes to {"contents":[{"parts":[{"text":...}]}]}, a single turn with one text part.
        var body = new { contents = new[] { new { parts = new[] { new { text = prompt } } } } };
        return await PostGeminiAsync(url, JsonSerializer.Serialize(body)).ConfigureAwait(false);
    }

    private static async Task<string> GeminiVisionAsync(string instr, string b64, string mime)
    {
        var key = AiKeyStore.Load();
        var url = "https://generativelanguage.googleapis.com/v1beta/models/" + GeminiModel + ":generateContent?key=" + Uri.EscapeDataString(key);
        // parts is object[] so a text part and an inlineData part, two different anonymous types,
        // can share one array. The image travels inline as base64 along with its MIME type.
        var body = new { contents = new[] { new { parts = new object[] { new { text = instr }, new { inlineData = new { mimeType = mime, data = b64 } } } } } };
        return await PostGeminiAsync(url, JsonSerializer.Serialize(body)).ConfigureAwait(false);
    }

    private static async Task<string> PostGeminiAsync(string url, string json)
    {
        using var http = NewHttp();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await http.PostAsync(url, content).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is read before the status check so GeminiError can look for key-rejection text
        // in the error payload.
        if (!resp.IsSuccessStatusCode) return "[error] " + GeminiError((int)resp.StatusCode, body);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only the first candidate's first part is used. A response without candidates or text
            // makes GetProperty or the indexer throw, which is reported below as a parse failure.
            var text = doc.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString();
            return string.IsNullOrEmpty(text) ? "[error] Empty response from Gemini." : text!;
        }
        catch { return "[error] Could not parse the Gemini response."; }
    }

    private static string GeminiError(int code, string body)
    {
        // Key-rejection text is checked before the status codes, so a 400 carrying API_KEY_INVALID
        // reports a bad key, not a bad request. A 429 without such text gives the rate-limit hint;
        // a 500 gives "HTTP 500.".
        if ((body != null && (body.Contains("API_KEY_INVALID") || body.Contains("API key not valid") || body.Contains("API key expired"))) || code == 401 || code == 403)
            return "API key rejected. Get a valid key at aistudio.google.com/apikey and ensure the Generative Language API is enabled.";
        if (code == 400) return "Bad request — check the model name (try gemini-1.5-flash).";
        if (code == 404) return "Model not found — try gemini-1.5-flash in Settings.";
        if (code == 429) return "Rate limited (free tier). Wait a moment and try again.";
        return "HTTP " + code + ".";
    }

    private static async Task<string> GroqChatAsync(string prompt)
    {
        var key = AiKeyStore.Load();
        using var http = NewHttp();
        // The bearer header is set on this per-call client only, not on a shared one.
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + key);
        var body = new { model = GroqModel, messages = new[] { new { role = "user", content = prompt } } };
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await http.PostAsync("https://api.groq.com/openai/v1/chat/completions", content).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return "[error] " + (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "Groq key rejected." : "HTTP " + (int)resp.StatusCode + ".");
        // Reads choices[0].message.content. A null content becomes "[error] Empty response.", and
        // any other shape mismatch is reported as a parse failure.
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "[error] Empty response."; }
        catch { return "[error] Could not parse the Groq response."; }
    }

    // ---------- Ollama (local) ----------

    public sealed record OllamaStatus(bool Running, IReadOnlyList<string> Models, string Message);

    /// <summary>
    /// Uses its own 4-second client so status probes fail fast. An endpoint rejected by
    /// LocalEndpoint, a connection failure or bad JSON yields Running=false with a fixed code
    /// message instead of throwing. A non-success reply gives Running=false with the status code.
    /// </summary>
    public static async Task<OllamaStatus> OllamaStatusAsync()
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(4) };
            using var resp = await http.GetAsync(LocalEndpoint() + "/api/tags").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new OllamaStatus(false, Array.Empty<string>(), "HTTP " + (int)resp.StatusCode);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var models = new List<string>();
            using (var doc = JsonDocument.Parse(json))
            {
                // Entries without a string name are skipped. A missing or non-array models
                // property still counts as running, with no models.
                if (doc.RootElement.TryGetProperty("models", out var ms) && ms.ValueKind == JsonValueKind.Array)
                    foreach (var m in ms.EnumerateArray())
                        if (m.TryGetProperty("name", out var nm)) { var v = nm.GetString(); if (v != null) models.Add(v); }
            }
            // For example, two names give "Running · 2 model(s)".
            return new OllamaStatus(true, models, models.Count > 0 ? "Running · " + models.Count + " model(s)" : "Running · no models");
        }
        catch
        {
            return new OllamaStatus(false, Array.Empty<string>(), "local_ai_endpoint_unavailable_or_invalid");
        }
    }

    /// <summary>
    /// stream=false makes Ollama return one JSON object with the full text in "response"; images is
    /// added only for vision calls. A non-success status gives an "[error]" string, but a missing
    /// or unparsable response gives "", which callers treat as no reply. LocalEndpoint may throw
    /// here, and the callers catch it.
    /// </summary>
    private static async Task<string> OllamaGenerateAsync(string model, string prompt, string? imageB64 = null)
    {
        using var http = NewHttp();
        object body = imageB64 != null
            ? new { model, prompt, images = new[] { imageB64 }, stream = false }
            : new { model, prompt, stream = false };
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await http.PostAsync(LocalEndpoint() + "/api/generate", content).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return "[error] Ollama HTTP " + (int)resp.StatusCode;
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.GetProperty("response").GetString() ?? ""; }
        catch { return ""; }
    }
}
