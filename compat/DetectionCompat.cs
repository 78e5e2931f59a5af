// net48 compat for the detection library (005_CyleTix): the .NET members .NET Framework lacks that its
// first-commit lines call. Math.Log2, HMACSHA256.HashData, and the InlineArray6 buffer (net48 and Mono have
// no inline-array layout, so it is backed by an ordinary array). Where Polyfill is embedded, so are these, so an
// assembly that sees another's internals does not see two of each.
namespace System
{
#if PolyUseEmbeddedAttribute
    [Microsoft.CodeAnalysis.Embedded]
#endif
    internal static class DetectionMathCompat
    {
        extension(Math)
        {
            public static double Log2(double value) => Math.Log(value, 2);
        }
    }
}

namespace System.Security.Cryptography
{
#if PolyUseEmbeddedAttribute
    [Microsoft.CodeAnalysis.Embedded]
#endif
    internal static class DetectionHmacCompat
    {
        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
#if PolyUseEmbeddedAttribute
    [Microsoft.CodeAnalysis.Embedded]
#endif
    internal struct InlineArray6<T>
    {
        private T[]? _items;
        public int Length => 6;
        public ref T this[int index] => ref (_items ??= new T[6])[index];
        public T[] Slice(int start, int length)
        {
            var result = new T[length];
            Array.Copy(_items ??= new T[6], start, result, 0, length);
            return result;
        }
    }
}
