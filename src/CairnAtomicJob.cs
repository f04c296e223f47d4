/*
 * Creates a private, unnamed job object, launches children inside or outside it, and cleans up
 * processes that could not be set up fully. The constructor sets a limit flag on the job, reads it
 * back to confirm it, and requires that the job handle is not inheritable. Create and Spawn build
 * a proc-thread attribute list whose native memory is freed on every path. Start and StartPiped
 * hand back children that stay paused until Resume is called. After a failed Create, the job is
 * terminated first and then CleanupChild waits for that exact child, within a bounded time, before
 * its handles are closed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public sealed class CairnAtomicJob:IDisposable{
  /// <summary>
  /// Native layout for the extended limit data read and written with information kind 9; field
  /// order and sizes must match the native struct.
  /// </summary>
  struct Limits{public BasicLimit Basic; public IoCounters Io; public UIntPtr ProcessMemory; public UIntPtr JobMemory; public UIntPtr PeakProcess; public UIntPtr PeakJob;}
  struct BasicLimit{public long ProcessTime; public long JobTime; public uint Flags; public UIntPtr Minimum; public UIntPtr Maximum; public uint ActiveLimit; public UIntPtr Affinity; public uint Priority; public uint Scheduling;}
  struct IoCounters{public ulong ReadOperations; public ulong WriteOperations; public ulong OtherOperations; public ulong ReadBytes; public ulong WriteBytes; public ulong OtherBytes;}
  /// <summary>
  /// Native layout for the accounting data read with kind 1. Count returns only the Active field.
  /// </summary>
  struct Accounting{public long User; public long Kernel; public long PeriodUser; public long PeriodKernel; public uint Faults; public uint Total; public uint Active; public uint Terminated;}
  public struct Child{public IntPtr Process; public IntPtr Thread; public uint Pid; public uint Tid;}
  struct Security{public int Length; public IntPtr Descriptor; public bool Inherit;}
  public struct Startup{public int Size; public IntPtr Reserved; public IntPtr Desktop; public IntPtr Title; public uint PositionX; public uint PositionY; public uint Width; public uint Height; public uint CharsX; public uint CharsY; public uint Fill; public uint Flags; public ushort Show; public ushort ReservedSize; public IntPtr ReservedBytes; public IntPtr Input; public IntPtr Output; public IntPtr Error;}
  struct ExtendedStartup{public Startup Startup; public IntPtr Attributes;}
  IntPtr job;
  /// <summary>
  /// Builds a Win32Exception from the last error of the call that just failed, so it must run
  /// directly after that call.
  /// </summary>
  static void Check(bool result,string operation){if(!result)throw new Win32Exception(Marshal.GetLastWin32Error(),operation+" ("+Marshal.GetLastWin32Error()+")");}
  public long Handle{get{return job.ToInt64();}}
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr CreateJobObject(IntPtr security,string name);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool SetInformationJobObject(IntPtr job,int kind,ref Limits limits,int size);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool QueryInformationJobObject(IntPtr job,int kind,out Limits limits,int size,IntPtr returned);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool QueryInformationJobObject(IntPtr job,int kind,out Accounting counts,int size,IntPtr returned);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool InitializeProcThreadAttributeList(IntPtr list,int count,uint flags,ref IntPtr size);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool UpdateProcThreadAttribute(IntPtr list,uint flags,IntPtr attribute,IntPtr value,IntPtr size,IntPtr previous,IntPtr returned);
  [DllImport("kernel32.dll")]static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CreateProcessW(string application,StringBuilder command,IntPtr processSecurity,IntPtr threadSecurity,bool inherit,uint flags,IntPtr environment,string directory,ref ExtendedStartup startup,out Child child);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr CreateFileW(string name,uint access,uint share,ref Security security,uint disposition,uint flags,IntPtr template);
  [DllImport("ntdll.dll")]static extern int NtQueryObject(IntPtr handle,int kind,byte[] information,int length,IntPtr returned);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool IsProcessInJob(IntPtr process,IntPtr job,out bool member);
  [DllImport("kernel32.dll",SetLastError=true)]static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool TerminateJobObject(IntPtr job,uint code);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool TerminateProcess(IntPtr process,uint code);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool DuplicateHandle(IntPtr sourceProcess,IntPtr source,IntPtr targetProcess,out IntPtr target,uint access,bool inherit,uint options);
  [DllImport("kernel32.dll")]static extern IntPtr GetCurrentProcess();
  [DllImport("kernel32.dll")]static extern IntPtr GetStdHandle(int kind);
  [DllImport("kernel32.dll")]static extern ulong GetTickCount64();
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetHandleInformation(IntPtr handle,out uint flags);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetProcessTimes(IntPtr process,out long creation,out long exit,out long kernel,out long user);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool GetExitCodeProcess(IntPtr process,out uint code);
  [DllImport("kernel32.dll",SetLastError=true)]public static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll",SetLastError=true)]public static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
  /// <summary>
  /// Any failure after the job exists calls Dispose to close the handle and then rethrows, so a
  /// half-configured job never escapes the constructor.
  /// </summary>
  public CairnAtomicJob(){
    job=CreateJobObject(IntPtr.Zero,null);
    Check(job!=IntPtr.Zero,"CreateJobObject");
    try{
      Limits limits=new Limits();
      limits.Basic.Flags=0x2000;
      Check(SetInformationJobObject(job,9,ref limits,Marshal.SizeOf(typeof(Limits))),"SetInformationJobObject");
      Limits actual;
      // The limit is read back because a successful set alone is not trusted. The flags must equal
      // 0x2000 exactly, so any extra or missing flag is rejected.
      Check(QueryInformationJobObject(job,9,out actual,Marshal.SizeOf(typeof(Limits)),IntPtr.Zero),"QueryInformationJobObject limits");
      uint flags;
      Check(GetHandleInformation(job,out flags),"GetHandleInformation");
      // HANDLE_FLAG_INHERIT must be clear before opaque child work can exist.
      if(actual.Basic.Flags!=0x2000||(flags&1)!=0)throw new Exception("job limits or inheritance mismatch");
    }catch{Dispose();throw;}
  }
  /// <summary>
  /// The fault argument picks deliberate failure paths. "assignment" passes a query-only duplicate
  /// of the job handle, "attribute" swaps the attribute number for int.MaxValue, and "post-create"
  /// writes pid:birth to a "startup" file and then blocks forever. On success the caller owns
  /// child.Process and child.Thread.
  /// </summary>
  public Child Create(string executable,string command,string directory,string fault,long cleanupUntil=long.MaxValue){
    IntPtr bytes=IntPtr.Zero,list=IntPtr.Zero,handlePage=IntPtr.Zero,queryOnlyHandle=IntPtr.Zero;bool initialized=false,created=false;Child child=new Child();
    try{
      // This sizing probe passes no list and must fail with error 122 while reporting a nonzero
      // size. Any other outcome aborts before memory is allocated.
      InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref bytes);
      if(bytes==IntPtr.Zero||Marshal.GetLastWin32Error()!=122)throw new Exception("attribute size unavailable");
      list=Marshal.AllocHGlobal(bytes);Check(InitializeProcThreadAttributeList(list,1,0,ref bytes),"InitializeProcThreadAttributeList");initialized=true;
      // The job attribute takes a pointer to an array of handles, so the handle value is stored in
      // its own native slot.
      handlePage=Marshal.AllocHGlobal(IntPtr.Size);
      IntPtr requested=job;
      if(fault=="assignment"){Check(DuplicateHandle(GetCurrentProcess(),job,GetCurrentProcess(),out queryOnlyHandle,0x00000004,false,0),"query-only job handle");requested=queryOnlyHandle;}
      Marshal.WriteIntPtr(handlePage,requested);
      Check(UpdateProcThreadAttribute(list,0,new IntPtr(fault=="attribute"?int.MaxValue:0x0002000d),handlePage,new IntPtr(IntPtr.Size),IntPtr.Zero,IntPtr.Zero),"UpdateProcThreadAttribute JOB_LIST");
      ExtendedStartup startup=new ExtendedStartup();startup.Startup.Size=Marshal.SizeOf(typeof(ExtendedStartup));startup.Attributes=list;
      Check(CreateProcessW(executable,new StringBuilder(command),IntPtr.Zero,IntPtr.Zero,false,0x00080004,IntPtr.Zero,directory,ref startup,out child),"CreateProcessW JOB_LIST");
      created=true;
      if(fault=="post-create"){
        File.WriteAllText(Path.Combine(directory,"startup"),child.Pid+":"+Birth(child.Process));
        using(ManualResetEvent rendezvous=new ManualResetEvent(false))rendezvous.WaitOne();
      }
      return child;
    }catch{
      if(created){
        try{
          // The remaining wait is clamped to 0 through 10000 ms. For example, cleanupUntil = now +
          // 3000 gives 3000, the default long.MaxValue gives 10000, and a past deadline gives 0.
          // Because of the nested finally blocks, the handles are closed even if Terminate or the
          // cleanup throws.
          try{Terminate();}finally{long fixedNow=checked((long)GetTickCount64());CleanupChild(child,cleanupUntil<=fixedNow?0:(uint)Math.Min(10000L,cleanupUntil-fixedNow));}
        }finally{CloseHandle(child.Thread);CloseHandle(child.Process);}
      }
      throw;
    }finally{if(queryOnlyHandle!=IntPtr.Zero)CloseHandle(queryOnlyHandle);if(initialized)DeleteProcThreadAttributeList(list);if(handlePage!=IntPtr.Zero)Marshal.FreeHGlobal(handlePage);if(list!=IntPtr.Zero)Marshal.FreeHGlobal(list);}
  }
  /// <summary>
  /// Opens NUL as an inheritable handle, with write access for output and read access otherwise.
  /// The invalid-handle value -1 is treated as failure.
  /// </summary>
  static IntPtr OpenNull(bool write){Security security=new Security();security.Length=Marshal.SizeOf(typeof(Security));security.Inherit=true;IntPtr handle=CreateFileW("NUL",write?0x40000000u:0x80000000u,3,ref security,3,0x00000080,IntPtr.Zero);Check(handle!=new IntPtr(-1),"open NUL");return handle;}
  /// <summary>
  /// With no handles given, three NUL handles are opened: index 0 for reading, and 1 and 2 for
  /// writing. Handles passed by the caller are used as they are and never closed here. A
  /// wrong-length array throws before anything is allocated.
  /// </summary>
  static Child Spawn(string executable,string command,string directory,IntPtr memberJob,bool suspended,IntPtr[] inherited=null){
    IntPtr[] stdio=inherited??new IntPtr[3];if(stdio.Length!=3)throw new ArgumentException("exactly three stdio handles are required");
    IntPtr bytes=IntPtr.Zero,list=IntPtr.Zero,handleList=IntPtr.Zero,job=IntPtr.Zero;bool initialized=false;Child child=new Child();
    try{
      if(inherited==null)for(int at=0;at<3;at++)stdio[at]=OpenNull(at!=0);
      // One attribute always restricts inheritance to the three stdio handles. A second attribute
      // is added only when a job is given.
      int attributes=memberJob==IntPtr.Zero?1:2;
      InitializeProcThreadAttributeList(IntPtr.Zero,attributes,0,ref bytes);if(bytes==IntPtr.Zero||Marshal.GetLastWin32Error()!=122)throw new Exception("attribute size unavailable");
      list=Marshal.AllocHGlobal(bytes);Check(InitializeProcThreadAttributeList(list,attributes,0,ref bytes),"InitializeProcThreadAttributeList");initialized=true;
      handleList=Marshal.AllocHGlobal(3*IntPtr.Size);
      for(int at=0;at<3;at++)Marshal.WriteIntPtr(handleList,at*IntPtr.Size,stdio[at]);
      Check(UpdateProcThreadAttribute(list,0,new IntPtr(0x00020002),handleList,new IntPtr(3*IntPtr.Size),IntPtr.Zero,IntPtr.Zero),"UpdateProcThreadAttribute HANDLE_LIST");
      if(memberJob!=IntPtr.Zero){
        job=Marshal.AllocHGlobal(IntPtr.Size);Marshal.WriteIntPtr(job,memberJob);
        Check(UpdateProcThreadAttribute(list,0,new IntPtr(0x0002000d),job,new IntPtr(IntPtr.Size),IntPtr.Zero,IntPtr.Zero),"UpdateProcThreadAttribute JOB_LIST");
      }
      ExtendedStartup startup=new ExtendedStartup();startup.Startup.Size=Marshal.SizeOf(typeof(ExtendedStartup));startup.Attributes=list;startup.Startup.Flags=0x00000100;
      startup.Startup.Input=stdio[0];startup.Startup.Output=stdio[1];startup.Startup.Error=stdio[2];
      // Inheritance is switched on here, but the handle-list attribute limits the child to exactly
      // the three stdio handles.
      Check(CreateProcessW(executable,new StringBuilder(command),IntPtr.Zero,IntPtr.Zero,true,0x08080000|(suspended?4u:0u),IntPtr.Zero,directory,ref startup,out child),"CreateProcessW");
      return child;
    }finally{
      if(initialized)DeleteProcThreadAttributeList(list);
      // Only NUL handles opened here are closed. The zero check covers an OpenNull failure partway
      // through the loop.
      if(inherited==null)foreach(IntPtr handle in stdio)if(handle!=IntPtr.Zero)CloseHandle(handle);
      if(job!=IntPtr.Zero)Marshal.FreeHGlobal(job);
      if(handleList!=IntPtr.Zero)Marshal.FreeHGlobal(handleList);if(list!=IntPtr.Zero)Marshal.FreeHGlobal(list);
    }
  }
  /// <summary>
  /// Launches outside any job and running at once, with all stdio on NUL.
  /// </summary>
  public static Child Launch(string executable,string command,string directory){return Spawn(executable,command,directory,IntPtr.Zero,false,null);}
  /// <summary>
  /// Gives the child NUL for input and inheritable duplicates of this process's standard output and
  /// error. All three are closed after Spawn, since the child holds its own inherited copies by
  /// then.
  /// </summary>
  public static Child LaunchRelay(string executable,string command,string directory){
    IntPtr[] handles=new IntPtr[3];
    try{handles[0]=OpenNull(false);for(int at=1;at<3;at++)Check(DuplicateHandle(GetCurrentProcess(),GetStdHandle(at==1?-11:-12),GetCurrentProcess(),out handles[at],0,true,2),"duplicate relay handle");return Spawn(executable,command,directory,IntPtr.Zero,false,handles);}
    finally{foreach(IntPtr handle in handles)if(handle!=IntPtr.Zero)CloseHandle(handle);}
  }
  /// <summary>
  /// The child is placed in this job and left suspended, so the caller must call Resume after any
  /// checks such as Verify.
  /// </summary>
  public Child Start(string executable,string command,string directory){return Spawn(executable,command,directory,job,true,null);}
  /// <summary>
  /// The endpoints array must hold three handles. The caller keeps ownership and must close them.
  /// </summary>
  public Child StartPiped(string executable,string command,string directory,IntPtr[] endpoints){return Spawn(executable,command,directory,job,true,endpoints);}
  /// <summary>
  /// Reads the uint at byte offset 8 of the 56-byte NtQueryObject result as the handle total. Any
  /// value other than 1 throws, as does a nonzero status.
  /// </summary>
  public void RequireSoleHandle(){byte[] information=new byte[56];int status=NtQueryObject(job,0,information,information.Length,IntPtr.Zero);if(status!=0)throw new Exception("job handle count unavailable ("+status+")");uint total=BitConverter.ToUInt32(information,8);if(total!=1)throw new Exception("job has "+total+" handles");}
  public void Verify(Child child){bool member;Check(IsProcessInJob(child.Process,job,out member),"IsProcessInJob");if(!member)throw new Exception("worker outside private job");}
  /// <summary>
  /// The creation time, as an invariant decimal string, pairs with the pid to identify one process
  /// instance, as in the "pid:birth" startup file.
  /// </summary>
  public static string Birth(IntPtr process){long creation,exit,kernel,user;Check(GetProcessTimes(process,out creation,out exit,out kernel,out user),"GetProcessTimes");return creation.ToString(CultureInfo.InvariantCulture);}
  public static uint ExitCode(IntPtr process){uint code;Check(GetExitCodeProcess(process,out code),"GetExitCodeProcess");return code;}
  /// <summary>
  /// A zero job handle asks whether the current process belongs to any job at all.
  /// </summary>
  public static bool InsideSshdJob(){bool member;Check(IsProcessInJob(GetCurrentProcess(),IntPtr.Zero,out member),"sshd job membership");return member;}
  /// <summary>
  /// ResumeThread returns the previous suspend count, and 0xffffffff marks failure.
  /// </summary>
  public static void Resume(Child child){if(ResumeThread(child.Thread)==0xffffffff)throw new Win32Exception(Marshal.GetLastWin32Error(),"ResumeThread");}
  public static bool Member(IntPtr process,IntPtr job){bool member;Check(IsProcessInJob(process,job,out member),"IsProcessInJob observer");return member;}
  public static uint Count(IntPtr job){Accounting counts;Check(QueryInformationJobObject(job,1,out counts,Marshal.SizeOf(typeof(Accounting)),IntPtr.Zero),"QueryInformationJobObject active");return counts.Active;}
  public static void CleanupChild(Child child,uint remaining){
    // A reusable descendant is never terminated after TerminateJobObject has
    // released this retained Process handle.  Exact exit is required instead
    // of reading the Win32 boolean that an attacker-controlled racer can mask.
    if(WaitForSingleObject(child.Process,0)==0)return;
    bool requested=TerminateProcess(child.Process,0x4341);
    int cause=Marshal.GetLastWin32Error();
    // Only the wait outcome decides success. Failure reports 258 when the terminate request was
    // accepted, and otherwise the error saved from TerminateProcess.
    if(WaitForSingleObject(child.Process,remaining)!=0)throw new Win32Exception(requested?258:cause,"exact child termination unconfirmed");
  }
  public uint Active(){return Count(job);}
  /// <summary>
  /// Uses the same exit code 0x4341 as CleanupChild.
  /// </summary>
  public void Terminate(){Check(TerminateJobObject(job,0x4341),"TerminateJobObject");}
  /// <summary>
  /// The field is cleared before CloseHandle, so a second Dispose does nothing even if the first
  /// close threw.
  /// </summary>
  public void Dispose(){if(job!=IntPtr.Zero){IntPtr closing=job;job=IntPtr.Zero;Check(CloseHandle(closing),"CloseHandle job");}}
}
