// net48 compat for the GUI (003): members .NET Framework lacks that the first commit's lines call. Compiled only
// in RalleRio (CYLETIX_UI, set in its project), as TimeOnly must be public there: public records carry it.
// Math.Log2 and HMACSHA256.HashData come from DetectionCompat.cs, MatchCollection.Select from VaptCompat.cs.
#if CYLETIX_UI
using System.Globalization;

namespace System
{
    /// <summary>A time of day, as .NET 6's TimeOnly, with the members the GUI calls.</summary>
    public readonly record struct TimeOnly
    {
        private readonly long _ticks;

        public TimeOnly(int hour, int minute) : this(new TimeSpan(hour, minute, 0).Ticks) { }

        private TimeOnly(long ticks)
        {
            if (ticks < 0 || ticks >= TimeSpan.TicksPerDay) throw new ArgumentOutOfRangeException(nameof(ticks));
            _ticks = ticks;
        }

        public int Hour => (int)(_ticks / TimeSpan.TicksPerHour);
        public int Minute => (int)(_ticks / TimeSpan.TicksPerMinute % 60);
        public TimeSpan ToTimeSpan() => new(_ticks);
        public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);
        public string ToString(string format) => DateTime.MinValue.AddTicks(_ticks).ToString(format, CultureInfo.InvariantCulture);
        public override string ToString() => ToString("HH:mm");

        public static bool TryParse(string? s, out TimeOnly result)
        {
            result = default;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out var dt) || dt.Date != DateTime.MinValue.Date)
                return false;
            result = new TimeOnly(dt.TimeOfDay.Ticks);
            return true;
        }
    }
}

namespace System
{
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Numerics;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Static members of newer .NET that the GUI calls on framework types (C# 14 extension members).</summary>
    internal static class UiStaticCompat
    {
        extension(Environment)
        {
            /// <summary>Milliseconds since an arbitrary start, never wrapping (monotonic).</summary>
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(Path)
        {
            /// <summary>True for a path fixed to a drive or UNC share (Windows), or rooted at "/" (Unix).</summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (path is null) throw new ArgumentNullException(nameof(path));
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')) return true;
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
            }
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(GC)
        {
            /// <summary>A new array; net48 cannot pin it on the pinned heap, so <paramref name="pinned"/> is not honoured.</summary>
            public static T[] AllocateArray<T>(int length, bool pinned = false) => new T[length];
        }

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value) => array.AsSpan().Fill(value);
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return kdf.GetBytes(outputLength);
            }
        }
    }

    /// <summary>Instance members of newer .NET that the GUI calls.</summary>
    internal static class UiInstanceCompat
    {
        public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (oldValue is null) throw new ArgumentNullException(nameof(oldValue));
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var sb = new System.Text.StringBuilder();
            int start = 0, at;
            while ((at = s.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                sb.Append(s, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return sb.Append(s, start, s.Length - start).ToString();
        }

        public static byte[] ToByteArray(this BigInteger value, bool isUnsigned = false, bool isBigEndian = false)
        {
            var bytes = value.ToByteArray();
            if (isUnsigned)
            {
                if (value.Sign < 0) throw new OverflowException("Negative values do not have an unsigned representation.");
                if (bytes.Length > 1 && bytes[bytes.Length - 1] == 0) Array.Resize(ref bytes, bytes.Length - 1);
            }
            if (isBigEndian) Array.Reverse(bytes);
            return bytes;
        }

        public static Task<PingReply> SendPingAsync(this Ping ping, IPAddress address, TimeSpan timeout, byte[]? buffer, PingOptions? options, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ping.SendPingAsync(address, (int)timeout.TotalMilliseconds, buffer ?? new byte[32], options);
        }
    }

    /// <summary>Constructors of newer .NET (callers name these where a constructor cannot be added).</summary>
    internal static class BigIntegerCompat
    {
        /// <summary>As <c>new BigInteger(bytes, isUnsigned: true, isBigEndian: true)</c>.</summary>
        public static BigInteger FromUnsignedBigEndian(byte[] bytes)
        {
            var le = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++) le[i] = bytes[bytes.Length - 1 - i];
            return new BigInteger(le);
        }
    }
}
#endif
