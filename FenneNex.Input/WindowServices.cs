/*
 * Runs a line-based JSON protocol over standard input and output: it reports visible top-level
 * windows and monitors, and it moves one window to another monitor when the lease and grant are
 * fresh. Run checks the arguments and then starts two workers, a 250 ms timer that re-checks
 * authorization and calls Snapshot, and a reader thread that applies lease, grant, revoke and move
 * commands. Both take Gate, so Snapshot, Move and the shared static fields are not touched by the
 * two at once. Snapshot gives each window handle a stable GUID id in Windows, and Move finds its
 * window by that id. An output failure, a lapsed lease or an unknown command sets finished, which
 * ends Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenneNex.Input {
  /// <summary>
  /// Only declared here; WindowServices neither implements nor calls it.
  /// </summary>
  internal interface IBackend { Bounds Desktop { get; } bool ProtectedTarget(int? x,int? y,bool keyboard); void Move(int x,int y); void Button(int button,bool down); void Wheel(int horizontal,int vertical); void Key(KeyStroke key,bool down); }
  internal static class WindowServices {
    [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left,Top,Right,Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X,Y; }
    [StructLayout(LayoutKind.Sequential)] private struct Placement { public int Length,Flags,Show; public Point Minimum,Maximum; public Rect Normal; }
    /// <summary>
    /// Size must be set to the marshaled size of this struct before GetMonitorInfo, as ReadMonitors
    /// does. Device is read into a fixed 32-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct MonitorInfo { public int Size; public Rect Bounds; public Rect Work; public uint Flags; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string Device; }
    private delegate bool WindowCallback(IntPtr window,IntPtr data);
    private delegate bool MonitorCallback(IntPtr monitor,IntPtr dc,ref Rect bounds,IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback,IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc,IntPtr rect,MonitorCallback callback,IntPtr data);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window,uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window,uint command);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window,StringBuilder text,int count);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(IntPtr window,ref Placement placement);
    [DllImport("user32.dll")] private static extern bool SetWindowPlacement(IntPtr window,ref Placement placement);
    [DllImport("user32.dll")] private static extern bool GetWindowDisplayAffinity(IntPtr window,out uint affinity);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")] private static extern IntPtr GetWindowLongPtr(IntPtr window,int index);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr window,int attribute,out uint value,int size);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint x,out uint y);
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access,bool inherit,uint pid);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] private static extern uint GetDriveType(string path);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(IntPtr token,int type,IntPtr buffer,int length,out int needed);
    [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
    [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthority(IntPtr sid,uint index);
    private sealed class Monitor {
      /// <summary>
      /// Dpi stays 96 unless ReadMonitors reads an accepted value.
      /// </summary>
      public IntPtr Handle; public string Name; public Rect Bounds,Work; public double Dpi=96;
      public object Json() { return new { name = Name, bounds = WindowServices.JsonRect(Bounds), work = WindowServices.JsonRect(Work) }; }
    }
    private sealed class Window {
      /// <summary>
      /// Id is a GUID string and is the only window key exposed in JSON. Handle, Pid and Thread
      /// stay internal so Move can check that the handle still belongs to the same thread.
      /// </summary>
      public string Id,Title,App,Monitor; public IntPtr Handle; public uint Pid,Thread; public bool Movable;
      public object Json() { return new { id = Id, title = Title, app = App, monitor = Monitor, canMove = Movable }; }
    }
    /// <summary>
    /// Converts edge coordinates to origin plus size, e.g. Left=-1920, Right=0 gives x=-1920,
    /// width=1920.
    /// </summary>
    private static object JsonRect(Rect r) { return new { x = r.Left,y = r.Top,width = r.Right-r.Left,height = r.Bottom-r.Top }; }
    private static readonly object Gate = new object();
    /// <summary>
    /// Both limits bound what the reader thread accepts from Deserialize and what Emit writes.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024, RecursionLimit = 12 };
    /// <summary>
    /// Keyed by native handle. Entries live only as long as the handle keeps being found by
    /// Snapshot.
    /// </summary>
    private static readonly Dictionary<IntPtr,Window> Windows = new Dictionary<IntPtr,Window>();
    /// <summary>
    /// Cache of AppName results per process id. It is cleared wholesale once it reaches 128
    /// entries.
    /// </summary>
    private static readonly Dictionary<uint,string> Names = new Dictionary<uint,string>();
    private static Stopwatch clock;
    private static LocalPriorityState priority; private static DesktopGuard desktop;
    /// <summary>
    /// lastMove starts at -1000 so the first move passes the 250 ms spacing test in Move. lease and
    /// grantLease are clock readings in milliseconds.
    /// </summary>
    private static long lease,grantLease,lastSnapshot,lastMove = -1000;
    private static uint protectedPid,selfPid,ownIntegrity;
    /// <summary>
    /// finished is written by the timer, the reader and Emit and polled by Run without Gate, hence
    /// volatile.
    /// </summary>
    private static bool dryRun,initialized; private static volatile bool finished;
    private static string epoch,digest; private static IntPtr foreground;
    private static List<Monitor> monitors = new List<Monitor>();
    /// <summary>
    /// Window id mapped to the clock time of its last successful move. Snapshot skips window-opened
    /// notices for that id for 5000 ms.
    /// </summary>
    private static readonly Dictionary<string,long> suppress = new Dictionary<string,long>();
    /// <summary>
    /// Drops control characters and keeps at most length of the rest, then trims. The result can
    /// therefore be shorter than length, and null becomes "".
    /// </summary>
    private static string Clean(string value,int length) {
      if (value == null) return "";
      StringBuilder b = new StringBuilder();
      foreach (char c in value) if (!char.IsControl(c) && b.Length < length) b.Append(c);
      return b.ToString().Trim();
    }
    /// <summary>
    /// Returns the last sub-authority of the SID in the process token's information class 25, or
    /// uint.MaxValue on any failure. Callers treat MaxValue as higher than anything, so an
    /// unreadable process counts as not movable.
    /// </summary>
    private static uint Integrity(uint pid) {
      IntPtr process = OpenProcess(0x1000,false,pid),token = IntPtr.Zero,sid = IntPtr.Zero;
      try {
        if (process == IntPtr.Zero || !OpenProcessToken(process,8,out token)) return uint.MaxValue;
        // The first call only asks for the needed buffer size. Sizes outside 1..4096 are rejected
        // before allocating.
        int needed; GetTokenInformation(token,25,IntPtr.Zero,0,out needed);
        if (needed < 1 || needed > 4096) return uint.MaxValue;
        sid = Marshal.AllocHGlobal(needed);
        if (!GetTokenInformation(token,25,sid,needed,out needed)) return uint.MaxValue;
        // The buffer starts with a pointer to the SID, and the sub-authority count byte selects
        // the last index.
        IntPtr user = Marshal.ReadIntPtr(sid); byte c = Marshal.ReadByte(GetSidSubAuthorityCount(user));
        return c > 0 ? (uint)Marshal.ReadInt32(GetSidSubAuthority(user,(uint)(c-1))) : uint.MaxValue;
      } finally {
        if (sid != IntPtr.Zero) Marshal.FreeHGlobal(sid);
        if (token != IntPtr.Zero) CloseHandle(token);
        if (process != IntPtr.Zero) CloseHandle(process);
      }
    }
    /// <summary>
    /// Collects at most 32 monitors, because returning false from the callback stops the
    /// enumeration.
    /// </summary>
    private static List<Monitor> ReadMonitors() {
      List<Monitor> list = new List<Monitor>();
      EnumDisplayMonitors(IntPtr.Zero,IntPtr.Zero,delegate(IntPtr handle,IntPtr dc,ref Rect rect,IntPtr data) {
        MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
        // DPI stays 96 when GetDpiForMonitor fails, returns an x value outside 48..768, or its
        // entry point is missing.
        if (GetMonitorInfo(handle,ref info)) { double dpi=96; try { uint x,y; if (GetDpiForMonitor(handle,0,out x,out y)==0 && x>=48 && x<=768) dpi=x; } catch(EntryPointNotFoundException) {} list.Add(new Monitor { Handle = handle,Name = info.Device,Bounds = info.Bounds,Work = info.Work,Dpi=dpi }); }
        return list.Count < 32;
      },IntPtr.Zero);
      return list;
    }
    /// <summary>
    /// Decides whether a window is listed. It rejects the protected process, this process, the
    /// shell window, invisible or minimized windows, windows with a nonzero DWM attribute 14, and
    /// windows with a nonzero display affinity. The style checks at the end then filter on the
    /// window's style bits and its owner.
    /// </summary>
    private static bool Ordinary(IntPtr window,out uint pid,out uint thread) {
      // thread is 0 when the handle is no longer valid, which the next check rejects.
      pid = 0; thread = GetWindowThreadProcessId(window,out pid);
      if (thread == 0 || pid == 0 || pid == protectedPid || pid == selfPid || window == GetShellWindow() || !IsWindowVisible(window) || IsIconic(window)) return false;
      uint cloaked;
      if (DwmGetWindowAttribute(window,14,out cloaked,4) == 0 && cloaked != 0) return false;
      uint affinity; if (GetWindowDisplayAffinity(window,out affinity) && affinity != 0) return false;
      long style = GetWindowLongPtr(window,-16).ToInt64(), ex = GetWindowLongPtr(window,-20).ToInt64();
      return (style & 0x40000000) == 0 && (ex & 0x80) == 0 && (GetWindow(window,4) == IntPtr.Zero || (ex & 0x40000) != 0);
    }
    /// <summary>
    /// Takes the process name, then prefers the file description only for a drive-letter path whose
    /// GetDriveType result is 3. Electron processes use the window title. If the process lookup
    /// throws first, the title is kept.
    /// </summary>
    private static string AppName(uint pid,string title) {
      string name; if (Names.TryGetValue(pid,out name)) return name; name = title;
      try {
        using (Process process = Process.GetProcessById((int)pid)) {
          name = process.ProcessName;
          string path = process.MainModule.FileName;
          if (path.Length > 3 && char.IsLetter(path[0]) && path[1]==':' && path[2]=='\\' && GetDriveType(path.Substring(0,3))==3) {
            string description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            if (!string.IsNullOrWhiteSpace(description)) name = description;
          }
          if (string.Equals(process.ProcessName,"electron",StringComparison.OrdinalIgnoreCase)) name = title;
        }
      } catch {}
      // Cached even when it came from the title, so later windows of the same pid reuse the first
      // title-based name.
      name = Clean(name,48); if (Names.Count >= 128) Names.Clear(); Names[pid]=name; return name;
    }
    /// <summary>
    /// A broken or closed output stream sets finished instead of throwing, which makes Run return.
    /// </summary>
    private static void Emit(object value) { try { Console.WriteLine(Json.Serialize(value)); Console.Out.Flush(); } catch(System.IO.IOException) { finished = true; } catch(ObjectDisposedException) { finished = true; } }
    /// <summary>
    /// The lease must have been renewed within 5000 ms. In dry-run mode desktop is null, so only
    /// the lease and finished count.
    /// </summary>
    private static bool Allowed() { return !finished && clock.ElapsedMilliseconds-lease <= 5000 && (desktop == null || desktop.Allowed()); }
    /// <summary>
    /// Rebuilds the window list, then emits a "windows" message when its content changed or at
    /// least 1000 ms passed. It also emits at most one "window-opened" notice per call.
    /// </summary>
    private static void Snapshot() {
      monitors = ReadMonitors(); HashSet<IntPtr> found = new HashSet<IntPtr>(); List<Window> notices = new List<Window>();
      IntPtr focused = GetForegroundWindow(); int inspected = 0;
      EnumWindows(delegate(IntPtr handle,IntPtr data) {
        // Gives up after 512 enumerated handles, whether or not they qualified.
        if (++inspected > 512) return false; uint pid,thread; if (!Ordinary(handle,out pid,out thread)) return true;
        StringBuilder b=new StringBuilder(128); GetWindowText(handle,b,b.Capacity); string title=Clean(b.ToString(),96); if (title.Length==0) return true;
        IntPtr mon=MonitorFromWindow(handle,0); Monitor monitor=monitors.Find(delegate(Monitor m){ return m.Handle==mon; }); if (monitor==null) return true;
        // A handle whose pid or thread changed gets a new GUID, so ids from a handle's earlier
        // owner no longer match in Move.
        Window w; bool fresh=!Windows.TryGetValue(handle,out w)||w.Pid!=pid||w.Thread!=thread;
        if (fresh) w=new Window { Id=Guid.NewGuid().ToString(),Handle=handle,Pid=pid,Thread=thread };
        w.Title=title; w.App=AppName(pid,title); w.Monitor=monitor.Name;
        // A move is offered only when some of the 0xC00000 style bits are set and the target's
        // value from Integrity does not exceed this process's.
        long style=GetWindowLongPtr(handle,-16).ToInt64(); w.Movable=(style&0xC00000)!=0&&!(Integrity(pid)>ownIntegrity); Windows[handle]=w; found.Add(handle);
        // Notices start only after the first Snapshot. They cover new windows and windows that
        // just became foreground, unless moved within the last 5000 ms.
        if (initialized&&(fresh||(handle==focused&&handle!=foreground))&&(!suppress.ContainsKey(w.Id)||clock.ElapsedMilliseconds-suppress[w.Id]>5000)) notices.Add(w);
        // Stops once 40 windows are kept.
        return found.Count<40;
      },IntPtr.Zero);
      List<IntPtr> stale=new List<IntPtr>(); foreach(KeyValuePair<IntPtr,Window> it in Windows) if(!found.Contains(it.Key)) stale.Add(it.Key);
      // Handles not seen this pass are dropped together with their suppression entry.
      foreach(IntPtr s in stale){ suppress.Remove(Windows[s].Id); Windows.Remove(s);}
      foreground=focused;
      List<object> windows=new List<object>(); foreach(Window w in Windows.Values) windows.Add(w.Json());
      List<object> monitorJson=new List<object>(); foreach(Monitor m in monitors) monitorJson.Add(m.Json());
      string focusedId=Windows.ContainsKey(focused)?Windows[focused].Id:null;
      string json=Json.Serialize(new { type="windows",windows=windows,monitors=monitorJson,activeId=focusedId });
      // The digest covers the payload without sampledAt, so the timestamp alone never forces
      // output. Ticks/10000 is milliseconds since year 1, and the subtraction gives Unix epoch
      // milliseconds.
      if (json!=digest || clock.ElapsedMilliseconds-lastSnapshot>=1000) { digest=json;lastSnapshot=clock.ElapsedMilliseconds;Emit(new { type="windows",windows=windows,monitors=monitorJson,activeId=focusedId,sampledAt=DateTime.UtcNow.Ticks/10000-62135596800000L }); }
      initialized=true; if (notices.Count>0) Emit(new { type="window-opened",window=notices[0].Json() });
    }
    /// <summary>
    /// Scales the window by scale and clamps each side to 1..target size. It then keeps the
    /// window's relative position in the free space of source and applies that to the free space of
    /// target. For example, a 1000×700 window at (-1600,100) in source (-1920,40)-(0,1080) with
    /// scale 1.5 becomes 1500×1050; rx=320/920, so left=round(0.348×1060)=369, and
    /// top=round(60/340×350)=62.
    /// </summary>
    internal static Rect Relocate(Rect normal,Rect source,Rect target,double scale) {
      int sw=source.Right-source.Left,sh=source.Bottom-source.Top,tw=target.Right-target.Left,th=target.Bottom-target.Top;
      // Empty rectangles or a scale outside 0.25..4 throw. Monitor DPIs of 48..768 can give ratios
      // beyond that.
      if (sw < 1 || sh < 1 || tw < 1 || th < 1 || scale < .25 || scale > 4) throw new ArgumentException("Invalid monitor geometry");
      int width=Math.Max(1,Math.Min(tw,(int)Math.Round((normal.Right-normal.Left)*scale))),height=Math.Max(1,Math.Min(th,(int)Math.Round((normal.Bottom-normal.Top)*scale)));
      // Free space is floored at 1 and the ratio clamped to 0..1, so a window larger than source
      // lands at the target's top-left corner.
      double rx=Math.Max(0,Math.Min(1,(double)(normal.Left-source.Left)/Math.Max(1,sw-(normal.Right-normal.Left)))),ry=Math.Max(0,Math.Min(1,(double)(normal.Top-source.Top)/Math.Max(1,sh-(normal.Bottom-normal.Top))));
      int left=target.Left+(int)Math.Round(rx*(tw-width)),top=target.Top+(int)Math.Round(ry*(th-height)); return new Rect { Left=left,Top=top,Right=left+width,Bottom=top+height };
    }
    private static string Text(Dictionary<string,object> command,string key) { object v; return command.TryGetValue(key,out v)?v as string:null; }
    /// <summary>
    /// Silent unless requestId parses as a GUID. Otherwise it always answers with a window-result,
    /// even when consent or lookup fails.
    /// </summary>
    private static void Move(Dictionary<string,object> command) {
      string requestId=Text(command,"requestId"),windowId=Text(command,"windowId"),destination=Text(command,"monitor"); Guid parsed; if (!Guid.TryParse(requestId,out parsed)) return;
      string message="Das Fenster kann gerade nicht verschoben werden."; bool moved=false; Rect planned=new Rect();
      // Needs a valid lease and desktop, an epoch equal to the last grant and not revoked, a grant
      // within 2500 ms, and no local priority block.
      bool consent=Allowed()&&epoch!=null&&Text(command,"epoch")==epoch&&clock.ElapsedMilliseconds-grantLease<=2500&&!priority.Blocked;
      // Moves are spaced at least 250 ms apart. lastMove is set before the lookup, so failed
      // attempts also count.
      if (consent&&clock.ElapsedMilliseconds-lastMove>=250) {
        lastMove=clock.ElapsedMilliseconds;
        Window window=null; foreach(Window candidate in Windows.Values) if(candidate.Id==windowId) window=candidate;
        // Monitors are re-read here so that the destination name and source handle match the
        // current layout.
        monitors=ReadMonitors(); Monitor target=monitors.Find(delegate(Monitor m){return m.Name==destination;}); uint pid,thread;
        // Repeats the Snapshot checks against the live handle, so a window that changed owner,
        // became hidden or lost eligibility since the last Snapshot is refused.
        if (window!=null&&target!=null&&window.Movable&&Ordinary(window.Handle,out pid,out thread)&&window.Pid==pid&&window.Thread==thread&&Integrity(pid)<=ownIntegrity) {
          IntPtr current=MonitorFromWindow(window.Handle,0); Monitor source=monitors.Find(delegate(Monitor m){return m.Handle==current;});
          Placement placement=new Placement { Length=Marshal.SizeOf(typeof(Placement)) };
          if (source!=null&&GetWindowPlacement(window.Handle,ref placement)) {
            // The placement rectangle is shifted by the source's work-area offset into the
            // coordinates of Work before relocating.
            Rect normal=placement.Normal; normal.Left+=source.Work.Left-source.Bounds.Left; normal.Right+=source.Work.Left-source.Bounds.Left; normal.Top+=source.Work.Top-source.Bounds.Top; normal.Bottom+=source.Work.Top-source.Bounds.Top;
            // Relocate works in work-area coordinates and the result is shifted back by the
            // target's offset. An exception from Relocate reaches the reader's catch and ends the
            // run.
            planned=Relocate(normal,source.Work,target.Work,target.Dpi/source.Dpi); Rect local=planned; local.Left-=target.Work.Left-target.Bounds.Left; local.Right-=target.Work.Left-target.Bounds.Left; local.Top-=target.Work.Top-target.Bounds.Top; local.Bottom-=target.Work.Top-target.Bounds.Top; placement.Normal=local; placement.Flags|=0x0004;
            // Authorization and priority are checked again just before applying.
            if (Allowed()&&!priority.Blocked) {
              if(dryRun){
                moved=true;
              }else{
                // When Show is 3, the placement is first applied with Show 4 and then, only if
                // that succeeds, again with the original value.
                int show=placement.Show; if(show==3){placement.Show=4;moved=SetWindowPlacement(window.Handle,ref placement);placement.Show=show;if(moved)moved=SetWindowPlacement(window.Handle,ref placement);}else moved=SetWindowPlacement(window.Handle,ref placement);
              }
              if (moved) suppress[window.Id]=clock.ElapsedMilliseconds;
            }
          }
        }
      }
      // plannedBounds is filled only for a successful dry run, where planned holds the computed
      // screen rectangle.
      Emit(new { type="window-result",requestId=requestId,windowId=windowId,ok=moved,message=moved?"Fenster verschoben.":message,dryRun=dryRun,plannedBounds=dryRun&&moved?(object)JsonRect(planned):null });
      // Refreshes state immediately after a real or simulated move rather than waiting for the
      // timer.
      if (moved) Snapshot();
    }
    /// <summary>
    /// Returns 2 for a wrong argument count or a missing or zero --protect-pid, and 1 when this
    /// process's own value from Integrity cannot be read or authorization fails at start. It
    /// returns 0 when the session ends.
    /// </summary>
    internal static int Run(string[] args) {
      if (args.Length<2||args.Length>3) return 2; dryRun=Array.IndexOf(args,"--dry-run")>=0;
      foreach(string a in args) if(a.StartsWith("--protect-pid=")) uint.TryParse(a.Substring(14),out protectedPid);
      if (protectedPid==0) return 2;
      Console.InputEncoding=new UTF8Encoding(false); Console.OutputEncoding=new UTF8Encoding(false); NativeBackend.EnableDpiAwareness();
      selfPid=(uint)Process.GetCurrentProcess().Id; ownIntegrity=Integrity(selfPid);
      if (ownIntegrity==uint.MaxValue) return 1;
      clock=Stopwatch.StartNew();
      // Dry-run mode skips the desktop guard and the local input monitor, so only the lease limits
      // it.
      priority=new LocalPriorityState(delegate(){return clock.ElapsedMilliseconds;},dryRun); desktop=dryRun?null:new DesktopGuard();
      lease=clock.ElapsedMilliseconds;
      LocalInputMonitor monitor=dryRun?null:new LocalInputMonitor(priority); Timer timer=null;
      try {
        if (monitor!=null) monitor.Start();
        if (!Allowed()) return 1;
        Snapshot(); Emit(new { type="ready" });
        // On the first failed check the timer reports a reason once and sets finished. The reason
        // is "desktop-unavailable" only when the lease is still fresh and the guard refuses.
        timer=new Timer(delegate(object state) { lock(Gate) { if(!Allowed()) { Emit(new { type="unavailable",reason=(!finished&&clock.ElapsedMilliseconds-lease<=5000&&desktop!=null&&!desktop.Allowed())?"desktop-unavailable":"authorization-unavailable" }); finished = true; } else Snapshot(); } },null,250,250);
        Thread reader = new Thread(delegate() {
          try {
            string line; bool overflow;
            while ((line=Program.ReadBoundedLine(Console.In,out overflow))!=null) {
            lock(Gate) {
            // An oversized line ends the session instead of being parsed. A malformed one throws
            // into the catch, which also ends it.
            if (finished||overflow) break; Dictionary<string,object> command=Json.Deserialize<Dictionary<string,object>>(line); string type=Text(command,"type");
            // Any type other than these four leaves the loop and ends the session.
            if(type=="lease") lease=clock.ElapsedMilliseconds; else if(type=="grant"){epoch=Text(command,"epoch");grantLease=clock.ElapsedMilliseconds;} else if(type=="revoke")epoch=null; else if(type=="move") Move(command);
            else break;
            }}
          } catch {} finally { finished=true; }
        }){IsBackground=true}; reader.Start();
        while(!finished) Thread.Sleep(50);
        return 0;
      } finally { finished=true; if(timer!=null)timer.Dispose(); if(monitor!=null)monitor.Dispose(); }
    }
    /// <summary>
    /// Checks Relocate on a monitor with a negative origin and mixed DPI, and on a window larger
    /// than both monitors. That second window must fill the target work area exactly, from 0,0 to
    /// 2560,1400.
    /// </summary>
    internal static int SelfTest() {
      Rect source=new Rect{Left=-1920,Top=40,Right=0,Bottom=1080},target=new Rect{Left=0,Top=0,Right=2560,Bottom=1400};
      Rect same=Relocate(new Rect{Left=-1600,Top=100,Right=-600,Bottom=800},source,target,1.5);
      if (same.Right-same.Left!=1500||same.Bottom-same.Top!=1050||same.Left<target.Left||same.Right>target.Right||same.Top<0||same.Bottom>1400) throw new Exception("DPI/negative-origin relocation failed");
      Rect oversized=Relocate(new Rect{Left=-3000,Top=-500,Right=3000,Bottom=2500},source,target,1);
      if (oversized.Left!=0||oversized.Top!=0||oversized.Right!=2560||oversized.Bottom!=1400) throw new Exception("Oversized window clamping failed");
      Console.WriteLine("PASS window relocation: negative origins, work areas, mixed DPI, oversized windows");
      return 0;
    }
  }
}
