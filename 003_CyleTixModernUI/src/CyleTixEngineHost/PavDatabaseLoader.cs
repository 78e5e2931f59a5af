/*
 * Loads a directory of signed .pav definition bases into in-memory lookup sets and then scans
 * files against them. Load reads each base through PavFile.Read and fills the collection for its
 * category, checking record counts. It also requires one base per mandatory category, all from a
 * single generation, and checks the YARA rules against the verified core package. Scan runs
 * ScanContent on the whole file, then on members extracted by EmailSecurityInspector or
 * PavInnerContentScanner. ScanContent checks, in order: EICAR, revoked and allowlisted hashes,
 * known hashes, the malware database, container inspection, YARA, then the enabled heuristics.
 */
using System.Text.Json;
using CyleTix.Detection;
using CyleTix.ModernUI.Engine;
namespace CyleTixEngineHost;
internal sealed class PavDatabaseLoader : IDisposable
{
    /// <summary>
    /// Set only by a multi1 malware base. When present, it replaces _sortedSha256Bytes for hash
    /// lookups and adds allowlisting and extra scans.
    /// </summary>
    PavMalwareDatabase? _malware;
    YaraProvider? _yara;
    /// <summary>
    /// Hex SHA-256 strings from the core package and text malware bases. The comparer ignores case,
    /// so upper- and lower-case hex compare equal.
    /// </summary>
    readonly HashSet<string> _hashes=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Digests from the core package's revocation list. A match makes ScanContent return null
    /// before any detection runs.
    /// </summary>
    readonly HashSet<string> _revokedHashes=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concatenated 32-byte SHA-256 digests in strictly ascending byte order, searched by
    /// ContainsBinaryHash. It stays empty when a "cyletix-pav-multi1" malware base is loaded
    /// instead.
    /// </summary>
    byte[] _sortedSha256Bytes=[];
    readonly HashSet<string> _network=new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _heuristics=new(StringComparer.Ordinal);
    readonly Dictionary<string,SourceRule> _rules=new(StringComparer.Ordinal);
    public string Version{get;private set;}="";
    public DateTimeOffset Expires{get;private set;}=DateTimeOffset.MaxValue;
    public CyleTix.Detection.PavContainerInspection LastContainerInspection{get;private set;}
    public int BaseCount{get;private set;}
    /// <summary>
    /// A binary base counts one record per 32 bytes. The sets are counted after de-duplication and
    /// after Load removes text hashes already held in the binary store.
    /// </summary>
    public int TotalRecords=>(_malware?.RecordCount??_sortedSha256Bytes.Length/32)+_hashes.Count+_network.Count+_heuristics.Count+_rules.Count;
    public DateTimeOffset Created{get;private set;}
    public byte[]? CoreEnvelope{get;private set;}
    public static PavDatabaseLoader Load(string directory)
    {
        var loader=new PavDatabaseLoader();
        // Any failure disposes the partly built loader before rethrowing.
        try
        {
            var files=Directory.GetFiles(directory,"*.pav"); if(files.Length==0) throw new InvalidDataException("PAV bases missing");
            var seen=new HashSet<string>(); DefinitionPackage? core=null;
            foreach(var path in files.OrderBy(p=>p,StringComparer.Ordinal))
            {
                // Files are read in ordinal name order. Each category may appear only once, and
                // all bases must share one Version.
                var (header,body)=PavFile.Read(path,PackageVerifier.TrustedPublicKey,DateTimeOffset.UtcNow); if(!seen.Add(header.Category))throw new InvalidDataException("Duplicate PAV category");
                if(loader.Version.Length!=0&&loader.Version!=header.Version)throw new InvalidDataException("Mixed PAV generations"); loader.Version=header.Version;
                // Expires becomes the earliest expiry of all bases, starting from MaxValue.
                loader.Expires=new[]{loader.Expires,DateTimeOffset.Parse(header.ExpiresUtc)}.Min();
                int records;
                switch(header.Category)
                {
                    case "core":
                    // core and installed both set the core package, so whichever comes later in
                    // file order wins. The package's own Created and Expires must equal the
                    // header's values.
                    case "installed": { core=PackageVerifier.Verify(body,PackageVerifier.TrustedPublicKey,0L,new System.Version(1,0,2),DateTimeOffset.UtcNow); if(core.Created!=DateTimeOffset.Parse(header.CreatedUtc)||core.Expires!=DateTimeOffset.Parse(header.ExpiresUtc)) throw new InvalidDataException("PAV core lifetime mismatch"); loader.Created=core.Created; foreach(var hash in core.RevokedHashes) loader._revokedHashes.Add(hash); foreach(var i in core.Hashes) loader._hashes.Add(i.Sha256); loader.CoreEnvelope=body; records=core.Hashes.Count+core.Rules.Count; break;}
                    case "malware": if(header.Format=="cyletix-pav-multi1"){ loader._malware=new PavMalwareDatabase(header,body); records=loader._malware.RecordCount; break;}
                        // A base that is not bin32 and whose length is not RecordCount*32 is
                        // parsed as text: one 64-digit hex hash per line, with blank and "#" lines
                        // skipped. Its record count is the number of distinct hashes, ignoring
                        // case.
                        if(header.Format!="cyletix-pav-bin32"&&body.Length!=header.RecordCount*32L){var lines=System.Text.Encoding.UTF8.GetString(body).Split('\n',System.StringSplitOptions.RemoveEmptyEntries).Select(l=>l.Trim()).Where(l=>!l.StartsWith('#')).ToArray(); if(lines.Any(l=>!System.Text.RegularExpressions.Regex.IsMatch(l,@"\A[0-9a-fA-F]{64}\z"))) throw new InvalidDataException("Invalid PAV hash"); foreach(var hash in lines) loader._hashes.Add(hash); records=lines.Distinct(StringComparer.OrdinalIgnoreCase).Count(); break;}
                        if(body.Length!=header.RecordCount*32L) throw new InvalidDataException("Invalid binary PAV length");
                        // Each 32-byte digest must compare greater than the one before it. This
                        // rejects duplicates and guarantees the order that the binary search in
                        // ContainsBinaryHash needs.
                        for(int offset=32;offset<body.Length;offset+=32)
                            if(body.AsSpan(offset-32,32).SequenceCompareTo(body.AsSpan(offset,32))>=0)
                                throw new InvalidDataException("Binary PAV hashes must be unique and sorted");
                        loader._sortedSha256Bytes=body; records=header.RecordCount; break;
                    // Each rule must be approved, and its text must declare a rule named by its Id
                    // followed by "{" or ":". A duplicate Id makes Dictionary.Add throw.
                    case "yara": {var rules=DefinitionJson.Read<List<SourceRule>>(body); foreach(var rule in rules){if(rule.Review!="approved" || !System.Text.RegularExpressions.Regex.IsMatch(rule.Text,@"\brule\s+"+System.Text.RegularExpressions.Regex.Escape(rule.Id)+@"\s*(\{|:)")) throw new InvalidDataException("Invalid PAV YARA rule"); loader._rules.Add(rule.Id,rule);} records=rules.Count; break;}
                    case "network": {var values=JsonSerializer.Deserialize<string[]>(body)??throw new InvalidDataException("Invalid network PAV"); foreach(var v in values)loader._network.Add(v); records=values.Distinct(StringComparer.OrdinalIgnoreCase).Count(); break;}
                    case "heuristics": {var values=JsonSerializer.Deserialize<string[]>(body)??throw new InvalidDataException("Invalid heuristics PAV"); if(values.Any(s=>s is not("double-extension"or"script-obfuscation"or"pe-packed-injection")))throw new InvalidDataException("Unknown heuristic"); foreach(var v in values)loader._heuristics.Add(v); records=values.Distinct().Count(); break;}
                    default: throw new InvalidDataException("Unsupported PAV category");
                }
                // The header's RecordCount must equal what was actually loaded for that base.
                if(header.RecordCount!=records)throw new InvalidDataException("PAV record count mismatch"); loader.BaseCount++;
            }
            // Only the category name core satisfies this check, so a generation that carries
            // installed instead is rejected.
            if(!new[]{"core","malware","yara","heuristics","network"}.All(seen.Contains))throw new InvalidDataException("Incomplete PAV generation");
            // The YARA base must hold exactly the core package's rules, matched by Id and by
            // SourceRule equality.
            if(core is null||core.Rules.Count!=loader._rules.Count||core.Rules.Any(r=>!loader._rules.TryGetValue(r.Id,out var p)||p!=r))throw new InvalidDataException("PAV YARA provenance differs from verified core");
            // Drops text hashes that the binary or multi1 store already holds, so TotalRecords
            // does not count them twice.
            loader._hashes.RemoveWhere(hash=>loader.ContainsBinaryHash(Convert.FromHexString(hash)));
            // The CYLETIX_PAV_CACHE environment variable, when set, overrides the cache directory
            // under local application data.
            loader._yara=new(loader._rules.Values,Path.Combine(AppContext.BaseDirectory,"yara-tools"),
                Environment.GetEnvironmentVariable("CYLETIX_PAV_CACHE")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyleTix","PavCache"), 2000);
            return loader;
        }catch{loader.Dispose();throw;}
    }
    public string? Scan(string path)
    {
        using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Files over 32 MiB throw instead of reporting a clean result.
        if(file.Length>32*1024*1024)throw new IOException("PAV scan size limit exceeded");
        // The whole file is checked first. Only if that finds nothing are email or archive members
        // scanned, each through ScanContent with the member name as its path.
        var direct=ScanContent(file,path); if(direct is not null)return direct;
        var extension=Path.GetExtension(path).ToLowerInvariant();
        if(extension is ".eml" or ".msg") return EmailSecurityInspector.Inspect(file,path,ScanContent);
        return PavInnerContentScanner.Scan(file,path,ScanContent);
    }
    internal string? ScanBuffer(byte[] content){using var s=new MemoryStream(content,false);return ScanContent(s,"self-test");}
    string?ScanContent(Stream stream,string path)
    {
        if(PavInnerContentScanner.IsEicar(stream))return "EICAR-Test-File";
        stream.Position=0;
        Span<byte>digest=stackalloc byte[32];System.Security.Cryptography.SHA256.HashData(stream,digest);
        // Revocation is checked before any detection, so a revoked digest suppresses hash, YARA
        // and heuristic results alike.
        if(_revokedHashes.Contains(Convert.ToHexString(digest)))return null;
        if(_malware?.IsAllowlisted(digest)==true)return null;
        if(ContainsBinaryHash(digest) || _hashes.Count>0&&_hashes.Contains(Convert.ToHexString(digest)))return "CyleTix.PAV.SHA256";
        // The last argument tells the database whether the stream is an in-memory buffer, such as
        // a container member or the self-test, rather than a file on disk.
        var databaseMatch=_malware?.ScanAdditional(stream,path,stream is MemoryStream);
        if(databaseMatch!=null)return databaseMatch;
        // The inspection result is stored for callers and does not change this verdict.
        LastContainerInspection=PavContainerRule.Inspect(stream,path);
        // Returns on the first YARA match id yielded.
        foreach(var id in _yara.ScanOpenFile(stream)) return "CyleTix.PAV.YARA."+_yara.DescribeMatch(id);
        // Heuristics are skipped for development paths and for on-disk files from trusted
        // publishers. Extracted members are never checked as trusted-publisher files.
        if(ScriptInspectionPolicy.IsDevelopmentPath(path)||stream is FileStream&&PavMalwareDatabase.IsTrustedPublisher(path)) return null;
        var extension=Path.GetExtension(path).ToLowerInvariant();
        // For example, "invoice.pdf.exe" matches, while "invoice.exe" and "invoice.pdf" do not.
        if(_heuristics.Contains("double-extension")&&System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(path),@"\.(pdf|docx?|xlsx?|jpg|png|mp4|txt)\.(exe|scr|bat|cmd|vbs|hta|ps1)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase))return "CyleTix.PAV.Heur.DoubleExtension";
        stream.Position=0;
        // Scripts of up to 2 MiB are read as text with byte-order-mark detection. leaveOpen keeps
        // the stream usable for the PE check that follows.
        if(_heuristics.Contains("script-obfuscation")&&(extension is ".ps1"or".bat"or".cmd"or".vbs"or".hta"or".js")&&stream.Length<=2*1024*1024)
            using(var reader=new StreamReader(stream,detectEncodingFromByteOrderMarks:true,leaveOpen:true))
                if(ScriptInspectionPolicy.IsObfuscatedDownloadCradle(reader.ReadToEnd()))return "CyleTix.PAV.Heur.ScriptObfuscation";
        stream.Position=0;
        if(_heuristics.Contains("pe-packed-injection")&&(extension is ".exe"or".dll"or".scr"))
            try{
                using var pe=new System.Reflection.PortableExecutable.PEReader(stream,System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
                // Requires at least one executable section with raw data whose entropy is above
                // 7.45 bits per byte, out of a maximum of 8.
                if(pe.PEHeaders.PEHeader!=null&&pe.PEHeaders.SectionHeaders.Any(s=>(s.SectionCharacteristics&System.Reflection.PortableExecutable.SectionCharacteristics.MemExecute)!=0&&s.SizeOfRawData>0&&Entropy(pe.GetSectionData(s.VirtualAddress).GetContent().AsSpan())>7.45)){
                    stream.Position=0;var data=new byte[checked((int)stream.Length)];stream.ReadExactly(data);var imports=System.Text.Encoding.Latin1.GetString(data);
                    // All three API names must appear in the raw file bytes, each followed by a
                    // NUL.
                    if(imports.Contains("VirtualAllocEx\0")&&imports.Contains("WriteProcessMemory\0")&&imports.Contains("CreateRemoteThread\0"))return "CyleTix.PAV.Heur.PackedInjection";
                }
            }catch(BadImageFormatException){}
        return null;
    }
    internal bool ContainsBinaryHash(ReadOnlySpan<byte> sha256Digest32)
    {
        // A multi1 database, when loaded, answers every digest lookup instead of the sorted array.
        if(_malware!=null)return _malware.ContainsSha256(sha256Digest32);
        if(sha256Digest32.Length!=32)return false;
        // Binary search over fixed 32-byte records. With 3 digests it starts with lo=0 and hi=2,
        // so the first probe is mid=1 at byte offset 32.
        int lo=0,hi=_sortedSha256Bytes.Length/32-1;
        while(lo<=hi){
            int mid=lo+(hi-lo)/2;
            int cmp=_sortedSha256Bytes.AsSpan(mid*32,32).SequenceCompareTo(sha256Digest32);
            if(cmp==0)return true;
            if(cmp<0)lo=mid+1;else hi=mid-1;
        }
        return false;
    }
    /// <summary>
    /// Shannon entropy in bits per byte: 0 for empty or single-valued data, and 8 when all 256 byte
    /// values occur equally often.
    /// </summary>
    static double Entropy(ReadOnlySpan<byte>bytes){if(bytes.Length==0)return 0;Span<int>counts=stackalloc int[256];foreach(byte b in bytes)counts[b]++;double e=0;foreach(var c in counts)if(c>0){double p=(double)c/bytes.Length;e-=p*Math.Log2(p);}return e;}
    /// <summary>
    /// Only the YARA provider holds a resource to release.
    /// </summary>
    public void Dispose()=>_yara?.Dispose();
}
