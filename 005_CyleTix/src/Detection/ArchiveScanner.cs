/*
 * Scans a file and, if it starts with a ZIP signature, extracts and scans each member recursively
 * under limits on nesting, total entries, member and total expanded size, compression ratio and a
 * 30-second clock. The caller's scan delegate runs on every file visited, outer file first, and
 * all hits are pooled and de-duplicated. Before ZipArchive opens an archive, ValidateDirectory
 * walks the central directory by hand against the end record. Extracted members live in a per-scan
 * scratch directory that is deleted even when a limit throws. ArchiveSupport separately flags ACE
 * archives.
 */
using System.Buffers.Binary; using System.IO.Compression;
namespace CyleTix.Detection;
static class ArchiveScanner
{
    /// <summary>
    /// MaxEntries counts entries across all nesting levels together. The root is depth 0 and a ZIP
    /// at depth 3 throws, so members are scanned down to depth 3.
    /// </summary>
    internal const int MaxDepth=3,MaxEntries=128,MaxRatio=100;internal const long MaxExpandedBytes=64L*1024*1024;
    internal static DetectionResult Scan(string path, string scratchRoot, Func<string,DetectionResult> scan)
    {
        // Shared by every recursive Visit through the closure, so the budgets span the whole
        // nested tree.
        long expanded=0;var entries=0;var timer=System.Diagnostics.Stopwatch.StartNew();
        // Checked only between steps, so one blocking read can overrun the deadline; exceeding it
        // throws instead of returning partial hits.
        void CheckTime(){if(timer.Elapsed>TimeSpan.FromSeconds(30))throw new TimeoutException("Archive scan deadline exceeded");}
        var hits=new List<DetectionHit>();var scratch=Path.Combine(scratchRoot,"archive-"+Guid.NewGuid().ToString("N"));
        void Visit(string file,int depth)
        {
            CheckTime();using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
            // The delegate runs before the signature test, so non-ZIP files are scanned too;
            // Position is reset after peeking four bytes.
            hits.AddRange(scan(file).Hits);Span<byte> signature=stackalloc byte[4];var read=input.Read(signature);input.Position=0;
            bool zip=read>=4&&signature[0]==0x50&&signature[1]==0x4b&&((signature[2]==3&&signature[3]==4)||(signature[2]==5&&signature[3]==6)||(signature[2]==7&&signature[3]==8));
            // The remaining budget caps the declared count: after 120 entries, a nested archive
            // may declare at most 8.
            if(!zip)return;int directoryCount=checked((int)(MaxEntries-entries));if(depth>=MaxDepth)throw new InvalidDataException("Archive nesting limit exceeded");ValidateDirectory(input,directoryCount);
            using var archive=new ZipArchive(input,ZipArchiveMode.Read,true);
            foreach(var member in archive.Entries)
            {
                // Counted before the directory skip, so directory entries also use the budget.
                CheckTime();entries=checked(entries+1);if(entries>MaxEntries)throw new InvalidDataException("Archive entry limit exceeded");
                if(member.FullName.EndsWith('/')&&member.Length==0)continue;
                // Declared Length is checked against 32 MiB, the remaining total and the ratio;
                // with CompressedLength 1000 the cap is 100000, and Max(1, …) still allows 100
                // bytes when CompressedLength is 0.
                if(member.Length>32*1024*1024||member.Length>MaxExpandedBytes-expanded||member.Length>Math.Max(1L,member.CompressedLength)*MaxRatio)throw new InvalidDataException("Archive expansion limit exceeded");
                Directory.CreateDirectory(scratch);var extract=Path.Combine(scratch,Guid.NewGuid().ToString("N"));
                try
                {
                    using(var sourceMember=member.Open())
                    using(var target=new FileStream(extract,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    {
                        var buffer=new byte[64*1024];long actual=0;int n;
                        while((n=sourceMember.Read(buffer,0,buffer.Length))>0)
                        {
                            CheckTime();actual+=n;expanded+=n;
                            // The declared length is not trusted: actual bytes are counted as they
                            // stream.
                            if(actual>member.Length||expanded>MaxExpandedBytes)throw new InvalidDataException("Archive actual size limit exceeded");
                            target.Write(buffer,0,n);
                        }
                        // A stream shorter than declared is rejected as well.
                        if(actual!=member.Length)throw new InvalidDataException("Truncated archive member");
                    }
                    // Recurses only after the target stream is closed, so the extracted file can
                    // be reopened for reading.
                    Visit(extract,depth+1);
                }
                finally{File.Delete(extract);}
            }
        }
        try{Visit(path,0);}
        finally{if(Directory.Exists(scratch))Directory.Delete(scratch,true);}
        // Duplicate removal relies on DetectionHit equality.
        return new(hits.Distinct().ToList());
    }
    /// <summary>
    /// Leaves Position at 0 on success; any mismatch throws InvalidDataException.
    /// </summary>
    static void ValidateDirectory(FileStream input,int remainingEntries)
    {
        var tailSize=(int)Math.Min(input.Length,22+65535);var tail=new byte[tailSize];input.Position=input.Length-tail.Length;input.ReadExactly(tail);
        // Scans backward, so the last candidate wins, and a record counts only if its comment ends
        // exactly at the tail's end: in a 100-byte file with no comment, the record sits at 78.
        for(int o=tail.Length-22;o>=0;o--){var span=tail.AsSpan(o);if(BinaryPrimitives.ReadUInt32LittleEndian(span)==0x06054b50u&&o+22+BinaryPrimitives.ReadUInt16LittleEndian(span[20..])==tail.Length){
            var count=BinaryPrimitives.ReadUInt16LittleEndian(span[10..]);long size=BinaryPrimitives.ReadUInt32LittleEndian(span[12..]),offset=BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
            // Requires both disk fields to be zero and the count on this disk to equal the total.
            // The directory must be at most 512 KiB and end exactly where the end record starts.
            if(BinaryPrimitives.ReadUInt32LittleEndian(span[4..])!=0||BinaryPrimitives.ReadUInt16LittleEndian(span[8..])!=count||count>remainingEntries||size>512*1024||offset+size!=input.Length-tail.Length+o)throw new InvalidDataException("Unsupported or oversized ZIP directory");
            input.Position=offset;var fixedHeader=new byte[46];
            for(int i=0;i<count;i++){
                if(input.Position+fixedHeader.Length>offset+size)throw new InvalidDataException("Truncated ZIP directory");
                input.ReadExactly(fixedHeader);
                if(BinaryPrimitives.ReadUInt32LittleEndian(fixedHeader)!=0x02014b50u)throw new InvalidDataException("Invalid ZIP directory");
                // Skips the variable name, extra and comment fields after each 46-byte header, so
                // the walk must land exactly on offset+size.
                int skip=BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(28))+BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(30))+BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(32));input.Position+=skip;
                if(input.Position>offset+size)throw new InvalidDataException("ZIP directory size mismatch");
            }
            if(input.Position!=offset+size)throw new InvalidDataException("ZIP directory count mismatch");
            input.Position=0;return;
        }}
        throw new InvalidDataException("ZIP end record absent");
    }
}
public static class ArchiveSupport
{
    /// <summary>
    /// Files shorter than 14 bytes without the extension return false.
    /// </summary>
    public static bool IsUnsupportedAce(string path)
    {
        if(string.Equals(Path.GetExtension(path),".ace",StringComparison.OrdinalIgnoreCase))return true;
        using var input=File.OpenRead(path);Span<byte> header=stackalloc byte[14];return input.Read(header)==header.Length&&header[7..].SequenceEqual("**ACE**"u8);
    }
}
