/*
 * Pauses and restores the scheduled task that runs the Enterprise agent executable, using
 * late-bound calls on the Task Scheduler COM service. Open requires an elevated or SYSTEM caller
 * and an expected executable path. When the task exists, it must have exactly one action pointing
 * at that path, run as SYSTEM, and name a file that passes signature verification with the pinned
 * thumbprint. Acquire disables and stops the task, waits for the agent process to exit, and
 * records the prior state. Restore, which Dispose also calls, reopens the task, applies that state
 * again and reads it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace CyleTix.Installation {
    sealed class EnterpriseAgentMaintenance : IDisposable {
        const string TaskName = "CyleTix Enterprise Agent";
        /// <summary>
        /// Compared, ignoring case, with the leaf signer certificate's thumbprint in
        /// PinnedSignature.
        /// </summary>
        const string Thumbprint = "5E7BFCB59CE6DB492037815EE3FEFB191A8F49E7";
        readonly string expectedPath;
        /// <summary>
        /// Always "absent", "enabled" or "disabled", the only values Restore accepts.
        /// </summary>
        internal readonly string PriorState;
        /// <summary>
        /// Set only after Restore succeeds, so a Dispose whose restore failed can be called again.
        /// </summary>
        bool disposed;
        EnterpriseAgentMaintenance(string path, string state) {
            expectedPath = path; PriorState = state;
        }
        /// <summary>
        /// Call, Get and SetEnabled reach COM members through reflection; errors from the callee
        /// can arrive wrapped in TargetInvocationException, which ErrorCode unwraps.
        /// </summary>
        static object Call(object value, string name, params object[] args) {
            return value.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null,
                value, args);
        }
        static object Get(object value, string name) {
            return value.GetType().InvokeMember(name, BindingFlags.GetProperty, null, value,
                new object[] { });
        }
        static void SetEnabled(object task, bool enabled) {
            task.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, task,
                new object[] { enabled });
        }
        /// <summary>
        /// Releases every runtime reference to a COM object at once; null and non-COM values are
        /// ignored.
        /// </summary>
        static void Release(object value) {
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
        /// <summary>
        /// A TargetInvocationException wrapping a COMException returns that COMException's HRESULT;
        /// nested wrappers are peeled off one by one.
        /// </summary>
        static int ErrorCode(Exception ex) {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return Marshal.GetHRForException(ex);
        }
        static TaskHandle Open(string path) {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
                if (!id.IsSystem && !new WindowsPrincipal(id).IsInRole(
                        WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException(
                        "Enterprise agent maintenance requires elevated setup or SYSTEM");
            }
            // Both this check and the later action comparison use the normalized full path.
            path = Path.GetFullPath(path);
            // Only a local, non-UNC path ending in EnterpriseAgent\CyleTix.EnterpriseSlice.exe is
            // accepted.
            if (!path.EndsWith("\\EnterpriseAgent\\CyleTix.EnterpriseSlice.exe",
                    StringComparison.OrdinalIgnoreCase) || path.StartsWith("\\\\",
                    StringComparison.Ordinal))
                throw new IOException("Unexpected Enterprise agent executable path");
            TaskHandle handle = new TaskHandle();
            try {
                // Connect with all arguments missing uses its defaults, and GetFolder("\\") opens
                // the root task folder where the task is looked up.
                handle.Service = Activator.CreateInstance(
                    Type.GetTypeFromProgID("Schedule.Service", true));
                Call(handle.Service, "Connect", Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing);
                handle.Folder = Call(handle.Service, "GetFolder", "\\");
                try {
                    // A not-found error leaves Task null, and the caller treats that as "no task";
                    // every other error propagates.
                    handle.Task = Call(handle.Folder, "GetTask", TaskName);
                }
                catch (Exception ex) {
                    // Windows maps ERROR_FILE_NOT_FOUND to this HRESULT.
                    if (ErrorCode(ex) != -2147024894) throw;
                }
                if (handle.Task == null) return handle;
                // The locals start as null, so the finally block releases only the objects
                // actually obtained.
                object definition = null, actions = null, action = null, principal = null;
                try {
                    definition = Get(handle.Task, "Definition");
                    actions = Get(definition, "Actions");
                    // Exactly one action is required; that action is then read at index 1.
                    if (Convert.ToInt32(Get(actions, "Count")) != 1)
                        throw new IOException("Unexpected Enterprise task actions");
                    action = actions.GetType().InvokeMember("Item", BindingFlags.GetProperty,
                        null, actions, new object[] { 1 });
                    principal = Get(definition, "Principal");
                    string activeUser = Convert.ToString(Get(principal, "UserId"));
                    // The action's path is normalized and compared, ignoring case, with the
                    // approved path. The principal must be SYSTEM under one of three accepted
                    // spellings, so "LocalService" throws.
                    if (!string.Equals(Path.GetFullPath(
                            Convert.ToString(Get(action, "Path"))), path,
                            StringComparison.OrdinalIgnoreCase)
                        || (!string.Equals(activeUser, "SYSTEM",
                                StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(activeUser, "NT AUTHORITY\\SYSTEM",
                                StringComparison.OrdinalIgnoreCase)
                            && activeUser != "S-1-5-18"))
                        throw new IOException("Unexpected Enterprise task identity");
                    // The signature is checked only after the task's action and identity match.
                    if (!PinnedSignature(path)) throw new IOException(
                        "Enterprise task executable publisher is not trusted");
                }
                finally {
                    Release(principal); Release(action); Release(actions); Release(definition);
                }
                return handle;
            }
            catch {
                // Releases whatever COM objects the handle already holds before rethrowing.
                handle.Dispose(); throw;
            }
        }
        /// <summary>
        /// The zero argument is passed through to the task's Stop method.
        /// </summary>
        static void Stop(object task) {
            try {
                Call(task, "Stop", 0);
            }
            catch (Exception ex) {
                // Windows maps SCHED_E_TASK_NOT_RUNNING to this HRESULT.
                if (ErrorCode(ex) != -2147216629) throw;
            }
        }
        static bool OwnedProcessRunning(string path) {
            bool found = false;
            // Candidates are found by process name and then confirmed by their main module path;
            // each Process object is disposed after it is checked.
            foreach (Process candidate in Process.GetProcessesByName(
                    "CyleTix.EnterpriseSlice")) {
                using (candidate) {
                    try {
                        if (!candidate.HasExited && string.Equals(Path.GetFullPath(
                                candidate.MainModule.FileName), path,
                                StringComparison.OrdinalIgnoreCase)) found = true;
                    }
                    catch {
                        // If a live process cannot be proved unowned, replacement must not run.
                        if (!candidate.HasExited) throw new IOException(
                            "Cannot verify Enterprise agent process identity; no files replaced");
                    }
                }
            }
            return found;
        }
        /// <summary>
        /// Throws if the agent is still running after 30 seconds or the disabled state does not
        /// read back. Either way the task's original enabled value is put back first.
        /// </summary>
        internal static EnterpriseAgentMaintenance Acquire(string path) {
            path = Path.GetFullPath(path);
            using (TaskHandle current = Open(path)) {
                if (current.Task == null)
                    return new EnterpriseAgentMaintenance(path, "absent");
                // The enabled value is read before anything changes, so PriorState reflects the
                // task as it was found.
                bool wasEnabled = Convert.ToBoolean(Get(current.Task, "Enabled"));
                try {
                    // Disabling first keeps the task's triggers from starting it again while the
                    // running instance is stopped and awaited.
                    SetEnabled(current.Task, false); Stop(current.Task);
                    // Polls every 250 ms, so about 120 checks happen before the 30-second limit
                    // throws.
                    Stopwatch timer = Stopwatch.StartNew();
                    while (OwnedProcessRunning(path)) {
                        if (timer.Elapsed > TimeSpan.FromSeconds(30))
                            throw new IOException(
                                "Enterprise agent did not stop; no files replaced");
                        Thread.Sleep(250);
                    }
                    // A read-back that still shows the task enabled counts as failure.
                    if (Convert.ToBoolean(Get(current.Task, "Enabled")))
                        throw new IOException("Enterprise agent disabled-state read-back failed");
                    // The TaskHandle is released when this using block ends; a later Restore opens
                    // a new one and repeats every identity check.
                    return new EnterpriseAgentMaintenance(path,
                        wasEnabled ? "enabled" : "disabled");
                }
                catch (Exception ex) {
                    // If restoring the original value also fails, both exceptions are wrapped
                    // together so neither is lost.
                    try { SetEnabled(current.Task, wasEnabled); }
                    catch (Exception restore) {
                        throw new IOException(
                            "Enterprise agent maintenance and state restoration failed; " +
                            "administrator review required", new AggregateException(
                                new Exception[] { ex, restore }));
                    }
                    // After a successful restore, the original exception is rethrown unchanged.
                    throw;
                }
            }
        }
        internal static void Restore(string path, string state) {
            // "absent" means no task was found during Acquire, so there is nothing to restore.
            if (state == "absent") return;
            // An unknown state is rejected before any COM object is opened.
            if (state != "enabled" && state != "disabled")
                throw new IOException("Unknown Enterprise task restore state");
            using (TaskHandle current = Open(path)) {
                if (current.Task == null) throw new IOException(
                    "Enterprise task disappeared before its enabled state was restored");
                bool desired = state == "enabled";
                SetEnabled(current.Task, desired);
                // A task restored as disabled must not keep running.
                if (!desired) Stop(current.Task);
                // The value is read back after it is set and after any stop, so a write that did
                // not hold throws.
                if (Convert.ToBoolean(Get(current.Task, "Enabled")) != desired)
                    throw new IOException("Enterprise task enabled-state restoration read-back failed");
            }
        }
        public void Dispose() {
            if (!disposed) { Restore(expectedPath, PriorState); disposed = true; }
        }
        /// <summary>
        /// The path is marshalled as LPWStr, so StructureToPtr allocates a native string that
        /// DestroyStructure frees later.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path;
            public IntPtr Handle; public IntPtr Subject; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustData { public uint Size; public IntPtr PolicyCallback;
            public IntPtr SipClient; public uint UI; public uint Revocation;
            public uint Choice; public IntPtr File; public uint StateAction;
            public IntPtr State; public IntPtr Url; public uint Flags;
            public uint Context; public IntPtr SignatureSettings; }
        [DllImport("wintrust.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action,
            ref TrustData data);
        /// <summary>
        /// Returns false on any exception, on a nonzero WinVerifyTrust result, or on a thumbprint
        /// mismatch. It returns true only when both checks pass.
        /// </summary>
        static bool PinnedSignature(string path) {
            IntPtr pointer = IntPtr.Zero; Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            TrustData data = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)), UI = 2, Choice = 1, StateAction = 1,
                Flags = 0x00001000 };
            try {
                TrustFile file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
                    Path = path };
                // The native copy of TrustFile is what data.File points to during both
                // WinVerifyTrust calls.
                pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
                Marshal.StructureToPtr(file, pointer, false); data.File = pointer;
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
                // The leaf certificate taken from the signed file is the only one compared; chain
                // certificates are not read.
                using (X509Certificate leaf = X509Certificate.CreateFromSignedFile(path))
                using (X509Certificate2 cert = new X509Certificate2(leaf))
                    return string.Equals(cert.Thumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
            finally {
                // When the native block was allocated, the finally block always makes the second
                // call with StateAction changed to 2, even after a failed check. It then frees the
                // block.
                if (pointer != IntPtr.Zero) {
                    data.StateAction = 2;
                    try { WinVerifyTrust(new IntPtr(-1), ref action, ref data); } catch { }
                    Marshal.DestroyStructure(pointer, typeof(TrustFile));
                    Marshal.FreeHGlobal(pointer);
                }
            }
        }
        /// <summary>
        /// Dispose releases the task, then the folder, then the service, and nulls all three, so a
        /// second Dispose does nothing.
        /// </summary>
        sealed class TaskHandle : IDisposable {
            internal object Service, Folder, Task;
            public void Dispose() {
                Release(Task); Release(Folder); Release(Service);
                Task = Folder = Service = null;
            }
        }
    }
}
