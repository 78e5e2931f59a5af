/*
 * Statically assesses an installer or binary without running it and returns an Assessment made of
 * Finding records. Scan checks the extension, refuses reparse points and files over 512 MiB, then
 * hashes the file once. For EXE and DLL files it reuses the same stream to parse the PE headers
 * and decode the embedded Authenticode digest algorithms. On Windows it runs a PowerShell query
 * for signature trust, signer details and broad write ACLs, then appends findings from the
 * optional detection callback. AnalyzePe covers mitigation flags, section permissions, entropy,
 * imports and the UAC manifest, and Sandbox exports a Windows Sandbox review kit instead of
 * executing anything.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace CyleTix.Vapt;

public static partial class InstallerScanner
{
    /// <summary>
    /// Compared case-insensitively with the signer thumbprint that PowerShell reports; the
    /// publisher finding passes only on a valid signature whose thumbprint equals this value.
    /// </summary>
    public const string Publisher = "5E7BFCB59CE6DB492037815EE3FEFB191A8F49E7";

    /// <summary>
    /// Findings use true for pass, false for fail and null for unknown. Argument and IO exceptions
    /// from the pre-checks reach the caller, while parse and platform failures become findings.
    /// </summary>
    public static Assessment Scan(string path, Func<string, Finding[]>? detection = null)
    {
        // Canonicalising first means the extension test, attribute check, hashing and the embedded
        // PowerShell literal all use the same absolute path.
        path = Path.GetFullPath(path);
        if (!new[] { ".exe", ".dll", ".msi", ".msix" }.Contains(Path.GetExtension(path).ToLowerInvariant())) throw new ArgumentException("Select EXE, DLL, MSI or MSIX.");
        // Symlinks and junctions are rejected before opening. The size cap is 512 × 1024 × 1024
        // bytes (536,870,912), checked against the target file's length.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 512L*1024*1024) throw new IOException("Linked or oversized binary refused.");
        var f = new List<Finding>();
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // HashData reads the stream to its end, so the position must be reset to 0 before the
            // PE reader reuses the stream.
            var h = Convert.ToHexString(SHA256.HashData(s));
            f.Add(new("sha256", "SHA-256 identity", true, h, "Compare this identity with an independently trusted release receipt. A hash alone does not prove authenticity.", "CWE-353", "A08:2021"));
            s.Position = 0;
            if (Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // LeaveOpen keeps the FileStream usable afterwards, because the certificate
                    // table is read from it directly.
                    using var pe = new PEReader(s, PEStreamOptions.LeaveOpen);
                    f.AddRange(AnalyzePe(pe));
                    var header = pe.PEHeaders.PEHeader!.CertificateTableDirectory;
                    // The size must be 9 to 1,048,575 bytes and end inside the file. For the
                    // certificate table this field holds a raw file offset rather than a mapped
                    // RVA, which is why it is used directly as a stream position.
                    if (header.Size is > 8 and < 1048576 && header.RelativeVirtualAddress > 0 && (long)header.RelativeVirtualAddress + header.Size <= s.Length)
                    {
                        s.Position = header.RelativeVirtualAddress;
                        using var br = new BinaryReader(s, Encoding.UTF8, true);
                        // The WIN_CERTIFICATE header is read as dwLength, then a skipped 16-bit
                        // revision, then the certificate type. Type 2 is the PKCS#7 signed-data
                        // form.
                        uint dwLength = br.ReadUInt32(); br.ReadUInt16(); ushort type = br.ReadUInt16();
                        if (dwLength < 9 || dwLength > header.Size || type != 2) throw new BadImageFormatException("Unsupported certificate table");
                        // dwLength counts the 8-byte header, so dwLength − 8 bytes of DER follow.
                        // For example, dwLength 0x1A08 gives 6,656 bytes.
                        var der = br.ReadBytes((int)dwLength - 8);
                        var reader = new System.Formats.Asn1.AsnReader(der, System.Formats.Asn1.AsnEncodingRules.BER);
                        var seq = reader.ReadSequence();
                        if (seq.ReadObjectIdentifier() != "1.2.840.113549.1.7.2") throw new BadImageFormatException("Unsupported signature content");
                        // Enters the explicit [0] content wrapper of ContentInfo and then the
                        // SignedData SEQUENCE inside it.
                        var signed = seq.ReadSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific,0,false)).ReadSequence();
                        // The SignedData version is read only to advance to the digestAlgorithms
                        // SET.
                        signed.ReadInteger();
                        var algs = signed.ReadSetOf(); var oids = new List<string>();
                        while (algs.HasData) oids.Add(algs.ReadSequence().ReadObjectIdentifier());
                        // The finding passes only if the set is non-empty and every
                        // AlgorithmIdentifier OID is SHA-256. An empty set or any other algorithm
                        // yields false.
                        f.Add(new("digest", "Authenticode SHA-256 digest algorithm", oids.Count>0 && oids.All(oid=>oid=="2.16.840.1.101.3.4.2.1"), "CMS digest algorithm identifiers decoded; digest integrity is checked separately by Windows trust policy", "Use SHA-256 Authenticode signatures.", "CWE-327", "A02:2021"));
                    }
                    else f.Add(new("digest", "Authenticode digest algorithm", null, "Embedded signature metadata unavailable; catalog signatures may be verified separately", "Require a trusted SHA-256 signature.", "CWE-327", "A02:2021"));
                }
                catch (Exception ex) when (ex is BadImageFormatException or IOException or ArgumentOutOfRangeException) { f.Add(new("pe-invalid", "PE format", false, "Malformed or unsupported PE structure", "Obtain a trusted intact binary.", "CWE-20", "A05:2021")); }
                catch (System.Formats.Asn1.AsnContentException) { f.Add(new("cms-invalid", "Authenticode metadata", false, "Malformed CMS signature structure", "Obtain a trusted intact binary.", "CWE-347", "A05:2021")); }
            }
            else f.Add(new("package", "Package internals", null, "MSI custom action tables / MSIX package internals not decoded by the PE parser", "Review elevated custom actions, writable paths and package permissions with a dedicated package inspector.", "CWE-250", "A05:2021"));
        }
        if (OperatingSystem.IsWindows())
        {
            // Doubling each straight or typographic single quote ($0$0 repeats the match) keeps
            // the path inside a PowerShell single-quoted literal, because PowerShell treats all
            // four as quote characters. For example, a'b becomes a''b.
            string escaped=System.Text.RegularExpressions.Regex.Replace(path, "['\u2018\u2019\u201A\u201B]", "$0$0");
            // The script checks the binary and its parent directory. It sets weakAcl for any Allow
            // ACE that grants Write to Everyone, Users or Authenticated Users. ACEs whose identity
            // cannot be translated to a SID are skipped. Output is one compact JSON object with
            // valid, thumb, timestamp, expires, weakAcl and evOid.
            string script="$ErrorActionPreference='Stop';$p='"+escaped+"';$s=Get-AuthenticodeSignature -LiteralPath $p;$weak=$false;foreach($item in @($p,([System.IO.Path]::GetDirectoryName($p)))){$acl=Get-Acl -LiteralPath $item;foreach($r in $acl.Access){try{$sid=$r.IdentityReference.Translate([System.Security.Principal.SecurityIdentifier]).Value}catch{continue};if($sid -in @('S-1-1-0','S-1-5-32-545','S-1-5-11') -and $r.AccessControlType -eq 'Allow' -and (($r.FileSystemRights -band [System.Security.AccessControl.FileSystemRights]::Write) -ne 0)){$weak=$true}}};@{valid=($s.Status -eq 'Valid');thumb=$s.SignerCertificate.Thumbprint;timestamp=($null -ne $s.TimeStamperCertificate);expires=if($s.SignerCertificate){$s.SignerCertificate.NotAfter.ToUniversalTime().ToString('o')}else{''};weakAcl=$weak;evOid=if($s.SignerCertificate){@($s.SignerCertificate.Extensions | Where-Object {$_.Oid.Value -eq '2.5.29.32'} | ForEach-Object {$_.Format($false)}) -join ';'}else{''}}|ConvertTo-Json -Compress";
            try
            {
                using var p=new System.Diagnostics.Process{StartInfo=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}};
                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. This avoids quoting the script on the command line.
                p.StartInfo.ArgumentList.Add("-NoProfile");p.StartInfo.ArgumentList.Add("-NonInteractive");p.StartInfo.ArgumentList.Add("-EncodedCommand");p.StartInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
                // Both pipes are drained asynchronously before waiting, so a full stdout or stderr
                // buffer cannot stall the child. After 30 seconds the whole process tree is killed
                // and the section falls back to an Unknown trust finding.
                p.Start();var output=p.StandardOutput.ReadToEndAsync();var _=p.StandardError.ReadToEndAsync();if(!p.WaitForExit(30000)){p.Kill(true);throw new IOException("Trust deadline");}if(p.ExitCode!=0)throw new IOException("Windows trust query unavailable");
                using var doc=JsonDocument.Parse(output.GetAwaiter().GetResult());var root=doc.RootElement;
                // A missing signer certificate serialises thumb as null, which becomes an empty
                // string and so fails the publisher comparison.
                bool valid=root.GetProperty("valid").GetBoolean();bool hasTime=root.GetProperty("timestamp").GetBoolean();string thumb=root.GetProperty("thumb").GetString()??"";
                f.Add(new("signature","Authenticode digest and chain",valid,valid?"Windows Authenticode policy: Valid":"Unsigned or Windows policy did not accept signature","Require a valid SHA-256 signature, trusted chain and approved publisher.","CWE-347","A08:2021"));
                f.Add(new("publisher","Expected publisher identity",valid&&thumb.Equals(Publisher,StringComparison.OrdinalIgnoreCase),"Compared with configured CyleTix publisher thumbprint","Third-party installers may have a different legitimate publisher; validate independently.","CWE-295","A08:2021"));
                f.Add(new("timestamp","Trusted timestamp presence",valid&&hasTime,hasTime?"Timestamp certificate present; Windows Authenticode policy acceptance checked separately. Token algorithm/time not independently decoded.":"No timestamp certificate reported","Validate RFC3161 token, signing time and SHA-256 digest with platform signing tools.","CWE-347","A08:2021"));
                // evOid holds the formatted certificate-policies extensions joined by ';'. The EV
                // flag is a substring match on the policy OID and requires a valid signature.
                bool ev=valid&&(root.GetProperty("evOid").GetString()??"").Contains("2.23.140.1.3",StringComparison.Ordinal);f.Add(new("ev","EV code-signing certificate policy",ev,"CA/B Forum EV code-signing policy OID 2.23.140.1.3 inspected on the platform-validated signer","Require the intended EV publisher and trusted certificate policy.","CWE-295","A08:2021"));
                // An empty or unparsable expiry string makes TryParse fail, so certCurrent is
                // false. Otherwise NotAfter must be later than the current UTC time.
                bool certCurrent=DateTimeOffset.TryParse(root.GetProperty("expires").GetString(),out var expires)&&expires>DateTimeOffset.UtcNow;f.Add(new("cert-expiry","Signing certificate current validity",certCurrent,certCurrent?"Signing certificate has not expired":"Signing certificate expired or unavailable; a valid trusted timestamp may preserve signature trust","Renew expiring certificates and validate timestamp-time trust separately.","CWE-295","A08:2021"));
                // Passes only when the script found no broad write grant on either the file or its
                // folder.
                f.Add(new("acl","Binary and parent directory ACL",!root.GetProperty("weakAcl").GetBoolean(),"Broad Everyone/Users/Authenticated Users write grants reviewed (conservative ACE check)","Remove broad write grants from installation directories; review inherited and effective permissions.","CWE-732","A01:2021"));
            }
            catch(Exception ex) when(ex is IOException or JsonException or System.ComponentModel.Win32Exception)
            {f.Add(new("trust","Windows trust and ACL audit",null,"Platform audit unavailable","Use Windows signing tools and review effective ACLs.","CWE-693","A05:2021"));}
        }
        else f.Add(new("trust","Windows trust and ACL audit",null,"Requires Windows","Verify on Windows.","CWE-693","A05:2021"));
        // A null callback, or a callback that returns null, both produce a single Unknown
        // detection finding instead.
        var detections = detection?.Invoke(path) ?? [new Finding("detection","PAV1 and YARA scan",null,"Detection provider not supplied","Use the installed CyleTix detection engine and current trusted definitions.","CWE-693","A05:2021")];
        // Only the redacted file name is stored, and the timestamp is taken after all checks have
        // finished.
        f.AddRange(detections); return new("Installer", SourceScanner.Redact(Path.GetFileName(path)), DateTimeOffset.UtcNow, f.ToArray(), new[]{"Static inspection only. The selected binary was never executed on the host.","High entropy and import names are review signals, not proof of malware. Managed binaries can lack native mitigation flags.","MSI custom actions, embedded UAC resources, effective ACLs, EV policies and timestamp details require additional inspection when marked Unknown."});
    }

    /// <summary>
    /// Callers must catch BadImageFormatException for images with no optional header. Section reads
    /// may also throw on malformed layouts, which Scan turns into a pe-invalid finding.
    /// </summary>
    public static Finding[] AnalyzePe(PEReader pe)
    {
        var f=new List<Finding>();var h=pe.PEHeaders.PEHeader??throw new BadImageFormatException();
        // Each mitigation passes when its DllCharacteristics bit is set in the optional header.
        void Flag(string id,string name,DllCharacteristics flag) => f.Add(new(id,name,(h.DllCharacteristics&flag)!=0,"Optional-header mitigation bit inspected","Enable the corresponding compiler/linker mitigation and validate runtime compatibility.","CWE-693","A05:2021"));
        Flag("aslr","ASLR (DYNAMIC_BASE)",DllCharacteristics.DynamicBase);Flag("high-entropy","HighEntropyVA",DllCharacteristics.HighEntropyVirtualAddressSpace);Flag("dep","DEP/NX (NX_COMPAT)",DllCharacteristics.NxCompatible);Flag("cfg","Control Flow Guard",DllCharacteristics.ControlFlowGuard);Flag("integrity","ForceIntegrity",DllCharacteristics.ForceIntegrity);
        foreach(var s in pe.PEHeaders.SectionHeaders)
        {
            // Flagged only when both the execute and write bits are set; a section with just one
            // of them passes.
            bool rwx=(s.SectionCharacteristics&(SectionCharacteristics.MemExecute|SectionCharacteristics.MemWrite))==(SectionCharacteristics.MemExecute|SectionCharacteristics.MemWrite);
            // The sample is capped at the smallest of the mapped block length, the raw size and 4
            // MiB, so huge or virtual-only sections stay cheap.
            var block=pe.GetSectionData(s.VirtualAddress);var data=block.GetContent(0,Math.Min(block.Length,Math.Min(s.SizeOfRawData,4*1024*1024)));
            // Shannon entropy ranges from 0 to 8 bits per byte. A section of one repeated byte
            // scores 0, and 256 distinct values in equal counts score 8. An empty sample is
            // defined as 0.
            double entropy=data.Length==0?0:data.GroupBy(b=>b).Sum(g=>{double p=(double)g.Count()/data.Length;return -p*Math.Log2(p);});
            f.Add(new("section-rwx","Writable executable section",!rwx,$"Section {SourceScanner.Redact(s.Name)}","Remove simultaneous write/execute permission.","CWE-787","A05:2021"));
            // Above 7.2 the result is null (Unknown) rather than false, since packed or compressed
            // data is not proof of anything.
            f.Add(new("entropy","Section entropy",entropy<=7.2?true:null,$"Section {SourceScanner.Redact(s.Name)}: {entropy:F2} bits/byte on bounded sample","Review compressed/encrypted sections and compare with a trusted build; high entropy alone is inconclusive.","CWE-353","A05:2021"));
        }
        f.AddRange(InspectImports(pe));
        // The manifest result is always appended last, after the import findings.
        f.Add(InspectManifest(pe));return f.ToArray();
    }

    public static Finding InspectManifest(PEReader pe)
    {
        // Parse binary RT_MANIFEST XML directly from the PE resource tree. Do not scan the whole image and never execute the sample.
        bool? pass=null; string evidence="No embedded RT_MANIFEST with requestedExecutionLevel found";
        // A zero RVA or zero size leaves the default result: null with the not-found evidence.
        var dir=pe.PEHeaders.PEHeader!.ResourceTableDirectory;
        if(dir.RelativeVirtualAddress!=0&&dir.Size>0)
        {
            if(dir.Size>4*1024*1024) return new("manifest", "UAC manifest", null,"Resource directory exceeds inspection budget", "Review resources with a dedicated inspector.", "CWE-250","A05:2021");
            // The budget of 256 counts directory entries across the whole walk, so crafted trees
            // with many entries or loops stop early.
            var block=pe.GetSectionData(dir.RelativeVirtualAddress);var bytes=block.GetContent(0,Math.Min(dir.Size,block.Length)).ToArray();int budget=256; // bounded traversal
            void Walk(int offset,int depth)
            {
                // Depths 0, 1 and 2 correspond to resource type, name and language levels; any
                // deeper nesting is rejected as malformed.
                if(depth>2) throw new BadImageFormatException();
                // IMAGE_RESOURCE_DIRECTORY stores the named-entry count at +12 and the ID-entry
                // count at +14. The 8-byte entries start at +16, so the loop covers both kinds.
                int named=U16(offset+12)+U16(offset+14);
                for(int i=0;i<named;i++)
                {
                    if(--budget<0) throw new BadImageFormatException();
                    int entry=checked(offset+16+i*8); uint id=U32(entry), rva=U32(entry+4);
                    // Named entries carry the high bit in their id, so they can never equal 24 or
                    // 1 and are skipped at the first two levels.
                    if(depth==0 && id!=24) continue; // RT_MANIFEST
                    if(depth==1 && id!=1) continue; // manifests commonly use integer resource ID 1
                    // Offsets are relative to the start of the resource directory. A set high bit
                    // marks a subdirectory; otherwise the entry points to a data entry.
                    int child=checked((int)(rva&0x7fffffff));
                    if((rva&0x80000000)!=0) Walk(child,depth+1);
                    else
                    {
                        // The data entry holds an image RVA, not a directory-relative offset, so
                        // the bytes are fetched through GetSectionData.
                        uint dataRva=U32(child),size=U32(child+4);
                        if(size==0||size>65536||dataRva>int.MaxValue) throw new BadImageFormatException();
                        var data=pe.GetSectionData((int)dataRva).GetContent(0,checked((int)size)); // only mapped resource bytes within this PE image
                        // DTDs are prohibited, no resolver is set and characters are capped at
                        // 65,536, so no external entity or oversized expansion is processed.
                        using var ms=new System.IO.MemoryStream(data.ToArray());using var xr=System.Xml.XmlReader.Create(ms,new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=65536});var doc=XDocument.Load(xr);
                        // A root outside the asm.v1 assembly namespace fails this manifest, and
                        // continue moves on to any further entries.
                        var ns="urn:schemas-microsoft-com:asm.v1";var ns3="urn:schemas-microsoft-com:asm.v3"; if(doc.Root?.Name!=XName.Get("assembly",ns)) {pass=false;evidence="Unrecognized assembly manifest namespace";continue;}
                        var exec=doc.Root.Elements(XName.Get("trustInfo",ns3)).Elements(XName.Get("security",ns3)).Elements(XName.Get("requestedPrivileges",ns3)).Elements(XName.Get("requestedExecutionLevel",ns3)).ToArray();
                        // Exactly one asm.v3 requestedExecutionLevel must exist, and no element
                        // with that local name may appear anywhere else in the document.
                        if(exec.Length!=1 || doc.Descendants().Count(e=>e.Name.LocalName=="requestedExecutionLevel")!=1) {pass=false;evidence="Missing or ambiguous execution-level declaration";continue;}var x=exec[0];if(x is null)continue;
                        // A missing uiAccess counts as "false". Any attribute other than level,
                        // uiAccess or namespace declarations fails the check. Once any manifest
                        // has failed, pass stays false even if a later one is well formed.
                        string level=(string?)x.Attribute("level")??"";string ui=(string?)x.Attribute("uiAccess")??"false";bool wellFormed=level is "asInvoker" or "highestAvailable" or "requireAdministrator"&&ui=="false"&&x.Attributes().All(a=>a.IsNamespaceDeclaration||a.Name=="level"||a.Name=="uiAccess");pass=pass==false?false:wellFormed;
                        // The evidence reflects the last manifest inspected.
                        evidence="Embedded requestedExecutionLevel="+level+"; uiAccess="+ui+". Declared elevation is not proof of safe elevated actions.";
                    }
                }
            }
            // Both readers bounds-check against the copied resource bytes and raise
            // BadImageFormatException, which the catch below maps to a failed finding.
            uint U32(int at){ if(at<0||at>bytes.Length-4) throw new BadImageFormatException(); return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at,4));}
            ushort U16(int at){ if(at<0||at>bytes.Length-2) throw new BadImageFormatException(); return System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at,2));}
            // Any malformed structure, overflow, exhausted budget or bad XML sets the result to
            // false rather than leaving it unknown.
            try{Walk(0,0);}catch(Exception ex) when(ex is BadImageFormatException or ArgumentOutOfRangeException or OverflowException or System.Xml.XmlException){pass=false;evidence="Malformed or over-budget manifest resources";}
        }
        return new("manifest","UAC manifest",pass,evidence,"Declare the intended execution level; review elevated actions and reject unexpected uiAccess.","CWE-250","A05:2021");
    }

    /// <summary>
    /// Returns the path of the .wsb file. The output directory must not exist yet, and the binary
    /// is copied as Sample plus its original extension.
    /// </summary>
    public static string Sandbox(string binary,string output)
    {
        binary=Path.GetFullPath(binary);output=Path.GetFullPath(output);if(!File.Exists(binary)||Directory.Exists(output))throw new IOException("Choose a new dedicated export directory.");Directory.CreateDirectory(output);File.Copy(binary,Path.Combine(output,"Sample"+Path.GetExtension(binary)));
        // The monitor snapshots processes, waits 120 seconds, snapshots again, and adds services
        // and HKCU Run values. It writes JSON to the sandbox user's desktop, which stays inside
        // the sandbox because the mapped folder is read-only.
        File.WriteAllText(Path.Combine(output,"Monitor.ps1"),"$ErrorActionPreference='Stop'\n$before=@(Get-Process|Select-Object Id,ProcessName,Path)\nWrite-Host 'Offline isolated review: launch Sample manually only if authorized. Monitoring for 120 seconds.'\nStart-Sleep -Seconds 120\n$after=@(Get-Process|Select-Object Id,ProcessName,Path)\n@{before=$before;after=$after;services=@(Get-Service|Select-Object Name,Status);autoruns=@(Get-ItemProperty 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -ErrorAction SilentlyContinue)}|ConvertTo-Json -Depth 5|Set-Content C:\\Users\\WDAGUtilityAccount\\Desktop\\CyleTix-Behavior.json\n");
        // Networking, clipboard, printer, audio, video and vGPU are disabled. The export folder is
        // mapped read-only at C:\CyleTix\Input, and the monitor script starts at logon.
        var doc=new XDocument(new XElement("Configuration",new XElement("Networking","Disable"),new XElement("ClipboardRedirection","Disable"),new XElement("PrinterRedirection","Disable"),new XElement("AudioInput","Disable"),new XElement("VideoInput","Disable"),new XElement("vGPU","Disable"),new XElement("ProtectedClient","Enable"),new XElement("MappedFolders",new XElement("MappedFolder",new XElement("HostFolder",output),new XElement("SandboxFolder","C:\\CyleTix\\Input"),new XElement("ReadOnly","true"))),new XElement("LogonCommand",new XElement("Command","powershell.exe -NoProfile -ExecutionPolicy Bypass -File C:\\CyleTix\\Input\\Monitor.ps1"))));
        string wsb=Path.Combine(output,"CyleTix-Review.wsb");doc.Save(wsb);
        File.WriteAllText(Path.Combine(output,"PLAN.txt"),"1. Verify sample SHA-256 and publisher.\n2. Open the WSB only on an approved isolated test endpoint.\n3. Confirm networking/clipboard disabled and mapping read-only.\n4. Manually launch Sample inside the sandbox, observe consent/UAC, files, processes, services and autoruns.\n5. Inspect Desktop/CyleTix-Behavior.json inside sandbox; no result is returned to host automatically.\n6. Exercise install/reboot/upgrade/rollback/uninstall in a separate approved VM; Sandbox is disposable and cannot prove reboot lifecycle.\n7. Close Sandbox to discard state. No host execution performed by export.\n");
        return wsb;
    }

    /// <summary>
    /// Reads a NUL-terminated printable-ASCII name at rva, after stepping over skip bytes, and
    /// returns it without the terminator. For bytes 'K','E',0 the result is "KE".
    /// </summary>
    static string ImportName(int rva, int skip, int budget, PEReader pe)
    {
        // The image must contain at least skip+1 bytes from rva onward, so there is room for at
        // least one byte after the skipped prefix.
        if(rva<=0)throw new BadImageFormatException("Import name RVA");var blob=pe.GetSectionData(rva).GetReader();if(blob.RemainingBytes<skip+1)throw new BadImageFormatException("Import name range");blob.Offset+=skip;var b=new List<byte>();
        while(blob.RemainingBytes>0&&b.Count<budget)
        {
            byte ch=blob.ReadByte();if(ch==0)return System.Text.Encoding.ASCII.GetString(b.ToArray());
            // Any byte outside 32–126 rejects the whole name rather than dropping that byte.
            if(!(ch>=32&&ch<=126))throw new BadImageFormatException("Import name encoding");
            b.Add(ch);
        }
        // Reached when budget bytes are read without a NUL or the data ends first. For example,
        // with budget 4, "ABCDE" throws here.
        throw new BadImageFormatException("Unterminated import name");
    }
}
