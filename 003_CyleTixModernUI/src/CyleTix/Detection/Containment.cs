/*
 * Loads a binary digest database into memory and reports whether a file's SHA-256, its MD5 or a
 * fingerprint taken at its PE entry point is listed, with a separate SHA-256 allowlist. The
 * constructor copies the payload, finds each fixed-width table, checks lengths and strict
 * ordering, then adds every malware record to one Bloom filter, keyed by table domain 1, 2 or 3.
 * Lookups test the filter first and binary-search the sorted table only when it reports a possible
 * hit. A hex pattern matcher with nibble wildcards and a holder for the latest load snapshot sit
 * alongside.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CyleTix.Detection;

public sealed class PavMalwareDatabase
{
    /// <summary>
    /// Splits a 32-byte digest into four little-endian 64-bit words so allowlist entries hash and
    /// compare by value in the HashSet.
    /// </summary>
    readonly record struct Sha256Identity(ulong A, ulong B, ulong C, ulong D)
    {
        public static Sha256Identity Read(ReadOnlySpan<byte> d) => new(BinaryPrimitives.ReadUInt64LittleEndian(d), BinaryPrimitives.ReadUInt64LittleEndian(d[8..]), BinaryPrimitives.ReadUInt64LittleEndian(d[16..]), BinaryPrimitives.ReadUInt64LittleEndian(d[24..]));
    }
    /// <summary>
    /// Byte offsets of the tables inside _bytes, laid end to end with no gaps in the order SHA-256,
    /// MD5, AVI4, allowlist; for bin32 all but the SHA-256 table are empty and start at 0.
    /// </summary>
    readonly byte[] _bytes;readonly int _shaOffset;readonly int _md5Offset;readonly int _aviOffset;readonly int _allowOffset;readonly int _allowCount;
    readonly PavBloomFilter _bloom=new();
    readonly HashSet<Sha256Identity> _allowlist=[];
    public int AllowlistCount => _allowCount;
    public int BloomBytes => PavBloomFilter.Bytes;
    public int Sha256Count { get; }
    public int Md5Count { get; }
    public int Avi4Count { get; }
    public int RecordCount => checked(Sha256Count + Md5Count + Avi4Count);
    public PavMalwareDatabase(PavHeader header,byte[] payload)
    {
        _bytes=(byte[])payload.Clone();
        // A multi1 payload starts with the ASCII bytes PMS1 and four little-endian uint32 counts
        // (SHA-256, MD5, AVI4, allowlist), so tables begin at byte 20; bin32 holds only SHA-256
        // records from byte 0, counted by the header.
        if(header.Format=="cyletix-pav-multi1"){
            if(payload.Length<20||!payload.AsSpan(0,4).SequenceEqual("PMS1"u8))throw new InvalidDataException("Invalid PMS1 header");
            Sha256Count=checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4)));
            Md5Count=checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8)));
            Avi4Count=checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(12)));
            _allowCount=checked((int)BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(16)));
            _shaOffset=20;
        }
        else if(header.Format=="cyletix-pav-bin32"){Sha256Count=header.RecordCount;}
        else throw new InvalidDataException("Unsupported binary PAV format");
        // With 2 SHA-256, 3 MD5 and 1 AVI4 records in multi1, the offsets are 84, 132 and 142, and
        // the payload must then be exactly 142 bytes plus 32 per allowlist entry.
        _md5Offset=checked(_shaOffset+Sha256Count*32);_aviOffset=checked(_md5Offset+Md5Count*16);_allowOffset=checked(_aviOffset+Avi4Count*10);
        // The allowlist term is computed in long so a large count cannot wrap before the
        // comparison; the header's RecordCount must equal the three malware tables only, not the
        // allowlist.
        if(checked(_allowOffset+_allowCount*32L)!=payload.Length||RecordCount!=header.RecordCount)throw new InvalidDataException("PMS1 length/count mismatch");
        // Strict ascending order is required because Contains binary-searches each table; one
        // duplicate or out-of-order neighbour rejects the whole payload.
        ValidateTable(_shaOffset,Sha256Count,32);ValidateTable(_md5Offset,Md5Count,16);ValidateTable(_aviOffset,Avi4Count,10);ValidateTable(_allowOffset,_allowCount,32);
        // Only the malware tables go into the Bloom filter; allowlist lookups use the HashSet.
        AddTable(_shaOffset,Sha256Count,32,1);AddTable(_md5Offset,Md5Count,16,2);AddTable(_aviOffset,Avi4Count,10,3);
        for(int i=0;i<_allowCount;i++)_allowlist.Add(Sha256Identity.Read(_bytes.AsSpan(_allowOffset+i*32,32)));
        PavHybridTelemetry.Publish(new(RecordCount,AllowlistCount,BloomBytes));
    }
    void AddTable(int offset,int count,int width,byte domain){for(int i=0;i<count;i++)_bloom.Add(_bytes.AsSpan(offset+i*width,width),domain);}
    /// <summary>
    /// Compares each record with its predecessor as unsigned bytes; a table with zero or one record
    /// passes.
    /// </summary>
    void ValidateTable(int start,int count,int width){for(int i=1;i<count;i++)if(_bytes.AsSpan(start+(i-1)*width,width).SequenceCompareTo(_bytes.AsSpan(start+i*width,width))>=0)throw new InvalidDataException("PAV table must be sorted and unique");}
    /// <summary>
    /// An empty table returns false at once because hi starts at -1, and a digest of the wrong
    /// width is never found.
    /// </summary>
    bool Contains(int start,int count,int width,ReadOnlySpan<byte> digest){if(digest.Length!=width)return false;int lo=0,hi=count-1;while(lo<=hi){int mid=lo+(hi-lo)/2;int cmp=_bytes.AsSpan(start+mid*width,width).SequenceCompareTo(digest);if(cmp==0)return true;if(cmp<0)lo=mid+1;else hi=mid-1;}return false;}
    /// <summary>
    /// For added records the Bloom test gives no false negatives but can give false positives, so
    /// every reported hit is confirmed by the search.
    /// </summary>
    public bool ContainsSha256(ReadOnlySpan<byte> digest)=>digest.Length==32&&_bloom.MayContain(digest,1)&&Contains(_shaOffset,Sha256Count,32,digest);
    /// <summary>
    /// An all-zero digest and one equal to EmptyMd5 are never reported, even when the table lists
    /// them.
    /// </summary>
    public bool ContainsMd5(ReadOnlySpan<byte> digest)=>digest.Length==16&&digest.IndexOfAnyExcept((byte)0)>=0&&!digest.SequenceEqual(EmptyMd5)&&_bloom.MayContain(digest,2)&&Contains(_md5Offset,Md5Count,16,digest);
    public bool IsAllowlisted(ReadOnlySpan<byte> digest)=>digest.Length==32&&_allowlist.Contains(Sha256Identity.Read(digest));
    static readonly byte[] EmptyMd5=Convert.FromHexString("d41d8cd98f00b204e9800998ecf8427e");
    /// <summary>
    /// Pre-filling with 0x0f gives bytes past the end of the stream a fixed value, so a file
    /// shorter than the page is hashed together with that padding; reading stops at the first
    /// zero-length read.
    /// </summary>
    static void ReadPage(Stream stream,long position,Span<byte> page){page.Fill(0x0f);stream.Position=position;int read=0;while(read<page.Length){int n=stream.Read(page[read..]);if(n==0)break;read+=n;}}
    static readonly uint[] CrcTable=MakeCrcTable();
    /// <summary>
    /// Table-driven CRC over the reflected polynomial 0xEDB88320, started at zero and returned
    /// without a final inversion, so its values differ from the common CRC-32 of the same bytes.
    /// </summary>
    static uint Crc(ReadOnlySpan<byte> bytes){uint crc=0;foreach(byte b in bytes)crc=(crc>>8)^CrcTable[(int)(crc^b)&255];return crc;}
    static uint[] MakeCrcTable(){var t=new uint[256];for(uint n=0;n<256;n++){uint c=n;for(int k=0;k<8;k++)c=(c>>1)^((c&1)!=0?0xedb88320u:0);t[n]=c;}return t;}
    /// <summary>
    /// The MD5 and AVI4 tables. An AVI4 record is the big-endian CRCs of the 10240-byte page at
    /// the PE entry point and of the first 10240 bytes, then the first two entry-point bytes.
    /// </summary>
    public string? ScanAdditional(Stream stream,string path,bool inMemory)
    {
        stream.Position=0;
        // The MD5 is computed only when the MD5 table is non-empty, reading from position 0 to the
        // end.
        using(var md5=MD5.Create())if(Md5Count!=0&&ContainsMd5(md5.ComputeHash(stream)))return"CyleTix.PAV.MD5";
        if(Avi4Count==0||stream.Length<64)return null;
        var head=new byte[10240];ReadPage(stream,0,head);
        // The entry point is found from the headers inside the first page: e_lfanew, the PE
        // signature, the optional header's AddressOfEntryPoint and the section holding it.
        int pe=BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(0x3C));
        // These bounds keep pe+24 inside the page so the file header fields at pe+6 and pe+20 can
        // be read; headers placed beyond the first 10240 bytes give null.
        if(head[0]!='M'||head[1]!='Z'||pe<64||pe>head.Length-24||!head.AsSpan(pe,4).SequenceEqual("PE\0\0"u8))return null;
        // The section table follows the optional header, whose size comes from the file header at
        // pe+20.
        int sections=BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(pe+6)),optional=pe+24,table=optional+BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(pe+20));
        if(optional+20>head.Length)return null;
        uint entry=BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(optional+16));
        // Section headers are 40 bytes; only those wholly inside the first page are checked, up to
        // NumberOfSections.
        for(int i=0;i<sections&&table+i*40+40<=head.Length;i++)
        {
            var section=head.AsSpan(table+i*40,40);uint address=BinaryPrimitives.ReadUInt32LittleEndian(section[12..]),raw=BinaryPrimitives.ReadUInt32LittleEndian(section[16..]),pointer=BinaryPrimitives.ReadUInt32LittleEndian(section[20..]);
            // Picks the section whose raw range holds the entry RVA; VirtualAddress 0x1000,
            // SizeOfRawData 0x400, PointerToRawData 0x400 and entry 0x1010 give file offset 0x410.
            if(entry<address||entry-address>=raw)continue;
            var page=new byte[10240];ReadPage(stream,(long)pointer+(entry-address),page);
            Span<byte> record=stackalloc byte[10];BinaryPrimitives.WriteUInt32BigEndian(record,Crc(page));BinaryPrimitives.WriteUInt32BigEndian(record[4..],Crc(head));record[8]=page[0];record[9]=page[1];
            // The first section holding the entry point decides the result; later sections are not
            // tried.
            return _bloom.MayContain(record,3)&&Contains(_aviOffset,Avi4Count,10,record)?"CyleTix.PAV.AVI4.RapidPE":null;
        }
        return null;
    }
    public static bool IsTrustedPublisher(string path)=>CyleTix.Updater.AuthenticodeTrust.IsValid(path);
}

public sealed class PavBloomFilter
{
    /// <summary>
    /// 16 MiB is 134,217,728 bits, a power of two, so Mask reduces a probe to a bit index by
    /// masking alone.
    /// </summary>
    public const int Bytes=16*1024*1024;
    const uint Mask=(uint)(Bytes*8-1);const int Probes=7;
    readonly byte[] bits=new byte[Bytes];
    [MethodImpl(MethodImplOptions.AggressiveInlining)]static ulong Mix(ulong x){x^=x>>30;x*=0xbf58476d1ce4e5b9;x^=x>>27;x*=0x94d049bb133111eb;return x^(x>>31);}
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static (uint H1,uint H2) Hash(ReadOnlySpan<byte> digest,byte domain){
        if(digest is not ({Length:10}or{Length:16}or{Length:32}))throw new ArgumentException("Invalid identity width");
        // For 10-byte records the first and last eight bytes overlap, for 16-byte digests they
        // cover the whole value, and 32-byte digests also fold in bytes 8 to 23.
        ulong h=BinaryPrimitives.ReadUInt64LittleEndian(digest);h^=BinaryPrimitives.ReadUInt64LittleEndian(digest[^8..]);
        if(digest.Length==32)h^=Mix(BinaryPrimitives.ReadUInt64LittleEndian(digest[8..])^BinaryPrimitives.ReadUInt64LittleEndian(digest[16..]));
        // The domain in the top byte makes the same bytes hash differently for each table.
        h=Mix(h^(((ulong)domain)<<56)^(uint)digest.Length);
        // H2 is forced odd so that, with a power-of-two bit count, the seven probes a, a+step, and
        // so on all land on distinct bits.
        return ((uint)h,((uint)(h>>32))|1);
    }
    /// <summary>
    /// Probe k sets bit (H1 + k*H2) mod 2^27; the low three bits pick the bit within the byte.
    /// </summary>
    public void Add(ReadOnlySpan<byte> digest,byte domain){var h=Hash(digest,domain);uint a=h.H1,step=h.H2;for(int k=0;k<Probes;k++){uint bit=a&Mask;bits[bit>>>3]|=(byte)(1<<(int)(bit&7));a+=step;}}
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool MayContain(ReadOnlySpan<byte> digest,byte domain){var h=Hash(digest,domain);uint a=h.H1,step=h.H2;for(int k=0;k<Probes;k++){uint bit=a&Mask;if((bits[bit>>>3]&(1<<(int)(bit&7)))==0)return false;a+=step;}return true;}
}

public sealed record PavHybridSnapshot(int MalwareRecords,int AllowlistIdentities,int BloomBytes);
/// <summary>
/// Volatile access lets readers on other threads see a fully built snapshot; Current stays null
/// until a database has loaded.
/// </summary>
public static class PavHybridTelemetry { static PavHybridSnapshot? _current;public static PavHybridSnapshot? Current=>Volatile.Read(ref _current); internal static void Publish(PavHybridSnapshot value)=>Volatile.Write(ref _current,value); }

public sealed class PavHexPatternMatcher
{
    /// <summary>
    /// Tokens are whitespace-separated two-character bytes, 2 to 4096 of them, where ? wildcards
    /// one nibble and masks mark the nibbles that must match.
    /// </summary>
    readonly byte[] values,masks;readonly int anchor;public int Length=>values.Length; public PavHexPatternMatcher(string pattern){var parts=pattern.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);if(parts.Length<2||parts.Length>4096)throw new FormatException("Pattern length");values=new byte[parts.Length];masks=new byte[parts.Length];anchor=-1;
        // ?A gives value 0x0A with mask 0x0F and 4D gives 0x4D with 0xFF; the first token with no
        // wildcard becomes the anchor.
        for(int i=0;i<parts.Length;i++){if(parts[i].Length!=2)throw new FormatException("Only byte/nibble wildcards supported");for(int j=0;j<2;j++){char c=parts[i][j];if(c=='?') continue;int nibble=Uri.FromHex(c);values[i]|=(byte)(nibble<<(j==0?4:0));masks[i]|=(byte)(j==0?0xf0:0x0f);} if(anchor<0&&masks[i]==0xff)anchor=i;}
        if(anchor<0)throw new FormatException("At least one exact byte required"); }
    public bool IsMatch(ReadOnlySpan<byte> body)
    {
        // Finds the anchor byte among positions that could still start a match, jumps there, then
        // checks every byte under its mask; on a miss the search resumes one past that candidate,
        // and a body shorter than the pattern returns false.
        for(int start=0,limit=body.Length-values.Length;start<=limit;start++){int pos=body.Slice(start+anchor,limit-start+1).IndexOf(values[anchor]);if(pos<0)return false;start+=pos;bool ok=true;for(int i=0;i<values.Length;i++)if((body[start+i]&masks[i])!=values[i]){ok=false;break;} if(ok)return true;}
        return false;
    }
    /// <summary>
    /// Turns text into a spaced uppercase hex pattern for the constructor, so AB becomes 41 42; an
    /// empty string makes Aggregate throw.
    /// </summary>
    public static string Ascii(string value)=>Convert.ToHexString(Encoding.ASCII.GetBytes(value)).Chunk(2).Select(x=>new string(x)).Aggregate((a,b)=>a+" "+b);
}

public sealed record PavContainerInspection(string State,IReadOnlyList<string> Candidates);
