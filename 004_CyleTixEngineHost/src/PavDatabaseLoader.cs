/*
 * Loads a directory of signed `.pav` base files into one in-memory detection database and scans
 * files or buffers against it. `Load` reads each file through `PavFile.Read`, dispatches on its
 * category into hash sets, a sorted binary digest table or a multi-format malware database, a YARA
 * rule map, network domains and enabled heuristics, then cross-checks the whole generation before
 * building the YARA provider. `ScanContent` runs a fixed cascade: EICAR, SHA-256 with revocation
 * and allowlist, additional malware checks, container inspection, YARA, then heuristics. `Scan`
 * and `ScanBuffer` are thin entry points that open the stream and pass `ScanContent` on as a
 * callback for nested content.
 */
using CyleTix.Detection;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleTixEngineHost;

internal sealed class PavDatabaseLoader : IDisposable
{
    private readonly HashSet<string> _hashes=new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _revokedHashes=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concatenated 32-byte SHA-256 digests in strictly ascending byte order, as checked in `Load`.
    /// This order is what lets `ContainsBinaryHash` binary-search them.
    /// </summary>
    private byte[] _sortedSha256Bytes=[];
    private readonly HashSet<string> _network=new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _heuristics=new(StringComparer.Ordinal);
    private readonly Dictionary<string,SourceRule> _rules=new(StringComparer.Ordinal);
    private PavMalwareDatabase? _malware;
    private YaraProvider? _yara;
    public string Version{get;private set;}="";
    public DateTimeOffset Created{get;private set;}
    public DateTimeOffset Expires{get;private set;}=DateTimeOffset.MaxValue;
    public PavContainerInspection? LastContainerInspection{get;private set;}
    public int BaseCount{get;private set;}
    /// <summary>
    /// Binary records are counted as bytes divided by 32. When the multi-format malware database is
    /// loaded, its own count replaces that figure.
    /// </summary>
    public int TotalRecords=>(_malware?.RecordCount??_sortedSha256Bytes.Length/32)+_hashes.Count+_network.Count+_heuristics.Count+_rules.Count;
    public byte[]? CoreEnvelope{get;private set;}
    public static PavDatabaseLoader Load(string directory)
    {
        PavDatabaseLoader database=new();
        try
        {
        string[] files=Directory.GetFiles(directory,"*.pav");
        if(files.Length==0)throw new InvalidDataException("PAV bases missing");
        HashSet<string> seenCategories=[];
        DefinitionPackage? core=null;
        // Ordinal ordering makes the load order independent of how the file system lists files.
        // Every file must still share one Version, and each category may appear only once.
        foreach(string path in files.OrderBy(p=>p,StringComparer.Ordinal))
        {
            (PavHeader header,byte[] payload)=PavFile.Read(path,PackageVerifier.TrustedPublicKey,DateTimeOffset.UtcNow);
            if(!seenCategories.Add(header.Category))throw new InvalidDataException("Duplicate PAV category");
            if(database.Version.Length!=0&&database.Version!=header.Version)throw new InvalidDataException("Mixed PAV generations");
            database.Version=header.Version;
            // The database expires at the earliest expiry found in any header.
            database.Expires=new[]{database.Expires,DateTimeOffset.Parse(header.ExpiresUtc)}.Min();
            int count;
            switch(header.Category)
            {
                case "core":
                case "installed":
                {
                    DefinitionPackage package=PackageVerifier.Verify(payload,PackageVerifier.TrustedPublicKey,0,new Version(1,0,2),DateTimeOffset.UtcNow);
                    // The lifetime inside the verified package must match the PAV header exactly,
                    // so the outer header cannot extend or shift it.
                    if(package.Created!=DateTimeOffset.Parse(header.CreatedUtc)||package.Expires!=DateTimeOffset.Parse(header.ExpiresUtc))throw new InvalidDataException("PAV core lifetime mismatch");
                    core=package;
                    database.Created=package.Created;
                    foreach(string hash in package.RevokedHashes)database._revokedHashes.Add(hash);
                    foreach(Indicator indicator in package.Hashes)database._hashes.Add(indicator.Sha256);
                    database.CoreEnvelope=payload;
                    count=package.Hashes.Count+package.Rules.Count;
                    break;
                }
                case "malware":
                    if(header.Format=="cyletix-pav-multi1")
                    {
                        database._malware=new PavMalwareDatabase(header,payload);
                        count=database._malware.RecordCount;
                        break;
                    }
                    // The payload is parsed as a newline-separated text list only when the format
                    // is not `cyletix-pav-bin32` and its length is not RecordCount×32. Otherwise
                    // it is handled as the packed binary table below.
                    if(header.Format!="cyletix-pav-bin32"&&payload.Length!=header.RecordCount*32L)
                    {
                        // Blank lines and `#` comment lines are dropped. Every remaining line must
                        // be exactly 64 hex digits.
                        string[] hashes=Encoding.UTF8.GetString(payload).Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(l=>l.Trim()).Where(l=>!l.StartsWith('#')).ToArray();
                        if(hashes.Any(l=>!Regex.IsMatch(l,@"\A[0-9a-fA-F]{64}\z")))throw new InvalidDataException("Invalid PAV hash");
                        foreach(string hash in hashes)database._hashes.Add(hash);
                        // Duplicates are not counted, so the header's RecordCount must equal the
                        // number of distinct hashes.
                        count=hashes.Distinct(StringComparer.OrdinalIgnoreCase).Count();
                        break;
                    }
                    if(payload.Length!=header.RecordCount*32L)throw new InvalidDataException("Invalid binary PAV length");
                    // Each record is compared with the one before it. For example, with records
                    // A,B,C it checks A<B and then B<C, so any equal or descending pair rejects
                    // the base.
                    for(int offset=32;offset<payload.Length;offset+=32)
                        if(payload.AsSpan(offset-32,32).SequenceCompareTo(payload.AsSpan(offset,32))>=0)throw new InvalidDataException("Binary PAV hashes must be unique and sorted");
                    database._sortedSha256Bytes=payload;
                    count=header.RecordCount;
                    break;
                case "network":
                    string[]? domains=System.Text.Json.JsonSerializer.Deserialize<string[]>(payload)??throw new InvalidDataException("Invalid network PAV");
                    foreach(string domain in domains)database._network.Add(domain);
                    count=domains.Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    break;
                case "yara":
                    List<SourceRule> rules=DefinitionJson.Read<List<SourceRule>>(payload);
                    foreach(SourceRule rule in rules)
                    {
                        // A rule must be approved, and its text must declare `rule <Id>` followed
                        // by `{` or `:`. The Id is regex-escaped, so characters in it match only
                        // themselves.
                        if(rule.Review!="approved"||!Regex.IsMatch(rule.Text,"\\brule\\s+"+Regex.Escape(rule.Id)+"\\s*(\\{|:)"))throw new InvalidDataException("Invalid PAV YARA rule");
                        // `Dictionary.Add` throws on a repeated Id, so duplicate rule Ids also
                        // abort the load.
                        database._rules.Add(rule.Id,rule);
                    }
                    count=rules.Count;
                    break;
                case "heuristics":
                    string[] heuristics=System.Text.Json.JsonSerializer.Deserialize<string[]>(payload)??throw new InvalidDataException("Invalid heuristics PAV");
                    // Only three heuristic names are accepted. Anything else fails the load rather
                    // than being ignored.
                    if(heuristics.Any(s=>s is not("double-extension" or "script-obfuscation" or "pe-packed-injection")))throw new InvalidDataException("Unknown heuristic");
                    foreach(string heuristic in heuristics)database._heuristics.Add(heuristic);
                    count=heuristics.Distinct().Count();
                    break;
                default:throw new InvalidDataException("Unsupported PAV category");
            }
            // Each category's computed count must equal its header's RecordCount, or the whole
            // load fails.
            if(header.RecordCount!=count)throw new InvalidDataException("PAV record count mismatch");
            database.BaseCount++;
        }
        // A generation is complete only when all five categories are present. The "installed"
        // category does not count towards this.
        if(!new[]{"core","malware","yara","heuristics","network"}.All(seenCategories.Contains))throw new InvalidDataException("Incomplete PAV generation");
        // Every rule in the verified core package needs a rule with the same Id in the YARA base
        // that compares equal, and both must hold the same number of rules.
        if(core==null||core.Rules.Count!=database._rules.Count||core.Rules.Any(r=>!database._rules.TryGetValue(r.Id,out SourceRule? stored)||stored!=r))throw new InvalidDataException("PAV YARA provenance differs from verified core");
        // Same digest can appear in several base generations; digests already
        // held by the binary corpus are dropped from the string set.
        database._hashes.RemoveWhere(hash=>database.ContainsBinaryHash(Convert.FromHexString(hash)));
        // The rule cache goes to the directory named by `CYLETIX_PAV_CACHE` if that variable is
        // set. Otherwise it uses a `CyleTix\PavCache` folder under local application data.
        database._yara=new YaraProvider(database._rules.Values,Path.Combine(AppContext.BaseDirectory,"yara-tools"),Environment.GetEnvironmentVariable("CYLETIX_PAV_CACHE")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyleTix","PavCache"),2000);
        return database;
        }
        catch
        {
            // A failed load disposes the partly built instance, including any YARA provider,
            // before rethrowing.
            database.Dispose();
            throw;
        }
    }
    public string? Scan(string path)
    {
        using FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Files larger than 32 MiB are refused before any content is read.
        if(stream.Length>32L*1024*1024)throw new IOException("PAV scan size limit exceeded");
        // When the direct scan finds nothing, `.eml` and `.msg` files go to the email inspector
        // and everything else to the inner content scanner. Each receives `ScanContent` so that
        // nested parts get the same checks.
        return ScanContent(stream,path)??(Path.GetExtension(path).ToLowerInvariant() is ".eml" or ".msg"
            ? CyleTix.ModernUI.Engine.EmailSecurityInspector.Inspect(stream,path,ScanContent)
            : PavInnerContentScanner.Scan(stream,path,ScanContent));
    }
    internal string? ScanBuffer(byte[] content)
    {
        using MemoryStream stream=new(content,writable:false);
        return ScanContent(stream,"self-test");
    }
    private string? ScanContent(Stream stream,string path)
    {
        // The EICAR check runs first, so the test file is reported even if its digest is revoked
        // or allowlisted.
        if(PavInnerContentScanner.IsEicar(stream))return "EICAR-Test-File";
        // The stream is rewound because `IsEicar` may have moved its position. `HashData` then
        // reads it to the end.
        stream.Position=0;
        Span<byte> digest=stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(stream,digest);
        // A revoked digest ends the scan as clean, bypassing every later check including YARA and
        // heuristics.
        if(_revokedHashes.Contains(Convert.ToHexString(digest)))return null;
        if(_malware?.IsAllowlisted(digest)==true)return null;
        // `Convert.ToHexString` yields uppercase, and the string sets ignore case, so lowercase
        // hashes from bases still match.
        if(ContainsBinaryHash(digest)||_hashes.Count!=0&&_hashes.Contains(Convert.ToHexString(digest)))return "CyleTix.PAV.SHA256";
        string? additionalMatch=_malware?.ScanAdditional(stream,path,stream is MemoryStream);
        if(additionalMatch!=null)return additionalMatch;
        LastContainerInspection=PavContainerRule.Inspect(stream,path);
        // Only the first YARA match is reported.
        foreach(string match in _yara!.ScanOpenFile(stream))return"CyleTix.PAV.YARA."+_yara.DescribeMatch(match);
        // Development paths and trusted publishers of on-disk files skip the heuristics only. Hash
        // and YARA hits above already returned.
        if(ScriptInspectionPolicy.IsDevelopmentPath(path)||stream is FileStream&&PavMalwareDatabase.IsTrustedPublisher(path))return null;
        string extension=Path.GetExtension(path).ToLowerInvariant();
        if(_heuristics.Contains("double-extension")&&Regex.IsMatch(Path.GetFileName(path),@"\.(pdf|docx?|xlsx?|jpg|png|mp4|txt)\.(exe|scr|bat|cmd|vbs|hta|ps1)$",RegexOptions.IgnoreCase))return"CyleTix.PAV.Heur.DoubleExtension";
        // Rewound because the earlier checks may have moved the stream position.
        stream.Position=0;
        if(_heuristics.Contains("script-obfuscation")&&(extension is ".ps1" or ".bat" or ".cmd" or ".vbs" or ".hta" or ".js")&&stream.Length<=2*1024*1024)
        {
            using StreamReader reader=new(stream,Encoding.UTF8,true,1024,leaveOpen:true);
            if(ScriptInspectionPolicy.IsObfuscatedDownloadCradle(reader.ReadToEnd()))return"CyleTix.PAV.Heur.ScriptObfuscation";
        }
        stream.Position=0;
        if(_heuristics.Contains("pe-packed-injection")&&extension is ".exe" or ".dll" or ".scr")try
        {
            using System.Reflection.PortableExecutable.PEReader pe=new(stream,System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            // A section counts as packed when it is executable, non-empty and has entropy above
            // 7.45 bits per byte, where the maximum is 8.
            if(pe.PEHeaders.PEHeader!=null&&pe.PEHeaders.SectionHeaders.Any(s=>(s.SectionCharacteristics&System.Reflection.PortableExecutable.SectionCharacteristics.MemExecute)!=0&&s.SizeOfRawData>0&&Entropy(pe.GetSectionData(s.VirtualAddress).GetContent().AsSpan())>7.45))
            {
                stream.Position=0;
                // The whole file is read only after a packed section has been found. `checked`
                // makes a length over `int.MaxValue` throw instead of wrapping.
                byte[] bytes=new byte[checked((int)stream.Length)];
                stream.ReadExactly(bytes);
                // Latin-1 maps each byte to one char, so the NUL-terminated API names match byte
                // for byte. All three names must be present.
                string text=Encoding.Latin1.GetString(bytes);
                if(text.Contains("VirtualAllocEx\0")&&text.Contains("WriteProcessMemory\0")&&text.Contains("CreateRemoteThread\0"))return"CyleTix.PAV.Heur.PackedInjection";
            }
        }
        catch(BadImageFormatException){}
        return null;
    }
    internal bool ContainsBinaryHash(ReadOnlySpan<byte> sha256Digest32)
    {
        // When the multi-format database is loaded, it answers the lookup and the sorted table is
        // not consulted.
        if(_malware!=null)return _malware.ContainsSha256(sha256Digest32);
        if(sha256Digest32.Length!=32)return false;
        // For example, with 7 records the search starts at lower=0 and upper=6 and probes midpoint
        // 3. An empty table gives upper=-1, so the loop never runs.
        int lower=0,upper=_sortedSha256Bytes.Length/32-1;
        while(lower<=upper)
        {
            int midpoint=lower+(upper-lower)/2;
            int comparison=_sortedSha256Bytes.AsSpan(midpoint*32,32).SequenceCompareTo(sha256Digest32);
            if(comparison==0)return true;
            if(comparison<0)lower=midpoint+1;else upper=midpoint-1;
        }
        return false;
    }
    private static double Entropy(ReadOnlySpan<byte> bytes)
    {
        if(bytes.Length==0)return 0;
        Span<int> counts=stackalloc int[256];
        foreach(byte value in bytes)counts[value]++;double result=0;
        // This is Shannon entropy: the sum of -p·log2(p) over the byte values present. If 256
        // distinct bytes each occur once, every p is 1/256 and the result is 8.
        foreach(int count in counts)if(count>0){double p=count/(double)bytes.Length;result-=p*Math.Log2(p);}
        return result;
    }
    // --selftest-pav-binary: the sorted 32-byte records of a binary malware base are found by
    // ContainsBinaryHash at every position, and digests that are absent or cut short are not.
    internal static int SelfTestBinaryHashes()
    {
        int passed=0,failed=0;
        void Check(string name,bool ok){Console.WriteLine((ok?"PASS ":"FAIL ")+name);if(ok)passed++;else failed++;}
        // Seven digests are sorted by ordinal uppercase hex, which gives the same order as
        // byte-wise comparison, so the concatenated table meets the binary-search precondition.
        byte[][] digests=Enumerable.Range(0,7).Select(i=>System.Security.Cryptography.SHA256.HashData(BitConverter.GetBytes(i))).OrderBy(Convert.ToHexString,StringComparer.Ordinal).ToArray();
        using PavDatabaseLoader database=new(){_sortedSha256Bytes=digests.SelectMany(d=>d).ToArray()};
        using PavDatabaseLoader empty=new();
        Check("every stored digest found",digests.All(d=>database.ContainsBinaryHash(d)));
        // The digest of 7 lies outside the stored range 0–6, so it should be absent.
        Check("absent digest not found",!database.ContainsBinaryHash(System.Security.Cryptography.SHA256.HashData(BitConverter.GetBytes(7))));
        Check("short digest refused",!database.ContainsBinaryHash(digests[0].AsSpan(0,31)));
        Check("empty base finds nothing",!empty.ContainsBinaryHash(digests[0]));
        Console.WriteLine($"PAV-BINARY: {passed} passed, {failed} failed");
        // The return value is a process exit code: 0 if every check passed, otherwise 1.
        return failed==0?0:1;
    }
    /// <summary>
    /// Only the YARA provider holds a resource that needs releasing.
    /// </summary>
    public void Dispose(){_yara?.Dispose();}
}
