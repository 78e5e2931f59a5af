/*
 * Parses and authorizes commands sent over a named pipe. ReadFrame reads bytes up to a newline,
 * allowing at most 4,096 bytes before the newline, and Decode turns them into strict UTF-8 text
 * with no NUL. A command is then checked either as a legacy four-letter uppercase code or as a
 * lowercase word of up to 32 letters. Authorize lets anyone run a small fixed set of commands; all
 * other commands need an elevated client, detected by impersonating the pipe caller, or the signed
 * first-party flag.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
namespace CyleTix.Ipc;
public static class IpcSecurityPolicy
{
    public const int MaximumFrameBytes = 4096;
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    public static void ValidateLength(int length) { if (length <= 0 || length > MaximumFrameBytes) throw new InvalidDataException("IPC frame bounds"); }
    public static string Decode(byte[] bytes, int length)
    {
        ValidateLength(length);
        if (length > bytes.Length) throw new InvalidDataException("Truncated IPC frame");
        // The strict decoder throws on invalid UTF-8, and the trailing CR is trimmed so
        // CRLF-terminated frames work.
        string value = StrictUtf8.GetString(bytes, 0, length).TrimEnd('\r');
        if (value.IndexOf('\0') >= 0 || value.IndexOf('\n') >= 0) throw new InvalidDataException("IPC header");
        return value;
    }
    public static string? ReadFrame(Stream stream)
    {
        using var raw = new MemoryStream();
        while (true)
        {
            int next = stream.ReadByte();
            // End of stream on an empty buffer is a clean close and returns null; ending mid-frame
            // is an error.
            if (next < 0) return raw.Length == 0 ? null : throw new InvalidDataException("Unterminated IPC frame");
            if (next == '\n') return Decode(raw.ToArray(), checked((int)raw.Length));
            // The check runs before each write, so 4,096 bytes fit and the 4,097th byte without a
            // newline throws.
            if (raw.Length >= MaximumFrameBytes) throw new InvalidDataException("IPC frame too large");
            raw.WriteByte((byte)next);
        }
    }
    public static bool ValidCommand(string? command, bool legacy) =>
        !string.IsNullOrEmpty(command) && (legacy ? command.Length == 4 : command.Length <= 32) && command.All(c => legacy ? c is >= 'A' and <= 'Z' : char.IsAsciiLetterLower(c));
    public static bool Authorize(string? command, bool legacy, bool elevated, bool signedFirstParty = false) =>
        ValidCommand(command, legacy) && ((legacy ? command is "GUST" or "CREQ" or "GSCH" or "ACKN" : command is "ping" or "status" or "version") || elevated || signedFirstParty);
    public static bool IsElevatedClient(NamedPipeServerStream pipe)
    {
        bool elevated = false;
        // Checks the impersonated client's token for SYSTEM or the Administrators role. Any
        // failure to impersonate yields false.
        try { pipe.RunAsClient(new PipeStreamImpersonationWorker(() => { using var t = WindowsIdentity.GetCurrent(); elevated = t.IsSystem || new WindowsPrincipal(t).IsInRole(WindowsBuiltInRole.Administrator); })); }
        catch { return false; }
        return elevated;
    }
}
