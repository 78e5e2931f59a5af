/*
 * Checks the owner's consent and the URL, reduces the URL to its origin, and makes a client that
 * follows no redirects and keeps no cookies. Every request goes through the local Get function,
 * which waits for the limiter, applies a per-request timeout and reads at most MaxBody bytes of
 * the body. Ownership is proven first, possibly by a Get of the token path, and only then is the
 * page fetched once. Each header finding is read from that single response, and two probes for
 * exposed files follow. Each finding is true, false, or null for unknown or not applicable.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DnsClient;

namespace CyleTix.Vapt;

/// <summary>
/// Passive assessment of a website the user owns: nothing is sent before consent is given and ownership is
/// established, and then only plain GET requests of the page and two well-known exposure paths, paced by
/// RequestLimiter. Redirects are not followed, so no request leaves the given origin.
/// </summary>
public static class WebsiteScanner
{
    // Where the HttpToken and DnsTxt modes look for the owner's token.
    public const string TokenPath = "/.well-known/cyletix-vapt.txt", TokenRecord = "_cyletix-vapt.";
    /// <summary>
    /// Upper bound on how many body bytes are read from any one response; the rest is never
    /// downloaded.
    /// </summary>
    const int MaxBody = 1024 * 1024;

    public static async Task<Assessment> Scan(string url, WebsiteOptions options, CancellationToken ct = default)
    {
        // Refused before the URL is even parsed, so nothing runs without consent.
        if (!options.Consent) throw new UnauthorizedAccessException("A website assessment needs the owner's consent.");
        // A URL with user info is refused, so no credentials can be sent to the target.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) throw new ArgumentException("Enter an HTTP or HTTPS URL without credentials.");
        var origin = new Uri(uri.GetLeftPart(UriPartial.Authority));
        using var limiter = new RequestLimiter(options.RequestsPerSecond);
        // The client-wide timeout is turned off because Get sets its own timeout on each request.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        var samples = new List<WebSample>();
        async Task<WebSample> Get(Uri target)
        {
            // The slot is awaited before the timeout is created, so time spent waiting for the
            // limiter does not count against the request.
            await limiter.Wait(ct);
            // The timeout covers the headers and the bounded body read together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));
            try
            {
                // Returns once the headers arrive, so the body can be read in bounded chunks
                // instead of being buffered whole.
                using var response = await http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                // Response and content headers are merged into one map that ignores case, which is
                // what H looks names up in.
                var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => h.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
                using var stream = await response.Content.ReadAsStreamAsync(); using var body = new MemoryStream(); var chunk = new byte[81920]; int read;
                while (body.Length < MaxBody && (read = await stream.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, MaxBody - body.Length), timeout.Token)) > 0) body.Write(chunk, 0, read);
                // Decoded as UTF-8; a multi-byte character cut at the limit decodes as a
                // replacement character.
                var sample = new WebSample((int)response.StatusCode, headers, Encoding.UTF8.GetString(body.ToArray())); samples.Add(sample); return sample;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"No response within {options.TimeoutSeconds} seconds."); }
        }

        // Ownership is awaited before the page request, so a failed proof throws before any
        // assessment request is sent. The shown rate is held between 0.1 and 10 per second.
        var limits = new List<string> { await Ownership(uri, origin, options, Get, ct), $"Passive unauthenticated GET requests of the page and two exposure paths at most {Math.Min(Math.Max(options.RequestsPerSecond, .1), 10):0.#} per second; no attack payloads were sent.", "Headers describe this one response; redirects were not followed, and other paths, methods, authenticated areas and the TLS configuration were not assessed." };
        var page = await Get(uri);
        // Returns every value of a header joined by ", ", or null when the header is missing.
        string? H(string name) => page.Headers.TryGetValue(name, out var v) ? string.Join(", ", v) : null;
        bool https = uri.Scheme == "https"; var f = new List<Finding>();

        var location = H("Location") ?? "";
        bool upgraded = !https && page.Status is 301 or 302 or 307 or 308 && location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        f.Add(new("https", "HTTPS transport", https || upgraded, https ? "Served over HTTPS" : upgraded ? "HTTP redirects to HTTPS" : $"Served over cleartext HTTP (status {page.Status})", "Serve the site over HTTPS only and redirect HTTP to HTTPS.", "CWE-319", "A02:2021"));
        // Browsers ignore HSTS over HTTP, so it is only evaluated on HTTPS; six months (15768000 s) is the least
        // accepted max-age.
        var hsts = H("Strict-Transport-Security"); var age = hsts is null ? null : Regex.Match(hsts, @"max-age\s*=\s*""?(\d+)", RegexOptions.IgnoreCase);
        // Over HTTPS, max-age=31536000 passes, while max-age=86400 or a header without max-age
        // fails. Over HTTP the result is null.
        f.Add(new("hsts", "HTTP Strict Transport Security", https ? age is { Success: true } && long.TryParse(age.Groups[1].Value, out var seconds) && seconds >= 15768000 : null, https ? hsts is null ? "Header absent" : "Strict-Transport-Security: " + hsts : "Not applicable over HTTP", "Send Strict-Transport-Security with max-age of at least six months.", "CWE-319", "A05:2021"));
        var csp = H("Content-Security-Policy");
        // Only the presence of the header is tested, not what its policy allows.
        f.Add(new("csp", "Content Security Policy", csp is not null, csp is null ? "Header absent" : "Content-Security-Policy: " + csp, "Send a restrictive Content-Security-Policy.", "CWE-693", "A05:2021"));
        var nosniff = H("X-Content-Type-Options");
        // Passes only when the whole value, ignoring case and outer spaces, is nosniff.
        f.Add(new("nosniff", "MIME sniffing protection", string.Equals(nosniff?.Trim(), "nosniff", StringComparison.OrdinalIgnoreCase), nosniff is null ? "Header absent" : "X-Content-Type-Options: " + nosniff, "Send X-Content-Type-Options: nosniff.", "CWE-693", "A05:2021"));
        var frame = H("X-Frame-Options");
        // Any mention of frame-ancestors in the CSP is enough; an X-Frame-Options value other than
        // DENY or SAMEORIGIN does not count.
        bool framing = frame?.Trim().ToUpperInvariant() is "DENY" or "SAMEORIGIN" || (csp?.IndexOf("frame-ancestors", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        f.Add(new("framing", "Clickjacking protection", framing, framing ? "X-Frame-Options or CSP frame-ancestors present" : "Neither X-Frame-Options nor CSP frame-ancestors", "Send CSP frame-ancestors 'self' (or X-Frame-Options: DENY).", "CWE-1021", "A05:2021"));
        var referrer = H("Referrer-Policy");
        // Any value passes unless it contains unsafe-url; the check is case-sensitive.
        f.Add(new("referrer", "Referrer policy", referrer is not null && !referrer.Contains("unsafe-url"), referrer is null ? "Header absent" : "Referrer-Policy: " + referrer, "Send Referrer-Policy: strict-origin-when-cross-origin or stricter.", "CWE-200", "A05:2021"));
        // A version number in a product header tells an attacker which advisories apply.
        var banners = new[] { "Server", "X-Powered-By", "X-AspNet-Version", "X-AspNetMvc-Version" }.Where(h => H(h) is { } v && v.Any(char.IsDigit)).Select(h => h + ": " + H(h)).ToArray();
        // Any digit counts as a version, so a bare product name passes and name/1.2 fails.
        f.Add(new("server-banner", "Software version disclosure", banners.Length == 0, banners.Length == 0 ? "No version in Server or X-Powered-By headers" : string.Join("; ", banners), "Remove version numbers from Server and X-Powered-By headers.", "CWE-200", "A05:2021"));
        // Each cookie needs HttpOnly and SameSite, and Secure on HTTPS; only cookie names are reported.
        var cookies = page.Headers.TryGetValue("Set-Cookie", out var set) ? set : [];
        // The reported name is the text before the first '='. Secure is required only over HTTPS,
        // after a semicolon: "id=1; HttpOnly; SameSite=Lax" over HTTPS is listed as id.
        var weak = cookies.Where(c => c.IndexOf("httponly", StringComparison.OrdinalIgnoreCase) < 0 || c.IndexOf("samesite", StringComparison.OrdinalIgnoreCase) < 0 || https && !Regex.IsMatch(c, @";\s*secure\b", RegexOptions.IgnoreCase)).Select(c => c.Split('=')[0].Trim()).ToArray();
        // With no Set-Cookie header the result is null rather than a pass.
        f.Add(new("cookies", "Cookie attributes", cookies.Length == 0 ? null : weak.Length == 0, cookies.Length == 0 ? "No cookies set by this response" : weak.Length == 0 ? $"{cookies.Length} cookies with HttpOnly, SameSite{(https ? " and Secure" : "")}" : "Missing attributes: " + string.Join(", ", weak), "Set HttpOnly, SameSite and Secure on every cookie.", "CWE-614", "A05:2021"));
        // Exposure probes: a repository HEAD or an environment file served with status 200 and its telltale
        // content. A probe that fails leaves the result Unknown unless another proved an exposure.
        var exposed = new List<string>(); bool probeFailed = false;
        // Each path counts only when the body also matches its pattern, so a site that answers
        // every path with 200 and an HTML page is not reported. HEAD must start with "ref: refs/"
        // or be a 40-hex line; .env needs a line shaped NAME=.
        foreach (var (path, telltale) in new[] { ("/.git/HEAD", @"^(ref: refs/|[0-9a-f]{40}\s*$)"), ("/.env", @"(?m)^[A-Za-z_][A-Za-z0-9_]*=") })
        {
            // Only transport failures and timeouts are caught, so a cancellation from the caller
            // still ends the scan.
            try { var probe = await Get(new Uri(origin, path)); if (probe.Status == 200 && Regex.IsMatch(probe.Body, telltale)) exposed.Add(path); }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException) { probeFailed = true; }
        }
        // A proven exposure wins over a failed probe; with no exposure and any failed probe the
        // result is null.
        f.Add(new("exposed-files", "Exposed repository and environment files", exposed.Count > 0 ? false : probeFailed ? null : true, exposed.Count > 0 ? "Served: " + string.Join(", ", exposed) : probeFailed ? "Exposure probe failed" : "/.git/HEAD and /.env not served", "Remove repository and environment files from the web root and deny dot-paths.", "CWE-538", "A05:2021"));
        // The report names the URL exactly as given, not the origin.
        return new("Website", url, DateTimeOffset.UtcNow, f.ToArray(), limits.ToArray());
    }

    /// <summary>
    /// Establishes ownership before any assessment request, or throws UnauthorizedAccessException; returns the
    /// limitation line that tells how it was established.
    /// </summary>
    static async Task<string> Ownership(Uri uri, Uri origin, WebsiteOptions options, Func<Uri, Task<WebSample>> get, CancellationToken ct)
    {
        switch (options.Ownership)
        {
            case OwnershipMode.LocalLanFirstParty:
                // Every address of the host must be on this machine or a private network.
                var addresses = uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6 ? [IPAddress.Parse(uri.DnsSafeHost)] : await Dns.GetHostAddressesAsync(uri.DnsSafeHost);
                // A single public address, or none at all, refuses the target.
                if (addresses.Length == 0 || !addresses.All(Local)) throw new UnauthorizedAccessException("The target is not on this machine or a private network; prove ownership with an HTTP token or a DNS TXT record.");
                return "Ownership: the target resolves only to loopback or private-network addresses.";
            case OwnershipMode.HttpToken:
                if (options.Token.Length == 0) throw new UnauthorizedAccessException("HTTP token ownership needs a token.");
                // Fetched through the same Get, so the token request is paced, time-limited and
                // size-bounded; a redirect answer is not 200 and fails.
                var sample = await get(new Uri(origin, TokenPath));
                // After trimming, the whole body must equal the token exactly.
                if (sample.Status != 200 || sample.Body.Trim() != options.Token) throw new UnauthorizedAccessException($"The site does not serve the ownership token at {TokenPath}.");
                return $"Ownership proven by the token served at {TokenPath}.";
            case OwnershipMode.DnsTxt:
                if (options.Token.Length == 0) throw new UnauthorizedAccessException("DNS TXT ownership needs a token.");
                IDnsQueryResponse answer;
                // IdnHost is the ASCII form of the host, so the query for example.com goes to
                // _cyletix-vapt.example.com.
                try { answer = await new LookupClient().QueryAsync(TokenRecord + uri.IdnHost, QueryType.TXT, cancellationToken: ct); }
                catch (DnsResponseException) { throw new UnauthorizedAccessException($"The TXT record {TokenRecord}{uri.IdnHost} could not be read."); }
                // Text holds a record's strings; one of them must equal the token exactly.
                if (!answer.Answers.TxtRecords().Any(t => t.Text.Contains(options.Token))) throw new UnauthorizedAccessException($"No TXT record {TokenRecord}{uri.IdnHost} holds the ownership token.");
                return $"Ownership proven by the TXT record {TokenRecord}{uri.IdnHost}.";
            case OwnershipMode.GuidedLocal:
                // No request is made; the limitation line records that the scanner did not check
                // ownership.
                return "Ownership confirmed by the user in the guided audit; not proven by the scanner.";
            case OwnershipMode.ProvenPlatformAssessment:
                return "Ownership of the product platform is established outside the scanner.";
            default:
                // Any other mode value refuses the scan.
                throw new UnauthorizedAccessException("Unknown ownership mode.");
        }
    }

    static bool Local(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        // 10/8, 172.16/12, 192.168/16 and link-local 169.254/16; IPv6 unique-local fc00::/7 and link-local.
        return address.AddressFamily == AddressFamily.InterNetwork ? b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254
            : (b[0] & 0xFE) == 0xFC || address.IsIPv6LinkLocal;
    }
}
