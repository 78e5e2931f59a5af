namespace CyleTix.ModernUI.Engine;

/// <summary>
/// Flags writes that look like encryption in progress: a file renamed to a known ransomware
/// extension, or one whose first 64 KiB are near-random (more than 7.5 bits per byte). Once
/// <c>burstThreshold</c> such writes fall within <c>windowMs</c>, the alert names the burst.
/// </summary>
public sealed class RansomwareHeuristic
{
    private static readonly HashSet<string> Encrypted = new(StringComparer.OrdinalIgnoreCase)
        { ".locked", ".encrypted", ".ryuk", ".akira", ".lockbit" };
    private readonly int _windowMs;
    private readonly int _burstThreshold;
    private readonly Queue<long> _recent = new();
    private readonly object _gate = new();

    public RansomwareHeuristic(int windowMs, int burstThreshold)
    {
        _windowMs = windowMs;
        _burstThreshold = burstThreshold;
    }

    /// <summary>How many alerts <see cref="Observe"/> has raised.</summary>
    public int Alerts { get; private set; }

    /// <summary>The alert name for a write that looks like encryption, or null.</summary>
    public string? Observe(string path)
    {
        if (!Encrypted.Contains(Path.GetExtension(path)) && !HighEntropy(path)) return null;
        lock (_gate)
        {
            long now = Environment.TickCount64;
            _recent.Enqueue(now);
            while (_recent.Count > 0 && now - _recent.Peek() > _windowMs) _recent.Dequeue();
            Alerts++;
            return _recent.Count >= _burstThreshold ? "CyleTix.PAV.Ransomware.Burst" : "CyleTix.PAV.Ransomware.EncryptedWrite";
        }
    }

    private static bool HighEntropy(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            byte[] sample = new byte[65536];
            int count = fs.Read(sample, 0, sample.Length);
            // A short sample cannot reach high entropy even when random.
            if (count <= 256) return false;
            int[] frequency = new int[256];
            for (int i = 0; i < count; i++) frequency[sample[i]]++;
            double entropy = frequency.Where(c => c > 0).Sum(c => -(double)c / count * Math.Log2((double)c / count));
            return entropy > 7.5;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
