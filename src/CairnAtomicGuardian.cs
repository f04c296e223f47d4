/*
 * Launches a second copy of this program as a watchdog, waits until it writes an armed receipt
 * naming its own pid and creation time, and then lets the supervisor wait on its worker. On the
 * watchdog side, Guard opens the parent by pid, checks it against the parent's creation FILETIME,
 * points its own stdio at NUL, and waits for the parent to exit, for shutdown to be set or for the
 * run deadline. On shutdown or timeout it sets cancel and terminates the parent if the parent
 * outlives its kill point. Both sides share two named manual-reset events and the files armed,
 * cleanup-until, guardian-done and guardian-error under root.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
public sealed class CairnAtomicGuardian : IDisposable
{
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true)]
    public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetExitCodeProcess(IntPtr process, out uint code);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll")]
    public static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(int kind);
    [DllImport("kernel32.dll")]
    static extern uint GetFileType(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool SetStdHandle(int kind, IntPtr handle);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool all, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool CreateProcessW(string application, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, IntPtr environment, string directory, ref Startup startup, out Child child);

    /// <summary>
    /// Set by the supervisor in BeginCleanup; Guard waits on it together with the parent handle.
    /// </summary>
    readonly EventWaitHandle shutdown;
    /// <summary>
    /// Guard sets this when cleanup starts, and it is part of the supervisor's Wait set, so a
    /// shutdown started by the watchdog wakes the supervisor.
    /// </summary>
    readonly EventWaitHandle cancel;
    /// <summary>
    /// Stays IntPtr.Zero if CreateProcessW fails, which the constructor's failure path and Dispose
    /// both check.
    /// </summary>
    readonly IntPtr guardian;
    readonly string root;
    /// <summary>
    /// Deadline in GetTickCount64 milliseconds, the same clock as Now.
    /// </summary>
    public readonly long RunUntil;
    public readonly int Grace;
    public int Pid { get; private set; }
    /// <summary>
    /// Compared against the watchdog's armed receipt.
    /// </summary>
    public string CreationTime { get { return Birth(guardian); } }
    /// <summary>
    /// The checked cast throws rather than going negative if the unsigned tick count does not fit a
    /// long.
    /// </summary>
    public static long Now { get { return checked((long)GetTickCount64()); } }
    public static IntPtr CurrentProcess { get { return GetCurrentProcess(); } }
    /// <summary>
    /// Invariant decimal text lets both processes compare the same identity string, and the
    /// creation time tells a reused pid apart from the original process.
    /// </summary>
    public static string Birth(IntPtr process)
    {
        long creation, exit, kernel, user;
        if (!GetProcessTimes(process, out creation, out exit, out kernel, out user))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "GetProcessTimes");
        return creation.ToString(CultureInfo.InvariantCulture);
    }
    static uint ExitCode(IntPtr process)
    {
        uint code;
        if (!GetExitCodeProcess(process, out code))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "GetExitCodeProcess");
        return code;
    }
    /// <summary>
    /// Example: now 5000, runUntil 8000, grace 2000 gives min(7000, 10000) = 7000; once now passes
    /// runUntil, the cutoff stays at runUntil + grace.
    /// </summary>
    public static long CleanupUntil(long now, long runUntil, int grace)
    {
        // Arithmetic failure must be a fault, never an indefinite deadline.
        return checked(Math.Min(now + grace, runUntil + grace));
    }
    public static uint RemainingAt(long until, long now)
    {
        if (now < 0) throw new ArgumentOutOfRangeException("now");
        // The cap of 4294967294 keeps the result below uint.MaxValue, which Win32 waits treat as
        // infinite; a past deadline gives 0, a plain poll.
        return until <= now ? 0 : (uint)Math.Min(4294967294L, until - now);
    }
    public static uint Remaining(long until) { return RemainingAt(until, Now); }
    /// <summary>
    /// Reserves min(1000, grace/2) ms before the cutoff for a forced termination to finish; grace
    /// 2000 gives cutoff - 1000, and grace 600 gives cutoff - 300.
    /// </summary>
    public static long KillAt(long cutoff, int grace)
    {
        int reserve = Math.Min(1000, grace / 2);
        return checked(cutoff - reserve);
    }
    /// <summary>
    /// The supervisor must finish a further max(1, min(250, grace/4)) ms before KillAt; cutoff
    /// 10000 with grace 2000 gives KillAt 9000 and a supervisor deadline of 8750. Floored at 0.
    /// </summary>
    public static long SupervisorUntil(long cutoff, int grace)
    {
        int reserve = Math.Max(1, Math.Min(250, grace / 4));
        return Math.Max(0, checked(KillAt(cutoff, grace) - reserve));
    }
    /// <summary>
    /// Guard uses this to reject a cleanup-until value that lies before the run began or after
    /// runUntil + grace.
    /// </summary>
    public static long ValidateCutoff(long cutoff, long started, long runUntil, int grace)
    {
        if (cutoff < started || cutoff > checked(runUntil + grace))
            throw new Exception("cleanup cutoff outside run window");
        return cutoff;
    }
    static void ValidateWindow(long started, long runUntil, int grace)
    {
        // A run lasts at most 180000 ms and grace lies in 1..10000; both processes check this
        // before anything else.
        if (started < 0 || runUntil <= started || runUntil - started > CairnBudget.MaxRun || grace < 1 || grace > CairnBudget.MaxGrace) throw new Exception("invalid guardian window");
    }
    /// <summary>
    /// Names come from the last segment of root, so supervisor and watchdog meet on the same events
    /// only when given the same root.
    /// </summary>
    static string EventName(string root, string kind) { return "Local\\" + Path.GetFileName(root) + "-" + kind; }
    public static IntPtr Open(int pid, string birth)
    {
        // Covers the waits, GetProcessTimes and TerminateProcess calls later made on this handle.
        const uint required = 0x00000001 | 0x00100000 | 0x00001000;
        IntPtr process = OpenProcess(required, false, pid);
        if (process == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "OpenProcess identity");
        try {
            // A matching creation time shows the pid still names the process that launched the
            // watchdog; on mismatch or any failure the handle is closed before rethrowing.
            if (Birth(process) != birth) throw new Exception("creation FILETIME mismatch");
            return process;
        } catch { CloseHandle(process); throw; }
    }
    public static void RequireGone(IntPtr process)
    {
        // With a zero timeout only an already signalled process passes; a running process or a
        // failed wait throws.
        if (WaitForSingleObject(process, 0) != 0) throw new Exception("exact identity is not confirmed gone");
    }
    public static void Kill(IntPtr process)
    {
        if (!TerminateProcess(process, 0x4341))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "TerminateProcess exact handle");
    }
    /// <summary>
    /// Construction is all or nothing: either the watchdog is armed and acknowledged, or it is
    /// killed, awaited and disposed before the exception escapes.
    /// </summary>
    public CairnAtomicGuardian(string root, string executable, long started, long runUntil, int grace)
    {
        ValidateWindow(started, runUntil, grace);
        this.root = root; RunUntil = runUntil; Grace = grace;
        shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(root, "shutdown"));
        cancel = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(root, "cancel"));
        try {
            // Quotes and line breaks are refused because both paths are quoted on a single command
            // line.
            if ((executable + root).IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0) throw new Exception("invalid fixed launcher path");
            int parent = Process.GetCurrentProcess().Id;
            // Arguments follow Main's order: root, parent pid, parent creation time, started,
            // runUntil, grace.
            string command = '"' + executable + "\" \"" + root + new string('\\', root.Length - root.TrimEnd('\\').Length) + "\" " + parent + " " + Birth(GetCurrentProcess()) + " " + started + " " + runUntil + " " + grace;
            Startup startup = new Startup(); startup.Size = Marshal.SizeOf(typeof(Startup));
            Child child;
            // All three inherited stdio handles are intentionally unbound.
            if (!CreateProcessW(executable, new StringBuilder(command), IntPtr.Zero, IntPtr.Zero, false, 0x00000008, IntPtr.Zero, root, ref startup, out child))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "CreateProcess guardian");
            guardian = child.Process; Pid = checked((int)child.Pid);
            // Only the process handle is kept; the thread handle is closed at once.
            CloseHandle(child.Thread);
            // 0x102 is the wait timeout, meaning the watchdog is still running; any other value
            // makes the next loop check fail.
            uint signaled = WaitForSingleObject(guardian, 0);
            string proof = Path.Combine(root, "armed");
            while (true) {
                // Fails once the deadline has passed or the watchdog has exited, reporting its
                // guardian-error text or, if there is none, its exit code.
                if (Remaining(runUntil) == 0 || signaled != 0x102) throw new Exception("guardian not armed: " + (File.Exists(Path.Combine(root, "guardian-error")) ? File.ReadAllText(Path.Combine(root, "guardian-error")) : "no error receipt, exit=" + ExitCode(guardian)));
                if (File.Exists(proof)) { try {
                    // The receipt must carry this watchdog's pid, creation time and no-pipes
                    // marker, so an armed file left by any other process is rejected.
                    if (File.ReadAllText(proof) != Pid + ":" + CreationTime + ":no-pipes") throw new Exception("guardian acknowledgement mismatch");
                    // An IOException with that one HResult sends the loop round to poll again; any
                    // other IO error propagates.
                    break; } catch (IOException ex) { if (ex.HResult != unchecked((int)0x80070020)) throw; } }
                // Sleeps at most 20 ms between polls and returns early if the watchdog exits.
                signaled = WaitForSingleObject(guardian, Math.Min(20u, Remaining(runUntil)));
            }
        } catch {
            try {
                if (guardian != IntPtr.Zero) {
                    // A running watchdog is killed and must then exit by the cleanup cutoff;
                    // otherwise an unconfirmed-cleanup exception replaces the original one.
                    // Dispose runs either way.
                    if (WaitForSingleObject(guardian, 0) == 0x102) Kill(guardian);
                    if (WaitForSingleObject(guardian, Remaining(CleanupUntil(Now, RunUntil, Grace))) != 0) throw new Exception("unarmed guardian cleanup unconfirmed");
                }
            } finally { Dispose(); }
            throw;
        }
    }
    public uint Wait(IntPtr worker)
    {
        // Returns 0 when the worker exits, 1 when the watchdog exits, 2 when cancel is set, or
        // 0x102 at RunUntil; any other result throws.
        uint signaled = WaitForMultipleObjects(3, new IntPtr[] { worker, guardian, cancel.SafeWaitHandle.DangerousGetHandle() }, false, Remaining(RunUntil));
        if (signaled > 2 && signaled != 0x102) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "worker wait");
        return signaled;
    }
    public long BeginCleanup()
    {
        // The cutoff is written to cleanup-until before shutdown is set, because Guard reads the
        // file only after it sees the event. The returned deadline is the earlier point the
        // supervisor must meet itself.
        long cutoff = CleanupUntil(Now, RunUntil, Grace);
        File.WriteAllText(Path.Combine(root, "cleanup-until"), cutoff.ToString(CultureInfo.InvariantCulture));
        shutdown.Set(); return SupervisorUntil(cutoff, Grace);
    }
    public static void Guard(string root, int pid, string birth, long started, long runUntil, int grace)
    {
        ValidateWindow(started, runUntil, grace);
        // deadline starts at runUntil + grace, so the catch block has a bound even when failure
        // comes before the wait.
        IntPtr parent = Open(pid, birth); var handles = new List<IntPtr>(); long deadline = checked(runUntil + grace);
        try {
            using (EventWaitHandle shut = EventWaitHandle.OpenExisting(EventName(root, "shutdown")))
            using (EventWaitHandle canceled = EventWaitHandle.OpenExisting(EventName(root, "cancel"))) {
                // Each standard handle is checked for a pipe and then replaced by a fresh NUL
                // handle, which is kept in handles and closed on exit.
                foreach (int kind in new int[] { -10, -11, -12 }) {
                    if (GetFileType(GetStdHandle(kind)) == 3) throw new Exception("guardian inherited a pipe");
                    IntPtr nul = CreateFileW("NUL", 0x80000000 | 0x40000000, 0x00000002 | 0x00000001, IntPtr.Zero, 3, 0, IntPtr.Zero);
                    if (nul == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "open guardian NUL");
                    handles.Add(nul); if (!SetStdHandle(kind, nul) || GetFileType(GetStdHandle(kind)) != 2) throw new Exception("guardian NUL stdio unconfirmed");
                }
                // Writing under a temporary name and then moving it means armed appears only with
                // its full content.
                File.WriteAllText(Path.Combine(root, "armed.tmp"), Process.GetCurrentProcess().Id + ":" + Birth(GetCurrentProcess()) + ":no-pipes");
                File.Move(Path.Combine(root, "armed.tmp"), Path.Combine(root, "armed"));
                // 0 means the parent exited by itself, 1 means shutdown was set, and a timeout
                // means the run deadline passed.
                uint signaled = WaitForMultipleObjects(2, new IntPtr[] { parent, shut.SafeWaitHandle.DangerousGetHandle() }, false, Remaining(runUntil));
                if (signaled != 0) {
                    deadline = CleanupUntil(Now, runUntil, grace);
                    if (signaled != 1 && signaled != 0x102) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "guardian wait");
                    // On shutdown the supervisor's published cutoff is used, but never later than
                    // the watchdog's own; on timeout the watchdog's own cutoff is used.
                    long supplied = signaled == 1 ? Math.Min(deadline, ValidateCutoff(long.Parse(File.ReadAllText(Path.Combine(root, "cleanup-until")), CultureInfo.InvariantCulture), started, runUntil, grace)) : deadline;
                    deadline = supplied; canceled.Set();
                    // The parent has until KillAt to exit by itself, is terminated after that, and
                    // must be gone by the cutoff.
                    long kill = KillAt(supplied, grace); if (WaitForSingleObject(parent, Remaining(kill)) != 0) Kill(parent);
                    if (WaitForSingleObject(parent, Remaining(supplied)) != 0) throw new Exception("supervisor termination unconfirmed");
                }
                RequireGone(parent); long done = Now;
                // Even a confirmed exit counts as a fault if it came after the cutoff.
                if (done > deadline) throw new Exception("supervisor shutdown exceeded shared cutoff");
                File.WriteAllText(Path.Combine(root, "guardian-done"), done + ":" + deadline);
            }
        } catch { if (WaitForSingleObject(parent, 0) == 0x102) Kill(parent); if (WaitForSingleObject(parent, Remaining(deadline)) != 0) throw new Exception("guardian failure cleanup unconfirmed"); throw; }
        finally { foreach (IntPtr handle in handles) CloseHandle(handle); CloseHandle(parent); }
    }
    /// <summary>
    /// Watchdog entry point: it needs exactly six arguments and returns 0 on success or 1 on
    /// failure, writing the failure message to guardian-error for the supervisor to report.
    /// </summary>
    public static int Main(string[] arguments)
    {
        if (arguments.Length != 6) return 1;
        try { Guard(arguments[0], int.Parse(arguments[1]), arguments[2], long.Parse(arguments[3]), long.Parse(arguments[4]), int.Parse(arguments[5])); return 0; }
        catch (Exception ex) { File.WriteAllText(Path.Combine(arguments[0], "guardian-error"), ex.Message); return 1; }
    }

    /// <summary>
    /// The constructor's failure path also calls this.
    /// </summary>
    public void Dispose()
    {
        if (guardian != IntPtr.Zero) CloseHandle(guardian);
        shutdown.Dispose(); cancel.Dispose();
    }
    /// <summary>
    /// Receives the PROCESS_INFORMATION values that CreateProcessW fills in.
    /// </summary>
    struct Child { public IntPtr Process, Thread; public uint Pid, Tid; }
    // Layout-matched STARTUPINFOW value; all optional pointers are explicitly
    // zero and STARTUPINFOEX is not used for handle inheritance.
    struct Startup { public int Size; public IntPtr Reserved, Desktop, Title; public uint PositionX, PositionY, Width, Height, CharsX, CharsY, Fill, Flags; public ushort Show, ReservedSize; public IntPtr ReservedBytes, Input, Output, Error; }
}
