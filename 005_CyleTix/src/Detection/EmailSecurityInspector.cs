namespace CyleTix.ModernUI.Engine;

using CyleTix.Detection;

public static class EmailSecurityInspector
{
    /// <summary>
    /// Scans a saved message: every MIME part of an .eml goes through the inspect callback with
    /// the inner-content limits. An Outlook .msg is a compound file this inspector does not open,
    /// so it is reported incomplete rather than clean.
    /// </summary>
    public static string? Inspect(Stream stream, string path, Func<Stream, string, string?> inspect)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".msg") throw new InvalidDataException("Outlook MSG container unsupported; scan incomplete");
        return extension == ".eml" ? PavInnerContentScanner.Scan(stream, path, inspect) : null;
    }
}
