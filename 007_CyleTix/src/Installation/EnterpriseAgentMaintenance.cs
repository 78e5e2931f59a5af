/*
 * Pauses a scheduled agent task while its executable is replaced, then puts the task back the way
 * it was. Acquire calls Open, which demands an administrator or SYSTEM caller and checks the shape
 * of the executable path. Open then reaches the Task Scheduler through late-bound COM and, when
 * the task exists, insists on one action pointing at that path, a SYSTEM principal, and a
 * signature pinned to one certificate. Acquire disables and stops the task, waits for any matching
 * process to exit, and records the prior state as "absent", "enabled" or "disabled". Dispose
 * passes that state to Restore, which reopens the task through Open, writes the enabled flag back
 * and reads it again to confirm.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace CyleTix.Installation;

/// <summary>
/// Pauses the Enterprise agent scheduled task around a binary replacement.
/// It disables the task, stops only the process whose exact executable
/// path is verified, and restores the prior enabled state on dispose.
/// </summary>
internal sealed class EnterpriseAgentMaintenance : IDisposable
{
    /// <summary>
    /// The task is looked up only in the scheduler's root folder, never in subfolders.
    /// </summary>
    private const string TaskName = "CyleTix Enterprise Agent";
    /// <summary>
    /// PinnedSignature compares this case-insensitively against the signing certificate's
    /// thumbprint, and a mismatch makes Open throw.
    /// </summary>
    private const string Thumbprint = "5E7BFCB59CE6DB492037815EE3FEFB191A8F49E7";
    private readonly string expectedPath;
    /// <summary>
    /// Holds exactly "absent", "enabled" or "disabled". Restore rejects any other string, so
    /// anything that stores this value must keep the exact spelling.
    /// </summary>
    internal readonly string PriorState;
    /// <summary>
    /// This is set only after Restore returns, so if a Dispose throws, a later Dispose tries the
    /// restore again.
    /// </summary>
    private bool disposed;

    private EnterpriseAgentMaintenance(string path, string state)
    {
        expectedPath = path;
        PriorState = state;
    }

    /// <summary>
    /// The scheduler objects are reached by reflection on COM objects rather than typed interop, so
    /// member names are plain strings and a wrong name fails only at run time.
    /// </summary>
    private static object Call(object value, string name, params object[] args)
        => value.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, value, args)!;

    private static object Get(object value, string name)
        => value.GetType().InvokeMember(name, BindingFlags.GetProperty, null, value, null)!;

    private static void SetEnabled(object task, bool enabled)
        => task.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, task, new object[] { enabled });

    /// <summary>
    /// Drops the runtime callable wrapper completely, so the object must not be used afterwards.
    /// Null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    /// <summary>
    /// InvokeMember wraps failures in TargetInvocationException. Unwrapping to the innermost cause
    /// lets callers compare the HRESULT the scheduler itself returned.
    /// </summary>
    private static int ErrorCode(Exception ex)
    {
        while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
        return Marshal.GetHRForException(ex);
    }

    private static TaskHandle Open(string path)
    {
        using (var durableIdentity = WindowsIdentity.GetCurrent())
        {
            // The caller must be SYSTEM or hold the Administrator role. A non-elevated token fails
            // here, before any path or scheduler work.
            bool durable = durableIdentity.IsSystem || new WindowsPrincipal(durableIdentity).IsInRole(WindowsBuiltInRole.Administrator);
            if (!durable) throw new UnauthorizedAccessException("Enterprise agent maintenance requires elevated setup or SYSTEM");
        }
        path = Path.GetFullPath(path);
        // Only a path ending in the EnterpriseAgent folder and executable name passes. Paths
        // starting with two backslashes are refused even when the suffix matches.
        if (!path.EndsWith(@"\EnterpriseAgent\CyleTix.EnterpriseSlice.exe", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException("Unexpected Enterprise agent executable path");
        }

        // If anything below throws, the outer catch disposes this handle, so partly obtained COM
        // objects are released before the error is rethrown.
        var handle = new TaskHandle();
        try
        {
            handle.Service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
            // Passing Missing for all four arguments connects to the local machine as the current
            // user.
            Call(handle.Service, "Connect", System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
            handle.Folder = Call(handle.Service, "GetFolder", @"\");
            try { handle.Task = Call(handle.Folder, "GetTask", TaskName); }
            catch (Exception ex) when (ErrorCode(ex) == unchecked((int)0x80070002)) { /* legacy absent */ }
            // A null Task means the task does not exist. Acquire maps this to "absent", while
            // Restore treats it as an error.
            if (handle.Task == null) return handle;
            // Fail closed if the old identity's action is not the expected
            // build-time executable. This prevents repurposing the cleanup
            // window into a privileged execution path.
            object definition = null!;
            // These start as null so the finally block releases only the objects obtained before a
            // failure.
            object actions = null!;
            object action = null!;
            object principal = null!;
            try
            {
                definition = Get(handle.Task, "Definition");
                actions = Get(definition, "Actions");
                if (Convert.ToInt32(Get(actions, "Count")) != 1) throw new IOException("Unexpected Enterprise task actions");
                // Scheduler collections are indexed from 1, so item 1 is the single action
                // confirmed by the count check above.
                action = actions.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, actions, new object[] { 1 })!;
                principal = Get(definition, "Principal");
                var accountName = Convert.ToString(Get(principal, "UserId"))!;
                // The principal may be stored as the bare name, the domain-qualified name or the
                // SID, so all three spellings count as SYSTEM.
                bool systemAccount = accountName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
                    || accountName.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
                    || accountName == "S-1-5-18";
                // Both paths go through GetFullPath before the case-insensitive compare, so
                // differently normalized spellings of the same file still match.
                if (!Path.GetFullPath(Convert.ToString(Get(action, "Path"))!).Equals(path, StringComparison.OrdinalIgnoreCase)
                    || !systemAccount)
                    throw new IOException("Unexpected Enterprise task identity");
                // The signature is checked last, only after the action path and the principal have
                // both passed.
                if (!PinnedSignature(path)) throw new IOException("Enterprise task executable publisher is not trusted");
            }
            finally { Release(principal); Release(action); Release(actions); Release(definition); }
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    private static void Stop(object task)
    {
        // The filtered error code is swallowed so that stopping an idle task is not a failure.
        // Every other error propagates to the caller.
        try { Call(task, "Stop", 0); }
        catch (Exception ex) when (ErrorCode(ex) == unchecked((int)0x8004130B)) { /* not running */ }
    }

    /// <summary>
    /// Finds processes by name, then compares each one's full main-module path. Returns true if any
    /// live process runs from exactly the given path.
    /// </summary>
    private static bool OwnedProcessRunning(string path)
    {
        bool running = false;
        foreach (var process in Process.GetProcessesByName("CyleTix.EnterpriseSlice"))
        {
            // Each Process returned by GetProcessesByName is disposed as soon as it has been
            // inspected.
            using (process)
            {
                try
                {
                    if (!process.HasExited
                        && Path.GetFullPath(process.MainModule!.FileName).Equals(path, StringComparison.OrdinalIgnoreCase))
                        running = true;
                }
                catch
                {
                    // If CyleTix cannot prove whether the single process name
                    // belongs to this product, never replace its binary.
                    if (!process.HasExited) throw new IOException("Cannot verify Enterprise agent process identity; no files replaced");
                }
            }
        }
        return running;
    }

    internal static EnterpriseAgentMaintenance Acquire(string path)
    {
        path = Path.GetFullPath(path);
        // The handle is disposed when Acquire returns. The returned object keeps only the path and
        // state string, never live COM objects.
        using (var handle = Open(path))
        {
            if (handle.Task == null) return new EnterpriseAgentMaintenance(path, "absent");
            // The flag is read before disabling so that a failure can write it back and the
            // returned state records what the task was before maintenance.
            bool enabled = Convert.ToBoolean(Get(handle.Task, "Enabled"));
            try
            {
                SetEnabled(handle.Task, false);
                Stop(handle.Task);
                // Polls every 250 ms. For example, a process still alive after 30 seconds makes
                // the next check throw, and the catch below puts the saved enabled flag back.
                var timeout = Stopwatch.StartNew();
                while (OwnedProcessRunning(path))
                {
                    if (timeout.Elapsed > TimeSpan.FromSeconds(30)) throw new IOException("Enterprise agent did not stop; no files replaced");
                    System.Threading.Thread.Sleep(250);
                }
                // Reading the flag back confirms the disable actually took effect before any bytes
                // are replaced.
                if (Convert.ToBoolean(Get(handle.Task, "Enabled"))) throw new IOException("Enterprise agent disabled-state read-back failed");
                return new EnterpriseAgentMaintenance(path, enabled ? "enabled" : "disabled");
            }
            catch (Exception maintenanceFailure)
            {
                // Any failure writes the original flag back. If that write also fails, both errors
                // are wrapped together; otherwise the first error is rethrown unchanged.
                try { SetEnabled(handle.Task, enabled); }
                catch (Exception restoreFailure)
                {
                    throw new IOException("Enterprise agent maintenance and state restoration failed; administrator review required",
                        new AggregateException(maintenanceFailure, restoreFailure));
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Restore works from a path and state string alone. It goes through Open again, so the
    /// elevation, path, principal and signature checks must all pass again at restore time.
    /// </summary>
    internal static void Restore(string path, string state)
    {
        if (state == "absent") return;
        if (state != "enabled" && state != "disabled") throw new IOException("Unknown Enterprise task restore state");
        using (var handle = Open(path))
        {
            if (handle.Task == null) throw new IOException("Enterprise task disappeared before its enabled state was restored");
            bool wasEnabled = state == "enabled";
            SetEnabled(handle.Task, wasEnabled);
            // A task that was disabled before maintenance is also stopped, so it ends both
            // disabled and not running. An enabled task is left for the scheduler to start.
            if (!wasEnabled) Stop(handle.Task);
            if (Convert.ToBoolean(Get(handle.Task, "Enabled")) != wasEnabled) throw new IOException("Enterprise task enabled-state restoration read-back failed");
        }
    }

    public void Dispose()
    {
        // Once a Restore has completed, repeat calls do nothing.
        if (disposed) return;
        // Byte copying is outside this object. Restore unconditionally after
        // the binary operation succeeds, fails, or rolls back.
        Restore(expectedPath, PriorState);
        disposed = true;
    }

    /// <summary>
    /// Mirrors the native file-info structure WinVerifyTrust reads. With sequential layout, the
    /// field order and types must stay exactly as declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }

    /// <summary>
    /// Passed to WinVerifyTrust by reference. It points at the unmanaged copy of TrustFile and
    /// carries the options set in PinnedSignature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallback;
        public IntPtr SipClient;
        public uint UI;
        public uint Revocation;
        public uint Choice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State;
        public IntPtr Url;
        public uint Flags;
        public uint Context;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Verifies the executable's Authenticode signature with WinVerifyTrust
    /// and requires its signing certificate to match the pinned thumbprint.
    /// </summary>
    private static bool PinnedSignature(string path)
    {
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        // Size is filled from the marshalled size of the structure, which the native API uses to
        // interpret it.
        var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
        IntPtr fileMemory = IntPtr.Zero;
        TrustData data = new TrustData();
        // Any exception, from marshalling or from reading the certificate, becomes false, which
        // Open reports as an untrusted publisher.
        try
        {
            // The file structure is copied into unmanaged memory because TrustData refers to it
            // only by pointer. The path string is marshalled as its own native allocation.
            fileMemory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file, fileMemory, false);
            data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UI = 2, Choice = 1, File = fileMemory, StateAction = 1, Flags = 0x00001000 }; // no UI + cache-only revocation to keep maintenance bounded
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // Any nonzero result means the signature did not verify, and the thumbprint is then
            // never checked.
            if (result != 0) return false;

            // Even after verification succeeds, a file validly signed with a different certificate
            // still returns false here.
            using (var certificate = X509Certificate.CreateFromSignedFile(path))
            using (var typed = new X509Certificate2(certificate))
                return typed.Thumbprint.Equals(Thumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
        finally
        {
            // Cleanup runs only if the unmanaged block was allocated. The second call, with the
            // changed StateAction, closes the verification state the first call kept.
            if (fileMemory != IntPtr.Zero)
            {
                data.StateAction = 2;
                try { WinVerifyTrust(new IntPtr(-1), ref action, ref data); } catch { }
                // DestroyStructure frees the native path string before the block itself is freed.
                Marshal.DestroyStructure(fileMemory, typeof(TrustFile));
                Marshal.FreeHGlobal(fileMemory);
            }
        }
    }

    /// <summary>
    /// Releases the objects in reverse order of creation: task, folder, then service. Nulling the
    /// fields makes a second Dispose do nothing.
    /// </summary>
    private sealed class TaskHandle : IDisposable
    {
        internal object? Service, Folder, Task;
        public void Dispose()
        {
            Release(Task); Release(Folder); Release(Service);
            Task = Folder = Service = null;
        }
    }
}
