/*
 * Holds three byte tables stored XORed with one key and returns them decoded, either joined (28 +
 * 34 + 6 = 68 bytes) or one section at a time. The scanner compares the joined bytes with the
 * start of a file.
 */
namespace CyleTix.Canary;

internal static class TestPattern
{
    static readonly byte[] Head = { 2,111,21,123,10,127,26,27,10,1,110,6,10,0,2,111,110,114,10,4,115,109,25,25,115,109,39,126 };
    static readonly byte[] Marker = { 31,19,25,27,8,119,9,14,27,20,30,27,8,30,119,27,20,14,19,12,19,8,15,9,119,14,31,9,14,119,28,19,22,31 };
    static readonly byte[] Tail = { 123,126,18,113,18,112 };
    const byte Key=90;
    /// <summary>
    /// Sizes the output once from the summed section lengths, then XORs each byte with Key in
    /// section order. Because XOR with the same key undoes itself, the tables hold only the encoded
    /// form.
    /// </summary>
    static byte[] Decode(params byte[][] sections)
    {
        int n=0;foreach(var s in sections)n+=s.Length;
        var bytes=new byte[n];int p=0;foreach(var s in sections)foreach(var b in s)bytes[p++]=(byte)(b^Key);
        return bytes;
    }
    public static byte[] Bytes() =>Decode(Head,Marker,Tail);
    public static string Text()=>System.Text.Encoding.ASCII.GetString(Bytes());
    public static string HeadText()=>System.Text.Encoding.ASCII.GetString(Decode(Head));
    public static string MarkerText()=>System.Text.Encoding.ASCII.GetString(Decode(Marker));
    public static string TailText()=>System.Text.Encoding.ASCII.GetString(Decode(Tail));
}
