/*
 * Runs in-process checks of the container scanner, reporting each outcome through the check
 * callback as a label and pass flag. It builds tiny in-memory malware databases, ZIP archives and
 * MIME messages and scans them with PavInnerContentScanner. The inspector tries the test pattern
 * first, then an exact SHA-256 lookup, then the database's additional scans. Each case expects a
 * named hit, no hit, or an InvalidDataException or FormatException for malformed or over-limit
 * input. YARA matching inside an archive entry and Authenticode checks on a signed fixture and on
 * unsigned bytes written under root are covered too.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using CyleTix.Canary;
using CyleTix.Detection;

namespace CyleTix.ModernUI.Engine;

internal static class ContainerSelfTests
{
    internal static void Run(Action<string, bool> check, string root)
    {
        byte[] eicar = TestPattern.Bytes();
        byte[] benign = Encoding.ASCII.GetBytes("CYLETIX_BENIGN_CONTAINER_FIXTURE_" + new string('x', 128));
        var header = new PavHeader("PAV1", "cyletix-pav-multi1", "fixture", "", "", "malware", 2, "", "");
        // Record bytes are laid out by hand: the magic, int32 values at 4 and 8, the 32-byte
        // SHA-256 at 20 and the 16-byte MD5 at 52, ending exactly at 68.
        byte[] records = new byte[68];
        "PMS1"u8.CopyTo(records);
        BinaryPrimitives.WriteInt32LittleEndian(records.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(records.AsSpan(8), 1);
        SHA256.HashData(benign).CopyTo(records, 20);
        MD5.HashData(benign).CopyTo(records, 52);
        var db = new PavMalwareDatabase(header, records);

        string? Inspect(Stream input, string name)
        {
            if (PavInnerContentScanner.IsEicar(input))
                return "EICAR";
            // Rewinds before hashing so the digest covers the whole entry wherever IsEicar left
            // the position.
            input.Position = 0;
            if (db.ContainsSha256(SHA256.HashData(input)))
                return "SHA256";
            return db.ScanAdditional(input, name, true);
        }

        string? Scan(byte[] bytes, string name, Func<Stream, string, string?>? inspect = null)
        {
            using var stream = new MemoryStream(bytes);
            // Starting at position 1 lets the check below tell whether the scanner restored the
            // position it was handed.
            stream.Position = 1;
            string? found = PavInnerContentScanner.Scan(stream, name, inspect ?? new Func<Stream, string, string?>(Inspect));
            check("Container restores input position " + name, stream.Position == 1);
            return found;
        }

        // Passes only if scanning throws one of the two exceptions; any return value, null
        // included, fails the label, and other exceptions propagate out of Run.
        void ExpectIncomplete(string label, byte[] bytes, string name)
        {
            try
            {
                Scan(bytes, name);
                check(label, false);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is FormatException)
            {
                check(label, true);
            }
        }

        check("ZIP EICAR is decoded and detected", Scan(BuildZip("eicar.txt", eicar), "eicar.zip") == "EICAR");
        check("ZIP inner SHA256 reaches exact database", Scan(BuildZip("sample.bin", benign), "sha.zip") == "SHA256");
        // Bypassing Inspect keeps the SHA-256 lookup from answering first, so the same benign
        // record must match through the MD5 path.
        check("ZIP inner MD5 reaches exact database",
            Scan(BuildZip("sample.bin", benign), "md5.zip", (s, n) => db.ScanAdditional(s, n, true)) == "CyleTix.PAV.MD5");

        // A missing executable fixture makes ReadAllBytes throw out of Run.
        byte[] image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "RalleRio.exe"));
        image[48] ^= 1;
        using (var pe = new PEReader(new MemoryStream(image)))
        {
            int entryPoint = pe.PEHeaders.PEHeader!.AddressOfEntryPoint;
            SectionHeader section = pe.PEHeaders.SectionHeaders.First(s =>
                entryPoint >= s.VirtualAddress && entryPoint - s.VirtualAddress < s.SizeOfRawData);
            // File offset = PointerToRawData + (RVA − VirtualAddress); an entry RVA of 0x1200 in a
            // section at 0x1000 with raw pointer 0x400 gives offset 0x600.
            int entryOffset = section.PointerToRawData + entryPoint - section.VirtualAddress;
            // Both buffers are prefilled, so a short image or an entry point near the file end
            // still yields fixed 10240-byte inputs for the checksums.
            byte[] head = Enumerable.Repeat((byte)15, 10240).ToArray();
            byte[] entry = head.ToArray();
            Array.Copy(image, head, Math.Min(image.Length, head.Length));
            Array.Copy(image, entryOffset, entry, 0, Math.Min(image.Length - entryOffset, entry.Length));
            // A 30-byte record: the magic, int32 1 at 12, big-endian checksums of the entry and
            // head buffers at 20 and 24, and the first two entry bytes at 28 and 29.
            byte[] rapidRecord = new byte[30];
            "PMS1"u8.CopyTo(rapidRecord);
            BinaryPrimitives.WriteInt32LittleEndian(rapidRecord.AsSpan(12), 1);
            BinaryPrimitives.WriteUInt32BigEndian(rapidRecord.AsSpan(20), Crc32(entry));
            BinaryPrimitives.WriteUInt32BigEndian(rapidRecord.AsSpan(24), Crc32(head));
            rapidRecord[28] = entry[0];
            rapidRecord[29] = entry[1];
            var rapid = new PavMalwareDatabase(header with { RecordCount = 1 }, rapidRecord);
            check("ZIP inner AVI4 Rapid-PE fixture detected",
                Scan(BuildZip("fixture.exe", image), "rapid.zip", (s, n) => rapid.ScanAdditional(s, n, true)) == "CyleTix.PAV.AVI4.RapidPE");
        }

        // The validity window brackets the current time by one day on each side.
        var rule = new SourceRule("PavArchiveFixture", "first-party inert test", "proprietary",
            DateTimeOffset.UtcNow.AddDays(-1d), DateTimeOffset.UtcNow.AddDays(1d), "approved",
            "rule PavArchiveFixture { strings: $a = \"CYLETIX_BENIGN_CONTAINER_FIXTURE_\" condition: $a }");
        using (var yara = new YaraProvider(new SourceRule[] { rule }, Path.Combine(AppContext.BaseDirectory, "yara-tools"), root, 2000))
        {
            check("ZIP inner compiled YARA fixture detected",
                Scan(BuildZip("fixture.bin", benign), "yara.zip", (s, n) => yara.ScanOpenFile(s).FirstOrDefault()) == "PavArchiveFixture");
        }

        byte[] mime = Encoding.ASCII.GetBytes(
            "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=fixture\r\n\r\n--fixture\r\n" +
            "Content-Type: application/octet-stream; name=eicar.txt\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
            Convert.ToBase64String(eicar) + "\r\n--fixture--\r\n");
        check("MIME base64 EICAR detected", Scan(mime, "eicar.eml") == "EICAR");
        check("MIME raw payload EICAR detected",
            Scan(Encoding.ASCII.GetBytes("Content-Type: text/plain\r\n\r\n").Concat(eicar).ToArray(), "raw.eml") == "EICAR");
        check("Benign ZIP is clean", Scan(BuildZip("benign.txt", Encoding.ASCII.GetBytes("hello")), "clean.zip") == null);
        // 65 entries and a single entry of 16777217 bytes (16 × 1024 × 1024 + 1) must both be
        // rejected instead of returning no hit.
        ExpectIncomplete("65 ZIP entries are incomplete, not clean", BuildZip("empty.txt", Array.Empty<byte>(), 65), "limit.zip");
        ExpectIncomplete("Oversized ZIP entry is incomplete, not clean", BuildZip("large.bin", new byte[16777217]), "limit.zip");
        ExpectIncomplete("Malformed ZIP is incomplete, not clean", new byte[] { 80, 75, 1 }, "broken.zip");
        ExpectIncomplete("Malformed MIME base64 is incomplete, not clean",
            Encoding.ASCII.GetBytes("Content-Transfer-Encoding: base64\r\n\r\nnot-base64!"), "broken.eml");
        // Two archive levels inside the outer one must be searched; three levels below the outer
        // archive must throw.
        check("Double nested ZIP EICAR detected",
            Scan(BuildZip("one.zip", BuildZip("two.zip", BuildZip("eicar.txt", eicar))), "outer.zip") == "EICAR");
        check("Bounded nested clean ZIP passes",
            Scan(BuildZip("nested.zip", BuildZip("clean.txt", Array.Empty<byte>())), "nested.zip") == null);
        ExpectIncomplete("ZIP depth three rejected",
            BuildZip("a.zip", BuildZip("b.zip", BuildZip("c.zip", BuildZip("clean.txt", Array.Empty<byte>())))), "depth.zip");
        // The outer entry plus 64 nested entries make 65 in total, so the nested archive draws on
        // the same entry budget.
        ExpectIncomplete("Nested ZIP shares entry budget",
            BuildZip("a.zip", BuildZip("empty.txt", Array.Empty<byte>(), 64)), "entries.zip");

        // An environment variable can point to another signed file; otherwise the same executable
        // fixture is used.
        string signed = Environment.GetEnvironmentVariable("CYLETIX_SIGNED_GUI_TEST_FIXTURE")
            ?? Path.Combine(AppContext.BaseDirectory, "RalleRio.exe");
        check("Windows trust accepts signed GUI fixture", CyleTix.Updater.AuthenticodeTrust.IsValid(signed));
        // The unsigned file is written under root and overwritten on each run.
        string unsigned = Path.Combine(root, "unsigned-image.bin");
        File.WriteAllBytes(unsigned, benign);
        check("Windows trust rejects unsigned bytes", !CyleTix.Updater.AuthenticodeTrust.IsValid(unsigned));
    }

    /// <summary>
    /// Entry names get an index prefix ("0-a.zip", "1-a.zip") so repeated entries stay distinct.
    /// leaveOpen keeps the buffer readable, and ToArray runs only after disposing the archive has
    /// written its central directory.
    /// </summary>
    internal static byte[] BuildZip(string name, byte[] bytes, int entries = 1)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            for (int i = 0; i < entries; i++)
            {
                using Stream entry = zip.CreateEntry($"{i}-{name}").Open();
                entry.Write(bytes);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Bitwise, least-significant-bit-first checksum with polynomial 0xEDB88320, starting at zero
    /// with no final inversion; callers store it big-endian.
    /// </summary>
    internal static uint Crc32(byte[] bytes)
    {
        uint crc = 0u;
        foreach (byte value in bytes)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ ((crc & 1u) != 0u ? 0xEDB88320u : 0u);
        }
        return crc;
    }
}
