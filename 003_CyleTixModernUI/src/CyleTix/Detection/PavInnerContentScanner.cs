/*
 * Unpacks ZIP-based containers (.zip and the Office extensions listed) and .eml messages, and
 * passes each member to the caller's inspect callback, returning the first non-null verdict. Scan
 * picks ScanZip or ScanMime by extension. Both share running entry/part and byte counters passed
 * by ref, so the limits apply across all nesting levels. Every limit breach throws
 * InvalidDataException instead of returning null, so a caller can tell an incomplete scan from a
 * clean one. ReadBounded copies members into capped memory streams, and the input's position is
 * restored afterwards.
 */
namespace CyleTix.Detection;
using CyleTix.Canary;

public static class PavInnerContentScanner
{
    public const int MaximumEntryBytes=16*1024*1024;
    public const int MaximumTotalBytes=64*1024*1024;
    public const int MaximumEntries=64;

    public static bool IsEicar(Stream input)
    {
        // Accepts only streams of 68 to 128 bytes whose first 68 bytes equal TestPattern.Bytes()
        // and whose remaining bytes are all tab, LF, CR or space. For example, a 70-byte file
        // ending in CR LF matches. The finally block restores the caller's position even on an
        // early return.
        var position=input.Position; try{if(input.Length<68||input.Length>128)return false;input.Position=0;var b=new byte[(int)input.Length];input.ReadExactly(b);if(!b.AsSpan(0,68).SequenceEqual(TestPattern.Bytes()))return false;foreach(byte x in b.AsSpan(68))if(x is not(9 or 10 or 13 or 32))return false;return true;}finally{input.Position=position;}
    }
    public static string? Scan(Stream input,string path,Func<Stream,string,string?> inspect)
    {
        var extension=Path.GetExtension(path).ToLowerInvariant();
        // Any other extension returns null without touching the stream, so null means both "not a
        // container" and "nothing found".
        if(extension is not(".zip" or ".docx" or ".xlsx" or ".docm" or ".xlsm" or ".eml"))return null;
        long position=input.Position;
        try
        {
            input.Position=0;
            // The counters start at zero here and are threaded through nested archives, so
            // MaximumEntries and MaximumTotalBytes cover the whole tree.
            if(extension is ".zip" or ".docx" or ".xlsx" or ".docm" or ".xlsm"){int zipEntries=0;long zipTotal=0;return ScanZip(input,inspect,0,ref zipEntries,ref zipTotal);}
            if(input.Length>MaximumEntryBytes)throw new InvalidDataException("Email size limit; scan incomplete");
            using var message=ReadBounded(input,MaximumEntryBytes);
            int parts=0;long total=0;
            // Latin-1 maps each byte to one char and back, so the message can be split with string
            // operations and re-encoded to its original bytes.
            return ScanMime(System.Text.Encoding.Latin1.GetString(message.ToArray()),"message.bin",inspect,ref parts,ref total,0);
        } finally { input.Position=position; }
    }
    static string? ScanZip(Stream input,Func<Stream,string,string?> inspect,int depth,ref int entries,ref long total)
    {
        // Depth 0 is the outer archive, so at most two levels of nested .zip are opened.
        if(depth>2)throw new InvalidDataException("Archive nesting limit; scan incomplete");
        input.Position=0;
        using var archive=new System.IO.Compression.ZipArchive(input,System.IO.Compression.ZipArchiveMode.Read,true);
        foreach(var entry in archive.Entries){
            // Directory entries count toward the limit too, because the increment happens before
            // the skip.
            if(++entries>MaximumEntries)throw new InvalidDataException("Archive entry limit; scan incomplete");
            if(entry.FullName.EndsWith('/'))continue;
            // This uses the declared uncompressed Length before opening the entry. ReadBounded
            // still caps the bytes actually decompressed.
            total=checked(total+entry.Length);
            if(entry.Length>MaximumEntryBytes||total>MaximumTotalBytes)throw new InvalidDataException("Archive expansion limit; scan incomplete");
            using var item=entry.Open();using var buffer=ReadBounded(item,MaximumEntryBytes);
            var result=inspect(buffer,entry.FullName);if(result!=null)return result;
            // The nested archive is read from the in-memory buffer after inspect has already seen
            // the whole entry. ScanZip rewinds it to 0 itself.
            if(Path.GetExtension(entry.FullName).Equals(".zip",StringComparison.OrdinalIgnoreCase)){result=ScanZip(buffer,inspect,depth+1,ref entries,ref total);if(result!=null)return result;}
            else if(Path.GetExtension(entry.FullName).Equals(".eml",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("ZIP embedded MIME unsupported; scan incomplete");
        }
        return null;
    }
    static string? ScanMime(string part,string name,Func<Stream,string,string?> inspect,ref int parts,ref long total,int depth)
    {
        // More than MaximumEntries parts in total, or a depth above 8, throws.
        if(++parts>MaximumEntries||depth>8)throw new InvalidDataException("MIME part limit; scan incomplete");
        int split=part.IndexOf("\r\n\r\n",StringComparison.Ordinal);int separator=4;
        if(split<0){split=part.IndexOf("\n\n",StringComparison.Ordinal);separator=2;}
        // A part that starts with a blank line has no headers. For example, "\r\nbody" gives empty
        // headers and the body "body".
        if(part.StartsWith("\r\n",StringComparison.Ordinal)){split=0;separator=2;}else if(part.StartsWith('\n')){split=0;separator=1;}
        string headers=split>=0?part[..split]:"";string body=split>=0?part[(split+separator)..]:part;
        // Unfolds continuation lines so that a boundary or filename parameter wrapped onto the
        // next header line still matches.
        headers=System.Text.RegularExpressions.Regex.Replace(headers,@"\r?\n[ \t]+"," ");
        var boundary=System.Text.RegularExpressions.Regex.Match(headers,@"boundary\s*=\s*(?:""([^""]+)""|([^;\s]+))",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if(boundary.Success){
            var delimiter=System.Text.RegularExpressions.Regex.Escape(boundary.Groups[1].Success?boundary.Groups[1].Value:boundary.Groups[2].Value);
            var lines=System.Text.RegularExpressions.Regex.Matches(body,@"(?m)^--"+delimiter+@"(--)?[ \t]*\r?$");
            // Needs at least an opening and a closing delimiter line, and the last one must carry
            // the trailing "--".
            if(lines.Count<2||!lines[^1].Groups[1].Success)throw new InvalidDataException("Unterminated MIME; scan incomplete");
            // Each child part is the text between two consecutive delimiter lines, skipping the
            // newline after the first one (s+1) and trimming line breaks before the next. Children
            // share the counters, go one level deeper and inherit the current name.
            for(int i=0;i<lines.Count-1;i++){int s=lines[i].Index+lines[i].Length;var result=ScanMime(body[(s+1)..lines[i+1].Index].TrimEnd('\r','\n'),name,inspect,ref parts,ref total,depth+1);if(result!=null)return result;}
            return null;
        }
        var filename=System.Text.RegularExpressions.Regex.Match(headers,@"(?:filename|name)\s*=\s*(?:""([^""]+)""|([^;\s]+))",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if(filename.Success)name=filename.Groups[1].Success?filename.Groups[1].Value:filename.Groups[2].Value;
        byte[] content;
        // Convert.FromBase64String ignores whitespace such as line breaks and throws
        // FormatException on malformed input.
        if(System.Text.RegularExpressions.Regex.IsMatch(headers,@"(?im)^Content-Transfer-Encoding:\s*base64\s*$"))content=Convert.FromBase64String(body);
        else if(System.Text.RegularExpressions.Regex.IsMatch(headers,@"(?im)^Content-Transfer-Encoding:\s*quoted-printable\s*$")){var soft=System.Text.RegularExpressions.Regex.Replace(body,"=\\r?\\n","");content=System.Text.Encoding.Latin1.GetBytes(System.Text.RegularExpressions.Regex.Replace(soft,"=([0-9A-Fa-f]{2})",m=>((char)Convert.ToByte(m.Groups[1].Value,16)).ToString()));}
        else content=System.Text.Encoding.Latin1.GetBytes(body);
        total=checked(total+content.Length);if(content.Length>MaximumEntryBytes||total>MaximumTotalBytes)throw new InvalidDataException("MIME expansion limit; scan incomplete");
        using var stream=new MemoryStream(content,false);return inspect(stream,name);
    }
    /// <summary>
    /// Copies the input in 8 KB chunks and throws as soon as the copy would pass the limit. On any
    /// failure the partly filled stream is disposed. On success it is rewound for the reader.
    /// </summary>
    static MemoryStream ReadBounded(Stream input,int limit){var output=new MemoryStream();try{var buffer=new byte[8192];int read;while((read=input.Read(buffer))>0){if(output.Length+read>limit)throw new InvalidDataException("Decoded content limit; scan incomplete");output.Write(buffer,0,read);}output.Position=0;return output;}catch{output.Dispose();throw;}}
}
