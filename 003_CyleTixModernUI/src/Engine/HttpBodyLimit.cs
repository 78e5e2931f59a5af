namespace CyleTix.ModernUI.Engine;

/// <summary>Bounded HTTP reads before threat-intel strings are allocated or parsed.</summary>
internal static class HttpBodyLimit
{
    /// <summary>Reads the body while verifying Content-Length and streamed bytes.</summary>
    internal static async Task<byte[]> ReadAsync(
        HttpContent content,
        int maximum,
        CancellationToken cancellation)
    {
        // && binds tighter than ||. A non-positive maximum, or a declared length above it, is
        // rejected before any read.
        if (maximum < 1 || content.Headers.ContentLength is { } declared && declared > maximum)
            throw new InvalidDataException("http_body_size_limit");

        using var source = await content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var destination = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
        {
            // Content-Length may be missing or wrong, so the streamed bytes are counted too.
            if (destination.Length + read > maximum)
                throw new InvalidDataException("http_body_size_limit");
            destination.Write(buffer, 0, read);
        }
        return destination.ToArray();
    }

    /// <summary>HttpResponseMessage owns the response buffers, so it must always be disposed.</summary>
    internal static async Task<string> GetTextAsync(
        HttpClient client,
        string url,
        int maximum,
        CancellationToken cancellation)
    {
        // ResponseHeadersRead keeps HttpClient from buffering the whole body, so the size limit
        // applies before the memory is used.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await ReadAsync(response.Content, maximum, cancellation).ConfigureAwait(false);
        // The body is decoded as UTF-8 regardless of the charset the response declares.
        return System.Text.Encoding.UTF8.GetString(body);
    }
}
