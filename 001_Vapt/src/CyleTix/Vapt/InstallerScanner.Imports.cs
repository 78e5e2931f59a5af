using System.Reflection.PortableExecutable;

namespace CyleTix.Vapt;

public static partial class InstallerScanner
{
    // Imports that together let a process write into and run code in another process.
    static readonly string[] InjectionImports = { "VirtualAllocEx", "WriteProcessMemory", "CreateRemoteThread", "CreateRemoteThreadEx", "NtCreateThreadEx", "RtlCreateUserThread", "QueueUserAPC", "SetThreadContext", "NtUnmapViewOfSection", "ZwUnmapViewOfSection", "SetWindowsHookExA", "SetWindowsHookExW" };
    // CRT string functions without a destination bound.
    static readonly string[] BannedImports = { "strcpy", "strcat", "sprintf", "vsprintf", "gets", "wcscpy", "wcscat", "swprintf", "lstrcpyA", "lstrcpyW", "lstrcatA", "lstrcatW", "StrCpyA", "StrCpyW", "StrCatA", "StrCatW" };

    public static IEnumerable<Finding> InspectImports(PEReader pe)
    {
        // Walk the import directory read-only: descriptors, then each module's lookup table. Every name goes
        // through ImportName, and the counts are bounded like the resource walk in InspectManifest.
        var dir = pe.PEHeaders.PEHeader!.ImportTableDirectory; var names = new List<string>(); var modules = new List<string>();
        string evidence; bool? pass = null;
        if (dir.RelativeVirtualAddress == 0 || dir.Size == 0) evidence = "No native import table";
        else
        {
            try
            {
                bool pe64 = pe.PEHeaders.PEHeader.Magic == PEMagic.PE32Plus; int budget = 4096;
                var descriptors = pe.GetSectionData(dir.RelativeVirtualAddress).GetReader();
                // An import descriptor is 20 bytes: lookup table RVA, time stamp, forwarder chain, name RVA and
                // address table RVA; an all-zero descriptor ends the list.
                for (int i = 0; ; i++)
                {
                    if (i >= 256 || descriptors.RemainingBytes < 20) throw new BadImageFormatException("Import descriptors");
                    int lookup = descriptors.ReadInt32(); descriptors.ReadInt32(); descriptors.ReadInt32(); int name = descriptors.ReadInt32(); int address = descriptors.ReadInt32();
                    if (lookup == 0 && name == 0 && address == 0) break;
                    modules.Add(ImportName(name, 0, 256, pe));
                    // Some linkers leave the lookup table out; the address table holds the same entries on disk.
                    var thunks = pe.GetSectionData(lookup != 0 ? lookup : address).GetReader();
                    while (true)
                    {
                        if (--budget < 0 || thunks.RemainingBytes < (pe64 ? 8 : 4)) throw new BadImageFormatException("Import lookup table");
                        ulong thunk = pe64 ? thunks.ReadUInt64() : thunks.ReadUInt32();
                        if (thunk == 0) break;
                        // The high bit marks an import by ordinal, which carries no name; otherwise the low 31 bits
                        // are the RVA of a hint/name entry, whose 2-byte hint is skipped.
                        if ((thunk & (pe64 ? 0x8000000000000000UL : 0x80000000UL)) != 0) continue;
                        names.Add(ImportName(checked((int)(thunk & 0x7fffffff)), 2, 512, pe));
                    }
                }
                pass = true; evidence = $"{modules.Count} modules, {names.Count} named imports inspected";
            }
            catch (Exception ex) when (ex is BadImageFormatException or ArgumentOutOfRangeException or OverflowException)
            {
                return [new("imports", "Import table", false, "Malformed or over-budget import table", "Obtain a trusted intact binary.", "CWE-20", "A05:2021")];
            }
        }
        // Injection imports are a review signal like high entropy, so they give Unknown rather than a failure;
        // an unbounded CRT string function is a defect in the binary itself.
        var injection = names.Intersect(InjectionImports, StringComparer.Ordinal).ToArray(); var banned = names.Intersect(BannedImports, StringComparer.Ordinal).ToArray();
        return
        [
            new("imports-injection", "Process injection imports", pass is null ? null : injection.Length == 0 ? true : null, injection.Length == 0 ? evidence : "Imports " + string.Join(", ", injection), "Confirm why the binary writes into or starts threads in other processes; compare with a trusted build.", "CWE-506", "A08:2021"),
            new("imports-banned", "Unbounded CRT string functions", pass is null ? null : banned.Length == 0, banned.Length == 0 ? evidence : "Imports " + string.Join(", ", banned), "Replace with bounded functions (strcpy_s, StringCchCopy) and rebuild.", "CWE-676", "A06:2021")
        ];
    }
}
