/*
 * Runs a process either as a guardian for an owner process, as a supervisor that the guardian
 * launches, or, for any other argument shape, through CairnAtomicGuardian.Main. The guardian reads
 * a 32-byte secret from standard input and proves itself to the owner over a pipe with an HMAC
 * handshake. It then takes a time budget, stages a run, and starts a copy of this executable as
 * the supervisor on a second pipe. The supervisor checks that the guardian is its parent, runs a
 * PowerShell worker inside a job, and reports a 17-byte terminal frame. The guardian turns that
 * report into a 14-byte publication, which the owner must acknowledge with a SHA-256 hash of the
 * exact frame. In each process, the Watch thread shares the static deadline fields with the main
 * thread and kills this process when the hard deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

public static class CairnAtomicLauncher {
    public static int Main(string[] arguments) {
        // The mode depends on both the argument count and the first word, so a "guardian" call
        // with the wrong count falls through to CairnAtomicGuardian.Main instead of failing here.
        if (arguments.Length == 7 && arguments[0] == "guardian") return CairnAtomicSession.GuardianMain(arguments);
        if (arguments.Length == 9 && arguments[0] == "supervisor") return CairnAtomicSession.SupervisorMain(arguments);
        return CairnAtomicGuardian.Main(arguments);
    }
}

/// <summary>
/// All state is static and shared, within one process, by the main thread, the Watch thread and the
/// relay callbacks.
/// </summary>
public static class CairnAtomicSession {
    /// <summary>
    /// Must equal the third argument in both modes, and it is mixed into every proof transcript, so
    /// both sides must agree on it.
    /// </summary>
    const string Protocol = "cairn-atomic-1";
    static readonly string WorkerProgram = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
    const string WorkerArguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File";
    /// <summary>
    /// watchUntil is the hard deadline: once it passes, Watch kills this whole process. It starts
    /// at 0, so Arm must run before Watch starts, or Watch would die at once. softUntil only kills
    /// the supervisor child; long.MaxValue means disarmed.
    /// </summary>
    static long watchUntil, softUntil = long.MaxValue;
    static readonly object supervisorLock = new object();
    /// <summary>
    /// Set when a supervisor could not be seen to exit; it makes Failure return 2 and stops the
    /// final staged-run removal.
    /// </summary>
    static bool supervisorUnconfirmed;
    /// <summary>
    /// cleanupOnOwnerLoss lets Watch survive the owner's exit once a budget is bound;
    /// supervisorKilled marks a soft-deadline kill, so a broken relay counts as a kill; ownerLost
    /// stops Arm from pushing the deadline later.
    /// </summary>
    static volatile bool cleanupOnOwnerLoss, supervisorKilled, ownerLost;
    /// <summary>
    /// Copies of the bound run deadline and grace, read by Watch to size the cleanup window after
    /// the owner is lost.
    /// </summary>
    static long runUntilShared, graceShared;
    /// <summary>
    /// never is never signaled and replaces the owner handle once the owner has exited; stopped is
    /// set on success to end Watch.
    /// </summary>
    static readonly ManualResetEvent never = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
    static readonly AutoResetEvent changed = new AutoResetEvent(false);
    /// <summary>
    /// runningSupervisor is guarded by supervisorLock; owner is the process being watched: the
    /// owner in guardian mode, the guardian in supervisor mode.
    /// </summary>
    static IntPtr runningSupervisor, owner;
    [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForMultipleObjects(uint count,IntPtr[] handles,bool all,uint milliseconds);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(IntPtr process,uint code);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientProcessId(IntPtr pipe,out uint pid);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeServerProcessId(IntPtr pipe,out uint pid);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr CreateNamedPipeW(string name,uint openMode,uint pipeMode,uint maxInstances,uint outBuffer,uint inBuffer,uint timeout,ref SecurityAttributes security);
    [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
    struct SecurityAttributes { public int Length; public IntPtr Descriptor; public bool Inherit; }
    static void KillSupervisor() {
        // Holding the lock means RunSupervisor cannot clear and close the handle between the check
        // and the TerminateProcess call.
        lock (supervisorLock) { if (runningSupervisor != IntPtr.Zero) TerminateProcess(runningSupervisor, 1); }
    }
    static void Die(uint code) {
        // Ends the process at once, without running finally blocks or disposing anything.
        TerminateProcess(GetCurrentProcess(), code);
    }
    /// <summary>
    /// Compare-and-swap loop that stores a new hard deadline, earlier or later, unless the owner is
    /// lost. After that, it can only move the deadline earlier: with current 5000, until 7000 is
    /// ignored and until 3000 is stored. Watch is woken so it re-reads the deadline.
    /// </summary>
    static void Arm(long until) {
        long current;
        do {
            current = Interlocked.Read(ref watchUntil);
            if (ownerLost && until > current) return;
        } while (Interlocked.CompareExchange(ref watchUntil, until, current) != current);
        changed.Set();
    }
    static void Watch() {
        // Wait result index 0 is the owner, 1 is stopped and 2 is changed. Index 2 only makes the
        // loop re-read the deadlines.
        IntPtr[] handles = { owner, stopped.SafeWaitHandle.DangerousGetHandle(), changed.SafeWaitHandle.DangerousGetHandle() };
        while (true) {
            long now = CairnAtomicGuardian.Now, current = Interlocked.Read(ref watchUntil), soft = Interlocked.Read(ref softUntil);
            // Hard deadline reached: the whole process is killed.
            if (now >= current) Die(1);
            if (now >= soft) {
                // The soft deadline is disarmed before the kill, so the supervisor is killed only
                // once; supervisorKilled is set first so RunSupervisor sees the kill when its
                // relay fails.
                Interlocked.Exchange(ref softUntil, long.MaxValue); supervisorKilled = true; KillSupervisor();
            } else {
                // Sleeps until the earlier of the two deadlines. A timeout simply loops back, and
                // the deadline checks above then fire.
                uint signaled = WaitForMultipleObjects(3, handles, false, CairnAtomicGuardian.RemainingAt(Math.Min(current, soft), now));
                // 0 means the owner exited, and uint.MaxValue means the wait failed. A failed wait
                // always kills this process; the owner's exit does so only before
                // cleanupOnOwnerLoss is set.
                if (signaled == 0 || signaled == uint.MaxValue) {
                    if (signaled != 0 || !cleanupOnOwnerLoss) Die(1);
                    ownerLost = true; handles[0] = never.SafeWaitHandle.DangerousGetHandle();
                    // Since ownerLost is already true, this can only shorten the deadline, to the
                    // cleanup window computed from the shared budget.
                    Arm(Math.Min(current, CairnBudget.CleanupUntil(CairnAtomicGuardian.Now, Interlocked.Read(ref runUntilShared), Interlocked.Read(ref graceShared))));
                    KillSupervisor();
                }
                if (signaled == 1) return;
            }
        }
    }
    /// <summary>
    /// ORs together the XOR of every byte pair, so the running time does not depend on where the
    /// first mismatch is; only a length mismatch returns early.
    /// </summary>
    static bool Constant(byte[] left, byte[] right) {
        if (left.Length != right.Length) return false; int difference = 0;
        for (int index = 0; index < left.Length; index++) difference |= left[index] ^ right[index];
        return difference == 0;
    }
    /// <summary>
    /// Writes a 4-byte length before each value, so adjacent fields cannot shift into one another.
    /// </summary>
    static void Field(MemoryStream transcript, byte[] value) {
        byte[] length = new byte[4]; CairnFrame.PutU32(length, 0, (uint)value.Length);
        transcript.Write(length, 0, 4); transcript.Write(value, 0, value.Length);
    }
    /// <summary>
    /// 12 bytes: the pid at offset 0 and the birth value at offset 4.
    /// </summary>
    static byte[] Identity(uint pid, ulong birth) { byte[] bytes = new byte[12]; CairnFrame.PutU32(bytes, 0, pid); CairnFrame.PutU64(bytes, 4, birth); return bytes; }
    /// <summary>
    /// HMAC-SHA256, keyed by the shared secret, over a transcript that binds role, protocol, run,
    /// both process identities, the start time and both challenges. The role label makes the client
    /// and server proofs differ, so one side cannot echo the other's proof.
    /// </summary>
    static byte[] Proof(string role, byte[] secret, string run, uint ownerPid, ulong ownerBirth,
        uint guardianPid, ulong guardianBirth, ulong origin, byte[] serverChallenge, byte[] clientChallenge) {
        MemoryStream transcript = new MemoryStream();
        Field(transcript, Encoding.ASCII.GetBytes("cairn-atomic-owner-" + role + "-v1"));
        Field(transcript, Encoding.UTF8.GetBytes(Protocol));
        Field(transcript, Encoding.ASCII.GetBytes(run));
        Field(transcript, Identity(ownerPid, ownerBirth));
        Field(transcript, Identity(guardianPid, guardianBirth));
        byte[] originBytes = new byte[8]; CairnFrame.PutU64(originBytes, 0, origin);
        Field(transcript, originBytes); Field(transcript, serverChallenge); Field(transcript, clientChallenge);
        using (HMACSHA256 mac = new HMACSHA256(secret)) return mac.ComputeHash(transcript.ToArray());
    }
    static ulong Birth(IntPtr process) { return ulong.Parse(CairnAtomicGuardian.Birth(process), CultureInfo.InvariantCulture); }
    /// <summary>
    /// The event must be newly created: if any process already holds the name, this throws.
    /// </summary>
    static EventWaitHandle NewEvent(string run, string kind) {
        bool created;
        EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\" + run + "-" + kind, out created);
        if (!created) { handle.Dispose(); throw new Exception("named " + kind + " event already exists"); }
        return handle;
    }
    static int Failure() { return supervisorUnconfirmed ? 2 : 1; }
    sealed class PipeRefused : Exception { public PipeRefused(string message) : base(message) {} }
    sealed class SupervisorOutcome {
        public bool Clean;
        public bool Exited;
        public bool Killed;
        public byte Flags;
        public uint WorkerExit;
        public long CleanupUntil;
    }
    /// <summary>
    /// Creates the pipe through CreateNamedPipeW so it can ask for the first instance with a single
    /// allowed instance. If any process already holds the name, creation fails with PipeRefused.
    /// </summary>
    static NamedPipeServerStream FirstInstance(string name, PipeSecurity security, bool asynchronous) {
        byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
        // The unmanaged copy of the descriptor is needed only during the create call and is freed
        // in finally.
        IntPtr memory = Marshal.AllocHGlobal(descriptor.Length);
        try {
            Marshal.Copy(descriptor, 0, memory, descriptor.Length);
            SecurityAttributes attributes = new SecurityAttributes();
            attributes.Length = Marshal.SizeOf(typeof(SecurityAttributes));
            attributes.Descriptor = memory;
            IntPtr handle = CreateNamedPipeW(@"\\.\pipe\" + name, 0x00080003u | (asynchronous ? 0x40000000u : 0u),
                8u, 1, 65536u, 65536u, 0, ref attributes);
            if (handle == new IntPtr(-1)) throw new PipeRefused("pipe " + name + " could not be created as the first instance (" + Marshal.GetLastWin32Error() + ")");
            // ownsHandle is true, so disposing the stream closes the native handle.
            return new NamedPipeServerStream(PipeDirection.InOut, asynchronous, false, new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true));
        } finally { Marshal.FreeHGlobal(memory); }
    }
    static string PipeName(string run) { return "cairn-atomic-" + run + "-supervisor"; }
    static PipeSecurity CurrentUserOnly() {
        PipeSecurity security = new PipeSecurity();
        // The only access rule grants the current user's SID full control.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }
    static void ArmRelay(long until) {
        // Used as the relay's deadline callback. The soft deadline comes from the stored
        // watchUntil, not from until, because after owner loss Arm may have refused to extend.
        Arm(until); Interlocked.Exchange(ref softUntil, CairnBudget.KillAt(Interlocked.Read(ref watchUntil), Interlocked.Read(ref graceShared))); changed.Set();
    }
    /// <summary>
    /// Returns null for any protocol or identity failure. Otherwise it returns an outcome,
    /// including a killed one when the soft deadline ended the supervisor.
    /// </summary>
    static SupervisorOutcome RunSupervisor(string run, byte[] runBytes, long runUntil, long grace, long bootstrapUntil,
        long maxCleanupUntil, CairnAtomicStreams.OwnerRelay relay) {
        // The pipe exists before the child starts, so the name is already taken when the
        // supervisor connects.
        using (NamedPipeServerStream server = FirstInstance(PipeName(run), CurrentUserOnly(), true)) {
            string self = Assembly.GetEntryAssembly().Location;
            // Forms exactly the nine tokens that SupervisorMain checks, passing this process's pid
            // and birth value for the supervisor to verify.
            string supervisorCommand = "\"" + self + "\" supervisor --protocol " + Protocol + " --guardian-pid " + Process.GetCurrentProcess().Id.ToString() +
                " --guardian-birth " + CairnAtomicGuardian.Birth(GetCurrentProcess()) + " --run " + run;
            CairnAtomicJob.Child supervisor = CairnAtomicJob.LaunchRelay(self, supervisorCommand, Environment.SystemDirectory);
            CloseHandle(supervisor.Thread);
            // If the owner was lost before the handle was published here, Watch's KillSupervisor
            // found nothing, so the kill happens now.
            lock (supervisorLock) { runningSupervisor = supervisor.Process; if (ownerLost) TerminateProcess(supervisor.Process, 1); }
            try {
                CairnAtomicStreams.OwnerRelay.CloseOutputs();
                IAsyncResult connection = server.BeginWaitForConnection(null, null);
                // Waits for either the supervisor's exit (index 0) or the connection (index 1)
                // until the bootstrap deadline; only a connection goes on.
                if (WaitForMultipleObjects(2, new IntPtr[] { supervisor.Process, connection.AsyncWaitHandle.SafeWaitHandle.DangerousGetHandle() }, false,
                    CairnAtomicGuardian.RemainingAt(bootstrapUntil, CairnAtomicGuardian.Now)) != 1) return null;
                server.EndWaitForConnection(connection); uint pipePid;
                // The connected client must be the supervisor that was just launched.
                if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out pipePid) || pipePid != supervisor.Pid) return null;
                // Budget frame with sequence 1: run deadline as u64 at offset 0 and grace as u32
                // at offset 8, the 12 bytes SupervisorMain requires.
                byte[] assign = new byte[12]; CairnFrame.PutU64(assign, 0, (ulong)runUntil); CairnFrame.PutU32(assign, 8, (uint)grace);
                CairnFrame.Write(server, CairnFrame.Budget, runBytes, 1, assign);
                // A relay error is treated as a missing terminal only when Watch killed the
                // supervisor; otherwise it propagates.
                CairnFrame.Item terminal; try { terminal = relay.Exchange(server); } catch (Exception) { if (!supervisorKilled) throw; terminal = null; }
                SupervisorOutcome outcome = new SupervisorOutcome();
                if (terminal == null) {
                    outcome.Killed = true; outcome.WorkerExit = uint.MaxValue;
                    // With no terminal frame, the cleanup window is computed here and capped by
                    // maxCleanupUntil.
                    outcome.CleanupUntil = Math.Min(maxCleanupUntil, CairnBudget.CleanupUntil(CairnAtomicGuardian.Now, runUntil, grace));
                    outcome.Exited = WaitForSingleObject(supervisor.Process, CairnAtomicGuardian.RemainingAt(maxCleanupUntil, CairnAtomicGuardian.Now)) == 0;
                    return outcome;
                }
                // 17-byte layout as built by SupervisorMain: flags at 0, worker exit at 1, cleanup
                // deadline at 5, count of active job processes at 13.
                if (terminal.Kind != CairnFrame.Terminal || terminal.Payload.Length != 17) return null;
                outcome.WorkerExit = CairnFrame.GetU32(terminal.Payload, 1); outcome.CleanupUntil = checked((long)CairnFrame.GetU64(terminal.Payload, 5));
                outcome.Exited = WaitForSingleObject(supervisor.Process, CairnAtomicGuardian.RemainingAt(CairnBudget.KillAt(outcome.CleanupUntil, grace), CairnAtomicGuardian.Now)) == 0;
                outcome.Flags = terminal.Payload[0];
                // Clean needs all four: the supervisor exited, its exit code is 0, the clean flag
                // is set and no job process remained.
                outcome.Clean = outcome.Exited && CairnAtomicJob.ExitCode(supervisor.Process) == 0 && (outcome.Flags & CairnStatus.SupervisorClean) != 0 && CairnFrame.GetU32(terminal.Payload, 13) == 0;
                return outcome;
            } finally {
                // Disarms the soft deadline and clears the shared handle before closing it, so
                // Watch cannot terminate a closed handle. A supervisor still running is killed,
                // and if it still cannot be seen to exit, supervisorUnconfirmed is set.
                Interlocked.Exchange(ref softUntil, long.MaxValue);
                lock (supervisorLock) runningSupervisor = IntPtr.Zero;
                bool exited = WaitForSingleObject(supervisor.Process, 0) == 0;
                if (!exited) {
                    TerminateProcess(supervisor.Process, 1);
                    exited = WaitForSingleObject(supervisor.Process, CairnAtomicGuardian.RemainingAt(maxCleanupUntil, CairnAtomicGuardian.Now)) == 0;
                }
                CloseHandle(supervisor.Process); if (!exited) supervisorUnconfirmed = true;
            }
        }
    }

    public static int SupervisorMain(string[] arguments) {
        if (arguments.Length != 9 || arguments[1] != "--protocol" || arguments[2] != Protocol || arguments[3] != "--guardian-pid" ||
            arguments[5] != "--guardian-birth" || arguments[7] != "--run") return 1;
        long start = CairnAtomicGuardian.Now;
        string run = arguments[8];
        int guardianPid;
        ulong guardianBirth;
        // NumberStyles.None accepts digits only: no sign, whitespace or separators.
        if (!int.TryParse(arguments[4], NumberStyles.None, CultureInfo.InvariantCulture, out guardianPid) || guardianPid < 1 ||
            !ulong.TryParse(arguments[6], NumberStyles.None, CultureInfo.InvariantCulture, out guardianBirth)) return 1;
        try {
            byte[] runBytes = CairnFrame.RunBytes(run);
            // Opened with synchronize and limited-query access. The birth comparison rejects a
            // different process that has reused the guardian's pid.
            owner = OpenProcess(0x00100000u | 0x00001000u, false, guardianPid);
            if (owner == IntPtr.Zero || Birth(owner) != guardianBirth) return 1;
            // Must precede starting Watch; otherwise the zero deadline would kill the process at
            // once.
            Arm(start + CairnBudget.BootstrapMilliseconds);
            Thread watch = new Thread(Watch); watch.IsBackground = true; watch.Start();
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName(run), PipeDirection.InOut, PipeOptions.Asynchronous)) {
                pipe.Connect(); uint serverPid;
                // The pipe server must be the guardian named on the command line.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out serverPid) || serverPid != guardianPid) return 1;
                CairnFrame.Reader reader = new CairnFrame.Reader(pipe, runBytes);
                CairnFrame.Item record = reader.Read();
                if (record.Kind != CairnFrame.Budget || record.Payload.Length != 12) return 1;
                long runUntil = checked((long)CairnFrame.GetU64(record.Payload, 0)); long grace = CairnFrame.GetU32(record.Payload, 8);
                // Grace must lie in the allowed range, and the run deadline must still be in the
                // future.
                if (grace < CairnBudget.MinGrace || grace > CairnBudget.MaxGrace || CairnAtomicGuardian.Now >= runUntil) return 1;
                using (CairnAtomicStreams.WorkerSession relay = new CairnAtomicStreams.WorkerSession(pipe, reader, runBytes, runUntil, run,
                    until => Arm(checked(until + grace)))) {
                using (CairnAtomicJob job = new CairnAtomicJob()) {
                    string workerCommand = "\"" + WorkerProgram + "\" " + WorkerArguments + " \"" + relay.SourcePath + "\"";
                    CairnAtomicJob.Child worker = job.StartPiped(WorkerProgram, workerCommand, Environment.SystemDirectory, relay.ChildHandles);
                    try {
                        // The job is verified before the worker runs; RunWorker also watches the
                        // guardian through owner.
                        job.Verify(worker); job.RequireSoleHandle(); relay.RunWorker(worker, owner, start + CairnBudget.BootstrapMilliseconds);
                        bool expired = relay.Cause == CairnStatus.Deadline;
                        long cleanupUntil = CairnBudget.CleanupUntil(CairnAtomicGuardian.Now, runUntil, grace);
                        // The worker job is terminated only after the cleanup window has been
                        // computed and checked against grace.
                        CairnBudget.RequirePartition(CairnAtomicGuardian.Now, cleanupUntil, grace);
                        job.Terminate(); long supervisorUntil = CairnBudget.SupervisorUntil(cleanupUntil, grace);
                        CairnAtomicJob.CleanupChild(worker, CairnAtomicGuardian.RemainingAt(supervisorUntil, CairnAtomicGuardian.Now));
                        bool drained = relay.Drain(supervisorUntil);
                        while (job.Active() != 0 && CairnAtomicGuardian.Now < supervisorUntil) WaitForSingleObject(worker.Process, 1);
                        uint active = job.Active();
                        // The clean bit requires an empty job and a full drain. The deadline bit
                        // takes precedence over the fault bit when the cause was the deadline.
                        byte[] terminal = new byte[17]; terminal[0] = (byte)((active == 0 && drained ? CairnStatus.SupervisorClean : 0) | (expired ? CairnStatus.SupervisorDeadline : relay.Cause != 0 ? CairnStatus.SupervisorFault : 0));
                        CairnFrame.PutU32(terminal, 1, CairnAtomicJob.ExitCode(worker.Process)); CairnFrame.PutU64(terminal, 5, (ulong)cleanupUntil); CairnFrame.PutU32(terminal, 13, active);
                        // Returns 0 only in the same case that sets the clean bit.
                        relay.Terminal(terminal); return active == 0 && drained ? 0 : 1;
                    } finally { try { CairnAtomicJob.CleanupChild(worker, CairnAtomicGuardian.RemainingAt(checked(runUntil + grace), CairnAtomicGuardian.Now)); } finally { CloseHandle(worker.Thread); CloseHandle(worker.Process); } }
                }
                }
            }
        } catch (Exception) { return 1; }
    }

    /// <summary>
    /// Reads on a background thread and gives up at the deadline, capped to int.MaxValue
    /// milliseconds. On timeout the blocked reader thread is left behind, and being a background
    /// thread it does not keep the process alive.
    /// </summary>
    internal static CairnFrame.Item ReadBefore(CairnFrame.Reader reader, long until) {
        CairnFrame.Item item = null; Exception failure = null;
        Thread thread = new Thread(delegate() { try { item = reader.Read(); } catch (Exception caught) { failure = caught; } });
        thread.IsBackground = true; thread.Start(); if (!thread.Join((int)Math.Min(int.MaxValue, CairnAtomicGuardian.RemainingAt(until, CairnAtomicGuardian.Now))))
            throw new Exception("the owner sent nothing before the deadline");
        if (failure != null) throw failure; return item;
    }

    /// <summary>
    /// Reports failure as false instead of throwing.
    /// </summary>
    static bool TryRemove(CairnAtomicFiles.StagedRun staged, CairnAtomicFiles.RunBinding binding) { try { staged.Remove(binding); return true; } catch (Exception) { return false; } }
    public static int GuardianMain(string[] arguments) {
        if (arguments.Length != 7 || arguments[1] != "--protocol" || arguments[2] != Protocol || arguments[3] != "--owner-pid" || arguments[5] != "--run") return 1;
        long start = CairnAtomicGuardian.Now;
        string run = arguments[6];
        int ownerPid;
        if (!int.TryParse(arguments[4], NumberStyles.None, CultureInfo.InvariantCulture, out ownerPid) || ownerPid < 1) return 1;
        try {
            byte[] runBytes = CairnFrame.RunBytes(run);
            // The owner's birth value is recorded here and later bound into both proofs.
            owner = OpenProcess(0x00100000u | 0x00001000u, false, ownerPid);
            if (owner == IntPtr.Zero) return 1;
            ulong ownerBirth = Birth(owner);
            Arm(start + CairnBudget.BootstrapMilliseconds);
            Thread watchdog = new Thread(Watch); watchdog.IsBackground = true; watchdog.Start();
            byte[] secret = new byte[32]; int read = 0;
            // Reads exactly 32 bytes, looping over short reads; end of input before that returns
            // 1.
            using (Stream input = Console.OpenStandardInput()) while (read < secret.Length) { int step = input.Read(secret, read, secret.Length - read); if (step <= 0) return 1; read += step; }
            // Both events must be new. The shutdown event is only held open for the session's
            // lifetime, while cancel goes to the relay.
            using (NewEvent(run, "shutdown")) using (EventWaitHandle cancel = NewEvent(run, "cancel")) {
            PipeSecurity security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            using (NamedPipeServerStream serverStream = FirstInstance("cairn-atomic-" + run + "-owner", security, true)) {
                // Only the owner process itself may be the pipe client.
                serverStream.WaitForConnection(); uint clientPid; if (!GetNamedPipeClientProcessId(serverStream.SafePipeHandle.DangerousGetHandle(), out clientPid) || clientPid != ownerPid) return 1;
                uint guardianPid = (uint)Process.GetCurrentProcess().Id; ulong guardianBirth = Birth(GetCurrentProcess());
                byte[] serverChallenge = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(serverChallenge);
                // 64-byte hello: guardian pid at 0, guardian birth at 4, owner pid at 12, owner
                // birth at 16, start time at 24, and the random server challenge at 32.
                byte[] hello = new byte[64]; CairnFrame.PutU32(hello, 0, guardianPid); CairnFrame.PutU64(hello, 4, guardianBirth); CairnFrame.PutU32(hello, 12, (uint)ownerPid);
                CairnFrame.PutU64(hello, 16, ownerBirth); CairnFrame.PutU64(hello, 24, (ulong)start); Buffer.BlockCopy(serverChallenge, 0, hello, 32, 32);
                // Frame sequence numbers start at 1 and go up by one for each frame written on
                // this pipe.
                ulong sequence = 1; CairnFrame.Write(serverStream, CairnFrame.ServerHello, runBytes, sequence++, hello);
                CairnFrame.Reader clientReader = new CairnFrame.Reader(serverStream, runBytes); CairnFrame.Item clientHello = clientReader.Read();
                if (clientHello.Kind != CairnFrame.ClientProof || clientHello.Payload.Length != 64) return 1;
                // The client frame holds the client challenge in bytes 0-31 and its proof in bytes
                // 32-63.
                byte[] clientChallenge = new byte[32], clientProof = new byte[32]; Buffer.BlockCopy(clientHello.Payload, 0, clientChallenge, 0, 32); Buffer.BlockCopy(clientHello.Payload, 32, clientProof, 0, 32);
                if (!Constant(Proof("client", secret, run, (uint)ownerPid, ownerBirth, guardianPid, guardianBirth, (ulong)start, serverChallenge, clientChallenge), clientProof)) return 1;
                // 258 is WAIT_TIMEOUT, meaning the owner is still running; an owner that has
                // exited, or a failed wait, stops the session.
                if (WaitForMultipleObjects(1, new IntPtr[] { owner }, false, 0) != 258u) return 1;
                // The server proof is sent only after the client's proof has checked out.
                CairnFrame.Write(serverStream, CairnFrame.ServerProof, runBytes, sequence++, Proof("server", secret, run, (uint)ownerPid, ownerBirth, guardianPid, guardianBirth, (ulong)start, serverChallenge, clientChallenge));
                CairnFrame.Item assign = clientReader.Read(); if (assign.Kind != CairnFrame.Budget || assign.Payload.Length != 28) return 1;
                // 28-byte budget: run, owner lease and requested grace as u64 values at 0, 8 and
                // 16, all relative to start, then grace as u32 at 24.
                long runUntil = checked((long)CairnFrame.GetU64(assign.Payload, 0)), ownerLeaseUntil = checked((long)CairnFrame.GetU64(assign.Payload, 8));
                long requestedGrace = checked((long)CairnFrame.GetU64(assign.Payload, 16)); long grace = CairnFrame.GetU32(assign.Payload, 24);
                if (runUntil < 1 || ownerLeaseUntil < 1 || requestedGrace < 1 || runUntil > CairnBudget.MaxRun || grace < CairnBudget.MinGrace || grace > CairnBudget.MaxGrace) return 1;
                if (requestedGrace > CairnBudget.BootstrapMilliseconds || requestedGrace > runUntil || requestedGrace > ownerLeaseUntil) return 1;
                // Example, if accepted: start 10000, run 60000, lease 30000, requested grace 5000
                // and grace 2000 give ownerUntil 40000, effectiveRunUntil min(70000, 40000) =
                // 40000, watchdogUntil 15000 and relayUntil 42000.
                long ownerUntil = checked(start + ownerLeaseUntil), effectiveRunUntil = Math.Min(checked(start + runUntil), ownerUntil), watchdogUntil = checked(start + requestedGrace), relayUntil = checked(effectiveRunUntil + grace);
                if (CairnAtomicGuardian.Now >= watchdogUntil) return 1;
                // Sends back five absolute u64 times: start, owner deadline, effective run
                // deadline, watchdog deadline and relay deadline.
                byte[] timers = new byte[40]; CairnFrame.PutU64(timers, 0, (ulong)start); CairnFrame.PutU64(timers, 8, (ulong)ownerUntil); CairnFrame.PutU64(timers, 16, (ulong)effectiveRunUntil); CairnFrame.PutU64(timers, 24, (ulong)watchdogUntil); CairnFrame.PutU64(timers, 32, (ulong)relayUntil);
                // The shared budget is stored before cleanupOnOwnerLoss is set, so Watch never
                // sizes a cleanup window from unset values.
                CairnFrame.Write(serverStream, CairnFrame.BudgetBound, runBytes, sequence++, timers); Arm(watchdogUntil); Interlocked.Exchange(ref runUntilShared, effectiveRunUntil); Interlocked.Exchange(ref graceShared, grace); cleanupOnOwnerLoss = true;
                using (CairnAtomicFiles.StagedRun staged = CairnAtomicFiles.StagedRun.Begin(run, sequence)) {
                CairnAtomicFiles.RunBinding binding = staged.Binding;
                try {
                byte[] staging = Encoding.UTF8.GetBytes(binding.Path), folder = Encoding.UTF8.GetBytes(binding.ParentPath), descriptor = new byte[8 + staging.Length + folder.Length];
                // Layout: u32 path length, path bytes, u32 parent length, parent bytes, all UTF-8.
                CairnFrame.PutU32(descriptor, 0, (uint)staging.Length); Buffer.BlockCopy(staging, 0, descriptor, 4, staging.Length); CairnFrame.PutU32(descriptor, 4 + staging.Length, (uint)folder.Length); Buffer.BlockCopy(folder, 0, descriptor, 8 + staging.Length, folder.Length);
                ulong bindingSequence = sequence; CairnFrame.Write(serverStream, CairnFrame.Staged, runBytes, sequence++, descriptor);
                // Keeps a margin of the smaller of 250 ms and a quarter of the time left. With
                // watchdogUntil 15000 and now 14000, the stop is 14750; with now 14800, it is
                // 14950.
                long bindingStop = watchdogUntil - Math.Min(250, (watchdogUntil - CairnAtomicGuardian.Now) / 4);
                CairnFrame.Item bindingAck = ReadBefore(clientReader, bindingStop);
                // The acknowledgement must echo the sequence number of the staged frame.
                if (bindingAck.Kind != CairnFrame.StagedAck || bindingAck.Payload.Length != 8 || CairnFrame.GetU64(bindingAck.Payload, 0) != bindingSequence) return 1;
                if (CairnAtomicGuardian.Now >= watchdogUntil) return 1;
                using (CairnAtomicStreams.OwnerRelay relay = new CairnAtomicStreams.OwnerRelay(serverStream, clientReader, runBytes, sequence,
                    effectiveRunUntil, grace, watchdogUntil, ArmRelay, staged, cancel)) {
                SupervisorOutcome supervised = RunSupervisor(run, runBytes, effectiveRunUntil, grace, watchdogUntil, relayUntil, relay);
                if (supervised == null || supervisorUnconfirmed) return Failure();
                // Uses the earlier of the supervisor's reported cleanup deadline and one computed
                // from now.
                long terminalNow = CairnAtomicGuardian.Now, cleanupUntil = Math.Min(supervised.CleanupUntil, CairnBudget.CleanupUntil(terminalNow, effectiveRunUntil, grace));
                if (terminalNow >= CairnBudget.AckUntil(cleanupUntil, grace)) return 1;
                // Extends the hard deadline to cover cleanup and the acknowledgement, unless the
                // owner has already been lost.
                Arm(cleanupUntil);
                bool removed = TryRemove(staged, binding);
                // 14-byte publication: status at 0, cleanup deadline at 1, worker exit at 9, and a
                // removed flag at 13.
                byte[] publication = new byte[14]; publication[0] = CairnStatus.Public(supervised.Flags, supervised.Clean && removed); CairnFrame.PutU64(publication, 1, (ulong)cleanupUntil); CairnFrame.PutU32(publication, 9, supervised.WorkerExit); publication[13] = removed ? (byte)1 : (byte)0;
                ulong terminalSequence = relay.PublishTerminal(publication);
                // Rebuilds locally the exact bytes of the published frame, so the expected
                // acknowledgement can hash them.
                byte[] terminalFrame = CairnFrame.Body(CairnFrame.Terminal, runBytes, terminalSequence, publication);
                CairnFrame.Item acknowledgement = relay.ReadAck(CairnBudget.AckUntil(cleanupUntil, grace));
                if (CairnAtomicGuardian.Now >= CairnBudget.AckUntil(cleanupUntil, grace)) return 1;
                // The expected acknowledgement is the terminal sequence number followed by the
                // SHA-256 of that frame body, compared in constant time.
                byte[] expectedAck = new byte[40]; CairnFrame.PutU64(expectedAck, 0, terminalSequence);
                using (SHA256 hash = SHA256.Create()) Buffer.BlockCopy(hash.ComputeHash(terminalFrame), 0, expectedAck, 8, 32);
                if (acknowledgement.Kind != CairnFrame.TerminalAck || !Constant(acknowledgement.Payload, expectedAck)) return 1;
                // Signals Watch to return, so the hard deadline no longer kills the process after
                // a successful session.
                stopped.Set(); return 0;
                }
                } finally { if (!supervisorUnconfirmed) TryRemove(staged, binding); }
                }
            }
            }
        } catch (PipeRefused) { return 3; } catch (Exception) { return Failure(); } finally { CairnAtomicStreams.OwnerRelay.CloseOutputs(); }
    }
}
