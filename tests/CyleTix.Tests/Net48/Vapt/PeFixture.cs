using System.IO;
using System.Text;

namespace CyleTix.Tests.Vapt;

/// <summary>
/// Writes a minimal 32-bit PE: one .idata section importing KERNEL32.dll!CreateRemoteThread and GetProcAddress
/// and msvcrt.dll!<paramref name="crtImport"/> by name, with the given DllCharacteristics.
/// </summary>
static class PeFixture
{
    internal static byte[] Build(ushort dllCharacteristics, string crtImport = "strcpy")
    {
        var image = new byte[0x400]; var w = new BinaryWriter(new MemoryStream(image));
        void At(int offset) => w.Seek(offset, SeekOrigin.Begin);
        void Ascii(int offset, string text) { At(offset); w.Write(Encoding.GetEncoding(28591).GetBytes(text + "\0")); }
        At(0); w.Write((ushort)0x5A4D); At(0x3C); w.Write(0x80);
        At(0x80); w.Write(0x00004550u);
        // COFF header: i386, one section, a 224-byte optional header, executable image.
        w.Write((ushort)0x14C); w.Write((ushort)1); w.Write(0); w.Write(0); w.Write(0); w.Write((ushort)0xE0); w.Write((ushort)0x0102);
        // Optional header (PE32).
        w.Write((ushort)0x10B); w.Write((byte)14); w.Write((byte)0); w.Write(0); w.Write(0x200); w.Write(0); w.Write(0); w.Write(0x1000); w.Write(0x1000);
        w.Write(0x400000); w.Write(0x1000); w.Write(0x200); w.Write((ushort)6); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)6); w.Write((ushort)0); w.Write(0);
        w.Write(0x2000); w.Write(0x200); w.Write(0); w.Write((ushort)3); w.Write(dllCharacteristics);
        w.Write(0x100000); w.Write(0x1000); w.Write(0x100000); w.Write(0x1000); w.Write(0); w.Write(16);
        for (int i = 0; i < 16; i++) { w.Write(i == 1 ? 0x1000 : 0); w.Write(i == 1 ? 60 : 0); }
        // Section header: .idata at RVA 0x1000, file offset 0x200, readable and writable data.
        Ascii(0x178, ".idata"); At(0x180); w.Write(0x200); w.Write(0x1000); w.Write(0x200); w.Write(0x200); w.Write(0); w.Write(0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0xC0000040u);
        // Section data: file offset = RVA - 0x1000 + 0x200.
        int F(int rva) => rva - 0x1000 + 0x200;
        At(F(0x1000)); w.Write(0x1040); w.Write(0); w.Write(0); w.Write(0x1080); w.Write(0x1060);
        w.Write(0x1050); w.Write(0); w.Write(0); w.Write(0x1090); w.Write(0x1070);
        foreach (var table in new[] { 0x1040, 0x1060 }) { At(F(table)); w.Write(0x10A0); w.Write(0x10C0); w.Write(0); }
        foreach (var table in new[] { 0x1050, 0x1070 }) { At(F(table)); w.Write(0x10E0); w.Write(0); }
        Ascii(F(0x1080), "KERNEL32.dll"); Ascii(F(0x1090), "msvcrt.dll");
        Ascii(F(0x10A2), "CreateRemoteThread"); Ascii(F(0x10C2), "GetProcAddress"); Ascii(F(0x10E2), crtImport);
        w.Flush(); return image;
    }
}
