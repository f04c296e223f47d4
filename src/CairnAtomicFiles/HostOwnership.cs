/*
 * Stages a worker script in a leased directory and relays a request/response protocol from an
 * owner stream, through a relay, to a worker session that runs a child process behind three pipes.
 * StagedRun creates per-run exclusive events and a directory lease, writes worker.ps1 exclusively
 * and re-verifies the file's identity on every Check. OwnerRelay reads the owner's Launch frame,
 * stages the script and forwards a launch to the supervisor stream. It then sends request frames
 * one way and Ready/Armed replies the other, moving a watchdog deadline through the arm callback.
 * WorkerSession reads that launch, writes accepted input to the child's stdin and waits for exit,
 * cancel or deadline, applying the same RequestState rules so each request is validated on both
 * sides.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CairnAtomicFiles {
public sealed class StagedRun : IDisposable {
  readonly DirectoryLease lease;
  readonly EventWaitHandle shutdown, cancel;
  /// <summary>
  /// Null until StageSource creates worker.ps1; once set, every Check reopens the file and compares
  /// it against this identity.
  /// </summary>
  FileIdentity sourceIdentity;
  bool disposed;
  public RunBinding Binding { get; private set; }
  StagedRun(string runGuid, ulong sequence) {
    Guid guid;
    // The round trip through ToString("D") rejects GUIDs that parse but are not in canonical
    // lowercase form; for example, an uppercase GUID parses but fails the string comparison. A
    // zero sequence is also refused.
    if (!Guid.TryParseExact(runGuid, "D", out guid) || guid.ToString("D") != runGuid || sequence == 0) throw new ArgumentException("invalid staging GUID or sequence");
    // Events are created first, so a second run with the same GUID fails on the name collision
    // before the directory is touched. Any failure disposes the partly built fields, which Dispose
    // tolerates being null.
    try { shutdown = ExclusiveEvent(runGuid, "shutdown"); cancel = ExclusiveEvent(runGuid, "cancel"); lease = DirectoryLease.Create(runGuid); Binding = new RunBinding(runGuid, lease.ParentPath, lease.Path, lease.ParentIdentity, lease.Identity, sequence); Check(Binding); }
    catch { Dispose(); throw; }
  }
  // Exclusive ACL-protected events deny another principal's holder, avoiding
  // global namespace based liveness.
  public static StagedRun Begin(string runGuid, ulong sequence) { return new StagedRun(runGuid, sequence); }
  /// <summary>
  /// Builds a protected DACL with no inherited entries and a single full-control allow for the
  /// current user, who is also set as owner; the event is manual-reset and starts unsignaled.
  /// </summary>
  static EventWaitHandle ExclusiveEvent(string runGuid, string role) {
    var security = new EventWaitHandleSecurity();
    using (var user = WindowsIdentity.GetCurrent()) {
      security.SetOwner(user.User);
      security.SetAccessRuleProtection(true, false);
      security.AddAccessRule(new EventWaitHandleAccessRule(user.User, EventWaitHandleRights.FullControl, AccessControlType.Allow));
    }
    bool created; var result = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\CairnAtomic-" + runGuid + "-" + role, out created, security);
    // An existing event with this name means another holder already has it, so the handle is
    // released and staging fails instead of sharing it.
    if (!created) { result.Dispose(); throw new IOException("staging event collision: " + role); }
    return result;
  }
  /// <summary>
  /// The default writer writes the whole array in one call; the internal overload lets the write
  /// step be replaced.
  /// </summary>
  public void StageSource(byte[] source) { StageSource(source, delegate(FileStream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); }); }
  internal void StageSource(byte[] source, Action<FileStream, byte[]> write) {
    if (source == null) throw new ArgumentNullException("source");
    Check(Binding); bool created;
    // Opened relative to the lease's leaf handle with the create-new disposition, so bytes are
    // only written into a file this call itself created.
    using (var create = Native.OpenNode(lease.LeafHandle, "worker.ps1", 0x120183u, Native.CreateNewDisposition, false, out created)) {
      if (!created) throw new IOException("source was not created exclusively");
      // The identity is taken from the handle that writes, before any bytes go in, so later Checks
      // compare against exactly this file.
      sourceIdentity = Native.Identity(create);
      // Flush(true) pushes the bytes to disk before the handle is closed.
      using (var stream = new FileStream(create, FileAccess.Write)) { write(stream, source); stream.Flush(true); }
    }
    // Rechecked after writing so a lease or binding change during the write surfaces before the
    // caller uses the path.
    Check(Binding);
  }
  // 0x410u: directory or reparse point attributes.
  public void Check(RunBinding expected) { if (disposed) throw new ObjectDisposedException("StagedRun"); if (Binding == null || !Binding.Matches(expected)) throw new IOException("staging binding mismatch or unreadable"); lease.Check(); if (sourceIdentity != null) { try { bool ignored; using (var source = Native.OpenNode(lease.LeafHandle, "worker.ps1", Native.InspectAccess, Native.OpenExistingDisposition, false, out ignored)) { if (Binding.SourceRemovedByCleanup || (Native.Attributes(source) & 0x410u) != 0 || !sourceIdentity.Matches(Native.Identity(source))) throw new IOException("staged source identity changed"); } } catch (Win32Exception error) { if (!Binding.SourceRemovedByCleanup || error.NativeErrorCode != 2) throw; }}}
  /// <summary>
  /// Verifies first, then lets the lease remove the source; the callback flags the binding so Check
  /// treats a missing file as expected. The run is disposed afterwards.
  /// </summary>
  public void Remove(RunBinding expected) { Check(expected); lease.RemoveWithSource(sourceIdentity, delegate { Binding.SourceRemovedByCleanup = true; }); Dispose(); }
  /// <summary>
  /// Idempotent, with null checks because the constructor can fail before every field is assigned.
  /// </summary>
  public void Dispose() { if (disposed) return; disposed = true; if (lease != null) lease.Dispose(); if (cancel != null) cancel.Dispose(); if (shutdown != null) shutdown.Dispose(); }
}
}

namespace CairnAtomicStreams {
/// <summary>
/// Armed is the 16-byte echo of request id and cutoff; Input is the request body after its header.
/// </summary>
public sealed class AcceptedRequest { public readonly byte[] Armed; public readonly byte[] Input; public AcceptedRequest(byte[] armed, byte[] input) { Armed = armed; Input = input; } }
/// <summary>
/// Tracks one run's request sequence and deadline under a single lock. current is the outstanding
/// request id (0 when none), last is the highest id ever armed, and prepared is an id announced by
/// an Armed frame ahead of its request. State changes set Changed so a waiter re-reads Cutoff.
/// </summary>
public sealed class RequestState {
  /// <summary>
  /// Request header: u64 request id followed by u32 budget.
  /// </summary>
  const int RequestHeaderBytes = 12;
  readonly long runUntil; readonly bool wholeScript; readonly object gate = new object();
  ulong current, last, prepared; long requestUntil, preparedUntil; bool ended, finished; uint status, cause;
  public readonly AutoResetEvent Changed = new AutoResetEvent(false);
  /// <summary>
  /// In whole-script mode request 1 counts as outstanding from construction, so Request, Next and
  /// Complete are refused and only EndInput may follow. The constructor's Check finishes at once if
  /// the initial cutoff has already passed.
  /// </summary>
  public RequestState(long runUntil, bool wholeScript, long initialUntil, long now) { this.runUntil = runUntil; this.wholeScript = wholeScript; if (wholeScript) { current = last = 1; requestUntil = Math.Min(runUntil, initialUntil); } Check(now); }
  /// <summary>
  /// A prepared cutoff wins; with nothing outstanding the run deadline applies; otherwise the
  /// earlier of the run and request deadlines applies. Example: runUntil 5000 and requestUntil 3000
  /// give 3000, and after Complete clears current the result is 5000.
  /// </summary>
  long Until { get { return prepared != 0 ? preparedUntil : current == 0 ? runUntil : Math.Min(runUntil, requestUntil); } }
  /// <summary>
  /// The deadline is latched once; after finishing, Check never changes status or cause again.
  /// </summary>
  void Check(long now) { if (!finished && !(now < Until)) { finished = true; status = cause = CairnStatus.Deadline; Changed.Set(); } }
  /// <summary>
  /// Ids must strictly increase, so a replayed id fails; the cutoff must be in the future and at
  /// most MaxRun ahead of now.
  /// </summary>
  void Arm(ulong id, long until, long now) { if (id == 0 || id <= last || until <= now || until - now > CairnBudget.MaxRun) throw new Exception("request is out of range"); current = last = id; requestUntil = Math.Min(runUntil, until); }
  /// <summary>
  /// Worker-side handling of the relay's Armed frame: u64 id then u64 cutoff. The cutoff is held as
  /// prepared rather than armed, so the matching request must come next. The second Check finishes
  /// the state if that cutoff is already due.
  /// </summary>
  public void Prepare(byte[] armed, long now) { lock (gate) { Check(now); if (finished || ended || wholeScript || prepared != 0 || armed.Length != 16) throw new Exception("request preparation is invalid"); ulong id = CairnFrame.GetU64(armed, 0); long until = checked((long)CairnFrame.GetU64(armed, 8)); if (id == 0 || id <= last || until < 1 || until > runUntil || until > checked(now + CairnBudget.MaxRun)) throw new Exception("prepared cutoff is invalid"); prepared = id; preparedUntil = until; Check(now); Changed.Set(); } }
  public long Cutoff { get { lock (gate) { return Until; } } }
  public bool Done(long now) { lock (gate) { Check(now); return finished; } }
  public uint Status { get { lock (gate) { return status; } } }
  public uint Cause { get { lock (gate) { return cause; } } }
  /// <summary>
  /// A process exit sets status but leaves cause untouched. Changed is set even when already
  /// finished so waiters still wake.
  /// </summary>
  public void Finish(uint exit, long now) { lock (gate) { Check(now); if (!finished) { finished = true; status = exit; } Changed.Set(); } }
  /// <summary>
  /// Cancel records 1 as both status and cause unless the state has already finished.
  /// </summary>
  public void Cancel(long now) { lock (gate) { Check(now); if (!finished) { finished = true; status = cause = 1; } Changed.Set(); } }
  public AcceptedRequest Accept(byte kind, byte[] payload, long now) {
    lock (gate) {
      Check(now); if (finished || ended) throw new Exception("request arrived after settlement");
      // Next carries the completed id in its first 8 bytes, which shifts the header. Example: a
      // 28-byte Next has the completed id at 0, new id at 8, budget at 16 and 8 input bytes from
      // offset 20.
      int offset = kind == CairnFrame.Next ? 8 : 0;
      if (kind == CairnFrame.Request || kind == CairnFrame.Next) {
        if (wholeScript || payload.Length < offset + RequestHeaderBytes || payload.Length > 1048546) throw new Exception("request payload is invalid");
        // Request needs no outstanding request; Next needs its completed id to equal current, so
        // one frame both completes and re-arms.
        if (kind == CairnFrame.Next ? current == 0 || CairnFrame.GetU64(payload, 0) != current : current != 0) throw new Exception(kind == CairnFrame.Next ? "completion does not match request" : "request is already outstanding");
        uint budget = CairnFrame.GetU32(payload, offset + 8); if (budget == 0 || budget > CairnBudget.MaxRun) throw new Exception("request budget is out of range");
        var input = new byte[payload.Length - offset - RequestHeaderBytes]; Buffer.BlockCopy(payload, offset + RequestHeaderBytes, input, 0, input.Length);
        // With a prepared id, the request must carry that id and its budget must reach at least
        // the prepared cutoff. The prepared cutoff, not now plus budget, becomes the deadline, so
        // relay and worker hold the same cutoff.
        ulong id = CairnFrame.GetU64(payload, offset); if (prepared != 0 && (prepared != id || preparedUntil > checked(now + budget))) throw new Exception("prepared request does not match");
        Arm(id, prepared != 0 ? preparedUntil : checked(now + budget), now); prepared = 0; Changed.Set();
        // The echo reports the armed id and the resulting effective cutoff, which can be earlier
        // than requested when runUntil caps it.
        var armed = new byte[16]; CairnFrame.PutU64(armed, 0, current); CairnFrame.PutU64(armed, 8, (ulong)Until);
        return new AcceptedRequest(armed, input);
      }
      // Any non-request frame while an id is prepared breaks the pairing of an Armed frame with
      // its request.
      if (prepared != 0) throw new Exception("prepared request is missing");
      // Clearing current makes Until fall back to runUntil.
      if (kind == CairnFrame.Complete) { if (wholeScript || payload.Length != 8 || current == 0 || CairnFrame.GetU64(payload, 0) != current) throw new Exception("completion does not match request"); current = 0; Changed.Set(); return null; }
      // EndInput with an outstanding request is allowed only in whole-script mode, where request 1
      // stays outstanding. After it, every further Accept fails.
      if (kind != CairnFrame.EndInput || payload.Length != 0 || !wholeScript && current != 0) throw new Exception("input cannot end with an outstanding request"); ended = true; return null;
    }
  }
}

/// <summary>
/// Owns three anonymous pipes for the child's stdin, stdout and stderr, plus two pump threads
/// copying child output to this process's console streams.
/// </summary>
public sealed class WorkerPipes : IDisposable {
  // Every handle selected for inheritance is the pipe child end; parent ends
  // are not inheritable.
  [StructLayout(LayoutKind.Sequential)] struct Security { public int Length; public IntPtr Descriptor; [MarshalAs(UnmanagedType.Bool)] public bool Inherit; }
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref Security security, uint size);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool CancelSynchronousIo(IntPtr thread);
  [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenThread(uint access, bool inherit, uint id);
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  public IntPtr[] ChildHandles { get { return child; } }
  readonly IntPtr[] child = new IntPtr[3], parent = new IntPtr[3]; readonly Thread[] pumps = new Thread[2]; readonly IntPtr[] pumpThreads = new IntPtr[2]; readonly ManualResetEvent[] pumpStarted = new[] { new ManualResetEvent(false), new ManualResetEvent(false) }; FileStream input; volatile bool failed; bool disposed;
  public WorkerPipes() {
    try {
      var security = new Security(); security.Length = Marshal.SizeOf(typeof(Security)); security.Inherit = true;
      // Index 0 is stdin, where the child reads and the parent writes; indexes 1 and 2 are the
      // reverse. All ends are created inheritable, then flag 1 (inherit) is cleared on each parent
      // end.
      for (int i = 0; i < 3; i++) { IntPtr read, write; if (!CreatePipe(out read, out write, ref security, 65536u)) throw new Win32Exception(Marshal.GetLastWin32Error(), "create worker pipe"); child[i] = i == 0 ? read : write; parent[i] = i == 0 ? write : read; if (!SetHandleInformation(parent[i], 1, 0)) throw new Win32Exception(Marshal.GetLastWin32Error(), "exclude parent pipe"); }
      // The stream does not own parent[0]; EndInput and Dispose close that handle themselves.
      input = new FileStream(new SafeFileHandle(parent[0], false), FileAccess.Write, 4096);
    } catch { Dispose(); throw; }
  }
  /// <summary>
  /// Closing this process's copies of the child ends lets the pumps reach end-of-file once the
  /// child's copies close too. Zeroing each slot makes repeated calls harmless.
  /// </summary>
  public void ReleaseChildEnds() { for (int i = 0; i < 3; i++) if (child[i] != IntPtr.Zero) { CairnAtomicJob.CloseHandle(child[i]); child[i] = IntPtr.Zero; } }
  public void StartPumps(Action fail, long until) {
    for (int pump = 0; pump < 2; pump++) {
      int stream = pump;
      // Each pump opens a handle to its own thread with access 1, the right CancelSynchronousIo
      // requires. It signals pumpStarted even when that open fails, so StartPumps sees the zero
      // handle instead of waiting out the deadline.
      pumps[pump] = new Thread(delegate() { pumpThreads[stream] = OpenThread(1, false, GetCurrentThreadId()); pumpStarted[stream].Set(); try {
        if (pumpThreads[stream] == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "open pump thread");
        using (var pipe = new FileStream(new SafeFileHandle(parent[stream + 1], false), FileAccess.Read, 4096)) {
        // Copies until Read returns 0 and flushes after every chunk; pump 0 feeds stdout and pump
        // 1 feeds stderr.
        var target = stream == 0 ? Console.OpenStandardOutput() : Console.OpenStandardError(); var bytes = new byte[65536]; for (int count; (count = pipe.Read(bytes, 0, bytes.Length)) != 0; ) { target.Write(bytes, 0, count); target.Flush(); }
        }
      } catch { failed = true; fail(); } }); pumps[pump].IsBackground = true; pumps[pump].Start();
    }
    // Both pumps must report a thread handle before the bootstrap deadline; a timeout or failed
    // open aborts the launch.
    for (int i = 0; i < 2; i++) if (!pumpStarted[i].WaitOne((int)CairnAtomicGuardian.RemainingAt(until, CairnAtomicGuardian.Now)) || pumpThreads[i] == IntPtr.Zero) throw new Exception("pipe pump did not arm");
  }
  public void Write(byte[] bytes, int offset) { input.Write(bytes, offset, bytes.Length - offset); input.Flush(); }
  /// <summary>
  /// Closing the write end gives the child end-of-file on stdin; input is nulled, so a later Write
  /// throws.
  /// </summary>
  public void EndInput() { input.Dispose(); input = null; CairnAtomicJob.CloseHandle(parent[0]); parent[0] = IntPtr.Zero; }
  /// <summary>
  /// Each Join gets only what remains until the shared deadline, so the two waits together stay
  /// within it. A pump that failed makes the result false even if both threads ended.
  /// </summary>
  public bool Drain(long until) { foreach (var pump in pumps) if (pump != null && !pump.Join((int)CairnAtomicGuardian.RemainingAt(until, CairnAtomicGuardian.Now))) return false; return !failed; }
  /// <summary>
  /// Pumps blocked in Read are cancelled through their thread handles before the parent pipe ends
  /// close. pumpStarted is polled without waiting so a pump that never ran is skipped.
  /// </summary>
  public void Dispose() { if (disposed) return; disposed = true; ReleaseChildEnds(); for (int i = 0; i < 2; i++) if (pumps[i] != null && pumpStarted[i].WaitOne(0) && pumpThreads[i] != IntPtr.Zero){ CancelSynchronousIo(pumpThreads[i]); CairnAtomicJob.CloseHandle(pumpThreads[i]); pumpThreads[i] = IntPtr.Zero; } for (int i = 0; i < 3; i++) if (parent[i] != IntPtr.Zero) { CairnAtomicJob.CloseHandle(parent[i]); parent[i] = IntPtr.Zero; } }
}
/// <summary>
/// Sits between the owner stream and the supervisor stream. Owner frames are validated against a
/// local RequestState and queued for Forward, while supervisor replies are checked and copied back
/// to the owner. The watchdog is re-armed through arm whenever the cutoff changes, and Stop cancels
/// the run and signals the shared cancel event.
/// </summary>
public sealed class OwnerRelay : IDisposable {
  /// <summary>
  /// Process-wide flag, so CloseOutputs does its work at most once per process.
  /// </summary>
  static bool outputsClosed;
  [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr GetStdHandle(int handle);
  [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetStdHandle(int handle, IntPtr value);
  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern IntPtr CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll")] static extern uint GetFileType(IntPtr handle);
  [DllImport("kernelbase.dll")] static extern bool CompareObjectHandles(IntPtr left, IntPtr right);
  [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
  [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr process, int kind, byte[] data, int length, out int required);
  readonly Stream owner; readonly CairnFrame.Reader reader; readonly byte[] run; readonly byte[] launch; readonly object writing = new object(), timing = new object(); readonly ManualResetEvent acknowledged = new ManualResetEvent(false);
  readonly long runUntil, grace, bootstrapUntil; readonly Action<long> arm; readonly RequestState state; readonly EventWaitHandle cancel; CairnFrame.Item acknowledgement; volatile bool terminal; volatile bool ready; volatile bool disposed; int closing;
  /// <summary>
  /// Next sequence number for frames written to the owner, advanced only under the writing lock.
  /// </summary>
  public ulong Sent;
  /// <summary>
  /// Before the supervisor reports Ready, the bootstrap deadline caps the watchdog; afterwards only
  /// the request cutoff does, plus grace. Example: bootstrapUntil 2000, Cutoff 9000 and grace 500
  /// give 2500 before Ready and 9500 after.
  /// </summary>
  void Arm() { lock (timing) { if (closing == 0) arm(checked(Math.Min(ready ? long.MaxValue : bootstrapUntil, state.Cutoff) + grace)); } }
  /// <summary>
  /// Cancels the state and signals the cancel event, then, only the first time, pulls the watchdog
  /// in to grace past the earlier of now and the cutoff. If the event is already disposed, Stop
  /// returns without moving the watchdog.
  /// </summary>
  void Stop() { lock (timing) { if (disposed) return; state.Cancel(CairnAtomicGuardian.Now); try { cancel.Set(); } catch (ObjectDisposedException) { return; } if (closing == 0) { closing = 1; arm(checked(Math.Min(state.Cutoff, CairnAtomicGuardian.Now) + grace)); } } }
  public OwnerRelay(Stream owner, CairnFrame.Reader reader, byte[] run, ulong sent, long runUntil, long grace, long bootstrapUntil, Action<long> arm, CairnAtomicFiles.StagedRun staged, EventWaitHandle cancel) {
    this.owner = owner; this.reader = reader; this.run = run; Sent = sent; this.runUntil = runUntil; this.grace = grace; this.bootstrapUntil = bootstrapUntil; this.arm = arm; this.cancel = cancel;
    // The watchdog is armed before reading, so an owner that never sends Launch cannot stall the
    // relay past the deadline plus grace.
    long deadline = Math.Min(bootstrapUntil, runUntil), now = CairnAtomicGuardian.Now; arm(checked(deadline + grace));
    // The Launch read must finish a margin before the deadline: a quarter of the remaining time,
    // capped at 250. Example: 1000 remaining gives a read limit 750 from now; 400 remaining gives
    // 300.
    var item = CairnAtomicSession.ReadBefore(reader, deadline - Math.Min(250L, Math.Max(0L, deadline - now) / 4)); now = CairnAtomicGuardian.Now; if (now >= deadline) throw new Exception("launch deadline expired");
    // Launch payload: mode byte (0 request mode, 1 whole script), u32 initial budget, then the
    // script text from offset 5.
    if (item.Kind != CairnFrame.Launch || item.Payload.Length < 5 || item.Payload[0] > 1) throw new Exception("launch payload is invalid");
    // Whole-script mode needs a budget from 1 to MaxRun; request mode must send 0.
    uint initial = CairnFrame.GetU32(item.Payload, 1); bool wholeScript = item.Payload[0] == 1; if (wholeScript ? initial < 1 || initial > CairnBudget.MaxRun : initial != 0) throw new Exception("launch budget is invalid");
    now = CairnAtomicGuardian.Now; long initialUntil = wholeScript ? Math.Min(runUntil, checked(now + initial)) : runUntil;
    state = new RequestState(runUntil, wholeScript, initialUntil, now); Arm();
    // Strict decoding rejects a script that is not valid UTF-8.
    new UTF8Encoding(false, true).GetString(item.Payload, 5, item.Payload.Length - 5);
    // Buffer length is the script length plus a 3-byte UTF-8 BOM: Payload.Length - 5 + 3.
    byte[] encoded = new byte[item.Payload.Length - 2];
    encoded[0] = 0xef; encoded[1] = 0xbb; encoded[2] = 0xbf; Buffer.BlockCopy(item.Payload, 5, encoded, 3, item.Payload.Length - 5); staged.StageSource(encoded); staged.Check(staged.Binding);
    // The long-path prefix is stripped from the path passed on to the worker.
    string script = Path.Combine(staged.Binding.Path, "worker.ps1"); if (script.StartsWith(@"\\?\", StringComparison.Ordinal)) script = script.Substring(4); var scriptBytes = Encoding.UTF8.GetBytes(script);
    // Layout read by WorkerSession: mode byte, u64 initial cutoff at offset 1, UTF-8 script path
    // from offset 9.
    launch = new byte[9 + scriptBytes.Length]; launch[0] = (byte)(wholeScript ? 1 : 0); CairnFrame.PutU64(launch, 1, (ulong)initialUntil); Buffer.BlockCopy(scriptBytes, 0, launch, 9, scriptBytes.Length);
  }
  /// <summary>
  /// Returns every handle to close when detaching output: the valid standard handles themselves
  /// and, when either is a pipe (file type 3), every other handle in this process's snapshot that
  /// CompareObjectHandles reports as the same object.
  /// </summary>
  static IntPtr[] OutputAliases(IntPtr output, IntPtr error) {
    var candidates = new List<IntPtr>(); if (output != IntPtr.Zero && output != new IntPtr(-1)) candidates.Add(output); if (error != output && error != IntPtr.Zero && error != new IntPtr(-1)) candidates.Add(error); bool sharedFile = candidates.Contains(output) && GetFileType(output) == 3, sharedFileError = candidates.Contains(error) && GetFileType(error) == 3; if (!sharedFile && !sharedFileError) return candidates.ToArray();
    const int CaptureBytes = 64 * 1024, MaximumBytes = 1024 * 1024, SnapshotHeaderBytes = 16, SnapshotEntryBytes = 40, HandleValueOffset = 0;
    // The query starts with 64 KiB and, on a length-mismatch status, retries once with the
    // reported size, but only when that size is at most 1 MiB.
    var snapshot = new byte[CaptureBytes]; int required; int status = NtQueryInformationProcess(GetCurrentProcess(), 51, snapshot, snapshot.Length, out required); if (status == unchecked((int)0xC0000004) && required > snapshot.Length && required <= MaximumBytes) { snapshot = new byte[required]; status = NtQueryInformationProcess(GetCurrentProcess(), 51, snapshot, snapshot.Length, out required); }
    if (status != 0 || required < SnapshotHeaderBytes || required > snapshot.Length) throw new Exception("controller output handles unavailable");
    // Read as a 16-byte header whose first 8 bytes are the entry count, followed by 40-byte
    // entries with the handle value first. A count that runs past the returned length is rejected.
    bool outputFound = !sharedFile, errorFound = !sharedFileError; ulong count = BitConverter.ToUInt64(snapshot, 0); if (count > (ulong)((required - SnapshotHeaderBytes) / SnapshotEntryBytes)) throw new Exception("controller handle snapshot is invalid");
    for (ulong index = 0; index < count; index++) { var candidate = new IntPtr(BitConverter.ToInt64(snapshot, checked(SnapshotHeaderBytes + (int)index * SnapshotEntryBytes + HandleValueOffset))); if (candidate == output) outputFound = true; if (candidate == error) errorFound = true; if ((sharedFile && CompareObjectHandles(output, candidate) || sharedFileError && CompareObjectHandles(error, candidate)) && !candidates.Contains(candidate)) candidates.Add(candidate); }
    // Each pipe-typed standard handle must itself appear in the snapshot; otherwise the snapshot
    // is rejected as not matching this process.
    if (!outputFound || !errorFound) throw new Exception("standard pipe identity is absent from snapshot");
    return candidates.ToArray();
  }
  public static void CloseOutputs() {
    if (outputsClosed) return; const int Output = -11, Error = -12;
    // The raw handles are captured before the Console writers are closed.
    var originalOutput = GetStdHandle(Output); var originalError = GetStdHandle(Error); Console.Out.Close(); Console.Error.Close();
    var aliases = OutputAliases(originalOutput, originalError);
    var devnull = CreateFileW("NUL", 0x40000000, 0x1 | 0x2, IntPtr.Zero, 3, 0, IntPtr.Zero); if (devnull == new IntPtr(-1)) throw new Exception("relay NUL could not open");
    // If either slot cannot be switched, the NUL handle is closed and the process is not marked as
    // detached.
    if (!SetStdHandle(Output, devnull) || !SetStdHandle(Error, devnull)) { CairnAtomicJob.CloseHandle(devnull); throw new Exception("relay handles could not be detached"); }
    outputsClosed = true;
    // The named standard handles now reference NUL; independently discovered
    // aliases are closed after that replacement as well.
    foreach (var handle in aliases) if (!CairnAtomicJob.CloseHandle(handle)) throw new Exception("controller relay alias could not close");
    // File type 2 (character device) confirms both slots now resolve to NUL.
    if (GetFileType(GetStdHandle(Output)) != 2 || GetFileType(GetStdHandle(Error)) != 2) throw new Exception("relay NUL is not confirmed");
  }
  class Command { public CairnFrame.Item Frame; public byte[] Armed; }
  /// <summary>
  /// Capacity 2 bounds frames waiting to be forwarded; ReadOwner treats a full queue as a fault.
  /// </summary>
  readonly BlockingCollection<Command> outgoing = new BlockingCollection<Command>(2);
  void Forward(Stream supervisor) {
    // Sequence 2 is used by the Launch frame in Exchange, so forwarded frames start at 3. An Armed
    // echo takes its own number just before its request.
    ulong sequence = 3;
    try { foreach (var command in outgoing.GetConsumingEnumerable()) { if (command.Armed != null) CairnFrame.Write(supervisor, CairnFrame.Armed, run, sequence++, command.Armed); CairnFrame.Write(supervisor, command.Frame.Kind, run, sequence++, command.Frame.Payload); } } catch { Stop(); }
  }
  void ReadOwner() { try { while (true) {
    // An acknowledgement is accepted only after PublishTerminal has set terminal, and it is stored
    // under the same lock.
    var item = reader.Read(); if (item.Kind == CairnFrame.TerminalAck) { lock (writing) { if (!terminal) throw new Exception("terminal acknowledgement arrived early"); acknowledgement = item; } acknowledged.Set(); return; }
    // A frame after terminal, or a read failure, ends the loop through the outer handler, which
    // also wakes ReadAck. Faults inside the inner block stop the run but keep the loop reading.
    if (terminal) throw new Exception("command arrived after terminal"); try {
    if (closing != 0) throw new Exception("command arrived after stop");
    // Cancel is forwarded best effort; the TryAdd result is ignored.
    if (item.Kind == CairnFrame.Cancel) { if (item.Payload.Length != 0) throw new Exception("cancel payload is invalid"); Stop(); outgoing.TryAdd(new Command { Frame = item }); continue; }
    // A non-null Armed echo is sent ahead of the request frame by Forward, where WorkerSession
    // turns it into the prepared cutoff.
    var accepted = state.Accept(item.Kind, item.Payload, CairnAtomicGuardian.Now); Arm(); if (!outgoing.TryAdd(new Command { Frame = item, Armed = accepted == null ? null : accepted.Armed })) throw new Exception("request forwarding queue is full"); } catch { Stop(); }
  } } catch { Stop(); acknowledged.Set(); } }
  public CairnFrame.Item Exchange(Stream supervisor) {
    CairnFrame.Write(supervisor, CairnFrame.Launch, run, 2, launch);
    var forwarder = new Thread(delegate() { Forward(supervisor); }); forwarder.IsBackground = true; forwarder.Start();
    var listener = new Thread(ReadOwner); listener.IsBackground = true; listener.Start();
    var reader = new CairnFrame.Reader(supervisor, run); CairnFrame.Item item;
    while (true) {
      item = reader.Read();
      if (item.Kind == CairnFrame.Terminal) {
        if (item.Payload.Length != 17) throw new Exception("supervisor terminal is invalid");
        // Setting closing under timing stops later Arm and Stop calls from moving the watchdog. A
        // relay-side deadline or fault is folded into the first status byte, and CompleteAdding
        // lets Forward end.
        lock (timing) closing = 1; if (state.Cause == CairnStatus.Deadline) item.Payload[0] |= CairnStatus.SupervisorDeadline; else if (state.Cause != 0) item.Payload[0] |= CairnStatus.SupervisorFault; outgoing.CompleteAdding(); return item;
      }
      // Ready is accepted once, with its 20-byte pid, birth and cutoff, and it lifts the bootstrap
      // cap. After that only 16-byte Armed echoes are valid, and each accepted reply goes to the
      // owner with the next Sent number.
      if (item.Kind == CairnFrame.Ready && item.Payload.Length == 20 && !ready) { ready = true; Arm(); } else if (item.Kind != CairnFrame.Armed || item.Payload.Length != 16 || !ready) throw new Exception("worker reply is invalid"); lock (writing) CairnFrame.Write(owner, item.Kind, run, Sent++, item.Payload);
    }
  }
  public ulong PublishTerminal(byte[] payload) {
    lock (writing) { ulong sequence = Sent++; CairnFrame.Write(owner, CairnFrame.Terminal, run, sequence, payload); terminal = true; return sequence; }
  }
  /// <summary>
  /// acknowledgement stays null when ReadOwner ended on an error, which also sets the event, so
  /// that case fails here at once instead of timing out.
  /// </summary>
  public CairnFrame.Item ReadAck(long until) { if (!acknowledged.WaitOne((int)CairnAtomicGuardian.RemainingAt(until, CairnAtomicGuardian.Now)) || acknowledgement == null) throw new Exception("terminal acknowledgement is missing"); return acknowledgement; }
  /// <summary>
  /// disposed makes later Stop calls return early, and completing the queue lets Forward finish.
  /// </summary>
  public void Dispose() { disposed = true; outgoing.CompleteAdding(); }
}
/// <summary>
/// Runs one worker behind WorkerPipes: reads the relay's Launch, keeps its own RequestState, writes
/// accepted input into the child and waits for exit, owner signal, cancel or deadline.
/// </summary>
public sealed class WorkerSession : IDisposable {
  [DllImport("kernel32.dll", SetLastError=true)] static extern uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool all, uint milliseconds);
  readonly Stream guardian; readonly CairnFrame.Reader reader; readonly byte[] run; readonly Action<long> arm; readonly RequestState state; readonly WorkerPipes pipes; readonly EventWaitHandle cancel; readonly object writing = new object(); ulong sent = 1;
  public string SourcePath { get; private set; }
  public IntPtr[] ChildHandles { get { return pipes.ChildHandles; } }
  public uint Cause { get { return state.Cause; } }
  public WorkerSession(Stream guardian, CairnFrame.Reader reader, byte[] run, long runUntil, string runId, Action<long> arm) {
    this.guardian = guardian; this.reader = reader; this.run = run; this.arm = arm;
    var item = reader.Read(); if (item.Kind != CairnFrame.Launch || item.Payload.Length < 10 || item.Payload[0] > 1) throw new Exception("launch payload is invalid");
    // Strict UTF-8 decoding of the path that starts at offset 9, after the mode byte and u64
    // cutoff.
    SourcePath = new UTF8Encoding(false, true).GetString(item.Payload, 9, item.Payload.Length - 9);
    state = new RequestState(runUntil, item.Payload[0] == 1, checked((long)CairnFrame.GetU64(item.Payload, 1)), CairnAtomicGuardian.Now);
    // The cancel event must already exist under this name; opening fails otherwise and the session
    // is disposed.
    try { pipes = new WorkerPipes(); cancel = EventWaitHandle.OpenExisting("Local\\" + runId + "-cancel"); } catch { Dispose(); throw; }
    arm(state.Cutoff);
  }
  /// <summary>
  /// Serialized because RunWorker and the ReadGuardian thread both send frames.
  /// </summary>
  void Send(byte kind, byte[] payload) { lock (writing) CairnFrame.Write(guardian, kind, run, sent++, payload); }
  void ReadGuardian() { try { while (true) {
    var item = reader.Read(); long now = CairnAtomicGuardian.Now;
    // Armed frames from Forward arrive just before their request and become the prepared cutoff;
    // Cancel settles the state; every other kind goes through Accept.
    if (item.Kind == CairnFrame.Armed) state.Prepare(item.Payload, now); else if (item.Kind == CairnFrame.Cancel) state.Cancel(now);
    else { var accepted = state.Accept(item.Kind, item.Payload, now); if (accepted != null) { pipes.Write(accepted.Input, 0); Send(CairnFrame.Armed, accepted.Armed); } else if (item.Kind == CairnFrame.EndInput) pipes.EndInput(); }
    // Re-arms after every frame because Prepare, Accept and Cancel can each move the cutoff.
    arm(state.Cutoff);
  } } catch { state.Cancel(CairnAtomicGuardian.Now); } }
  public void RunWorker(CairnAtomicJob.Child worker, IntPtr owner, long bootstrapUntil) {
    // Child ends are closed in this process before the pumps start and the worker resumes; a pump
    // failure cancels the run.
    pipes.ReleaseChildEnds(); pipes.StartPumps(delegate { state.Cancel(CairnAtomicGuardian.Now); }, bootstrapUntil); CairnAtomicJob.Resume(worker);
    // Ready layout, 20 bytes as OwnerRelay expects: u32 pid, u64 birth parsed from its decimal
    // string, u64 current cutoff.
    var ready = new byte[20]; CairnFrame.PutU32(ready, 0, worker.Pid); CairnFrame.PutU64(ready, 4, ulong.Parse(CairnAtomicJob.Birth(worker.Process), System.Globalization.CultureInfo.InvariantCulture)); CairnFrame.PutU64(ready, 12, (ulong)state.Cutoff); Send(CairnFrame.Ready, ready);
    // The listener starts only after Ready is sent, so Ready always takes sequence 1 ahead of any
    // Armed echo.
    var listener = new Thread(ReadGuardian); listener.IsBackground = true; listener.Start();
    // Array order sets the wait indexes: 0 process exit, 1 owner, 2 cancel event, 3 state change.
    var handles = new[] { worker.Process, owner, cancel.SafeWaitHandle.DangerousGetHandle(), state.Changed.SafeWaitHandle.DangerousGetHandle() };
    while (!state.Done(CairnAtomicGuardian.Now)) {
      uint signaled = WaitForMultipleObjects(4, handles, false, CairnAtomicGuardian.RemainingAt(state.Cutoff, CairnAtomicGuardian.Now));
      // 0 uses the exit code as status; 1 or 2 cancels; 3 and the 0x102 timeout just loop, and on
      // the next Done a passed cutoff is latched as deadline. Any other result, including a failed
      // wait, throws.
      if (signaled == 0) state.Finish(CairnAtomicJob.ExitCode(worker.Process), CairnAtomicGuardian.Now); else if (signaled == 1 || signaled == 2) state.Cancel(CairnAtomicGuardian.Now); else if (signaled != 3 && signaled != 0x102) throw new Win32Exception(Marshal.GetLastWin32Error(), "worker wait");
      arm(state.Cutoff);
    }
  }
  public bool Drain(long until) { return pipes.Drain(until); }
  public void Terminal(byte[] payload) { Send(CairnFrame.Terminal, payload); }
  /// <summary>
  /// Null checks cover a constructor that failed before creating pipes or opening the event.
  /// </summary>
  public void Dispose() { if (pipes != null) pipes.Dispose(); if (cancel != null) cancel.Dispose(); }
}
}
