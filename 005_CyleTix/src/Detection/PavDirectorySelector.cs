namespace CyleTix.Detection;

using System.Security.Cryptography;

public static class PavDirectorySelector
{
    /// <summary>
    /// Orders the bundled and the active definition sets by trust: the active set comes first
    /// when its core base reads and is not older than the bundled one. A set whose core base
    /// cannot be read still stays in the list, last, so the loader reports why it was rejected.
    /// </summary>
    public static string[] Order(string bundled, string active, Func<string, DateTimeOffset> createdOf)
    {
        DateTimeOffset? Created(string folder)
        {
            try { return createdOf(folder); }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException or FormatException or CryptographicException) { return null; }
        }
        var activeCreated = Created(active);
        var bundledCreated = Created(bundled);
        return activeCreated is not null && (bundledCreated is null || activeCreated >= bundledCreated) ? [active, bundled] : [bundled, active];
    }
}
