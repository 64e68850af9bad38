/*
 * Captures one monitor and hands each frame to the parent process. CaptureProgram builds a
 * CursorFreeCapture from five command-line arguments; that object owns one Direct3D 11 device, a
 * GPU query, a capture session and a table of textures lent to the parent. Each arriving frame is
 * copied into a new texture, waited on through the query, exported as a handle duplicated into the
 * parent, and announced as a JSON "frame" line; the texture stays alive until a matching "release"
 * command. A background thread reads JSON commands from standard input, while the main thread
 * polls the pointer every 20 ms and writes "cursor" lines. The gate lock serializes
 * reconfiguration, frame handling, cursor reads and commands, and captureKey ties callbacks to the
 * current configuration's token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Web.Script.Serialization;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

internal static class CaptureProgram {
    [MTAThread]
    private static int Main(string[] args) {
        try {
            // Expects the parent process id, x, y, frame rate and a capture token; any other count
            // exits with code 2 and writes nothing.
            if (args.Length != 5) return 2;
            // Dispose runs before the catch block, even when Run or construction later throws, so
            // textures, the parent handle and device objects are freed before the error line is
            // written.
            using (var capture = new CursorFreeCapture(
                    int.Parse(args[0]),
                    int.Parse(args[1]),
                    int.Parse(args[2]),
                    int.Parse(args[3]),
                    args[4])) {
                capture.Run();
            }
            return 0;
        } catch (Exception exception) {
            // Parse, setup and run failures all end here as one JSON error line with exit code 1;
            // the token is echoed only when all five arguments were given.
            Console.WriteLine(new JavaScriptSerializer().Serialize(new {
                type = "error",
                token = args.Length == 5 ? args[4] : null,
                message = exception.Message
            }));
            return 1;
        }
    }
}

internal sealed class CursorFreeCapture : IDisposable {
    /// <summary>
    /// Pairs the local texture reference with the handle value that exists in the parent process;
    /// Release frees both together.
    /// </summary>
    private sealed class TextureLease {
        internal IntPtr Texture;
        internal IntPtr Handle;
    }

    private IntPtr device;
    private IntPtr context;
    private IntPtr parentProcess;
    /// <summary>
    /// Ended after each GPU copy and polled with GetData, so a frame line is written only once
    /// GetData reports the query done.
    /// </summary>
    private IntPtr query;
    private IDirect3DDevice projectedDevice;
    private Direct3D11CaptureFramePool pool;
    private GraphicsCaptureSession session;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly object gate = new object();
    /// <summary>
    /// Frames announced to the parent but not yet released, keyed by frame id; FrameArrived drops
    /// new frames while three are held.
    /// </summary>
    private readonly Dictionary<int, TextureLease> outstanding =
        new Dictionary<int, TextureLease>();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private volatile bool stopped;
    private int fps = 60;
    /// <summary>
    /// Clock time in milliseconds before which frames are dropped; Configure resets it to 0 so the
    /// first frame of a new session passes.
    /// </summary>
    private double nextFrame;
    private int counter;
    private int originX, originY;
    /// <summary>
    /// Token of the active configuration, or null while paused; volatile because the Closed and
    /// error handlers read it without holding gate.
    /// </summary>
    private volatile string captureKey;
    private int captureWidth, captureHeight;
    /// <summary>
    /// Timestamp of the last "lease" command; once it is more than five seconds old, frames are
    /// dropped and Run returns.
    /// </summary>
    private long lease = Stopwatch.GetTimestamp();
    /// <summary>
    /// Sentinel values no real reading matches, so the first cursor poll after start or
    /// reconfiguration always counts as a change and sends the shape.
    /// </summary>
    private IntPtr lastCursor = new IntPtr(-1);
    private int cursorX = int.MinValue, cursorY = int.MinValue, cursorFlags = -1;
    private double lastCursorSent;

    /// <summary>
    /// The device, the WinRT device wrapper and the query must exist before Configure, which builds
    /// the frame pool on projectedDevice.
    /// </summary>
    public CursorFreeCapture(int parent, int x, int y, int requestedFps, string token) {
        NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4));
        if (!GraphicsCaptureSession.IsSupported())
            throw new NotSupportedException("Windows Graphics Capture unavailable");
        // Kept for the whole run as the target of every frame's handle duplication and as the
        // source when a frame is released.
        parentProcess = NativeMethods.OpenProcess(0x1040, false, parent);
        if (parentProcess == IntPtr.Zero) throw new InvalidOperationException("Capture owner unavailable");
        // fps is clamped to 1..120; for example 0 becomes 1 and 240 becomes 120.
        originX = x; originY = y; fps = Math.Max(1, Math.Min(120, requestedFps));
        uint level;
        Marshal.ThrowExceptionForHR(NativeMethods.D3D11CreateDevice(
            IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7,
            out device, out level, out context));
        // The device is held twice: as a raw pointer for vtable calls and as the WinRT
        // IDirect3DDevice the frame pool needs; the temporary interface pointers are released in
        // the finally blocks.
        var dxgi = NativeMethods.Query(device, "54ec77fa-1377-44e6-8c32-88fd5f44c84c");
        IntPtr inspectable;
        try {
            Marshal.ThrowExceptionForHR(NativeMethods.CreateDirect3D11DeviceFromDXGIDevice(
                dxgi, out inspectable));
            try { projectedDevice = (IDirect3DDevice)Marshal.GetObjectForIUnknown(inspectable); }
            finally { Marshal.Release(inspectable); }
        } finally { Marshal.Release(dxgi); }
        var description = new NativeMethods.QueryDesc();
        // Calls the device's CreateQuery vtable slot directly with the zero-initialized
        // description.
        Marshal.ThrowExceptionForHR(NativeMethods.Method<NativeMethods.CreateQuery>(device,
                NativeMethods.DeviceCreateQuery)(device, ref description, out query));
        Configure(x, y, requestedFps, token);
    }

    /// <summary>
    /// Detaches session and pool under gate and clears captureKey, so in-flight callbacks see a
    /// token mismatch and return; the old objects are disposed after the lock is released.
    /// </summary>
    private void Pause() {
        GraphicsCaptureSession oldSession;
        Direct3D11CaptureFramePool oldPool;
        lock (gate) {
            captureKey = null;
            oldSession = session;
            oldPool = pool;
            session = null;
            pool = null;
        }
        if (oldSession != null) oldSession.Dispose();
        if (oldPool != null) oldPool.Dispose();
    }

    /// <summary>
    /// The token is checked as a GUID before anything changes, so an invalid token throws and
    /// leaves the current capture running.
    /// </summary>
    private void Configure(int x, int y, int requestedFps, string token) {
        Guid requestedKey;
        if (!Guid.TryParse(token, out requestedKey)) throw new ArgumentException("Invalid capture token");
        // The previous session is torn down first; its handlers captured the old token and stop
        // matching once captureKey is replaced.
        Pause();
        lock (gate) {
            captureKey = token; originX = x; originY = y;
            fps = Math.Max(1, Math.Min(120, requestedFps)); nextFrame = 0;
            // Resetting these sentinels makes the next cursor poll resend position and shape for
            // the new monitor.
            lastCursor = new IntPtr(-1); cursorFlags = -1;
            // The monitor containing point (x, y) becomes a capture item through the interop
            // factory, and the returned pointer is released once wrapped.
            var factory = (NativeMethods.CaptureInterop)WindowsRuntimeMarshal
                .GetActivationFactory(typeof(GraphicsCaptureItem));
            var captureId = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
            var itemPointer = factory.CreateForMonitor(
                NativeMethods.MonitorFromPoint(new NativeMethods.Point(x, y), 0), ref captureId);
            GraphicsCaptureItem item;
            try { item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPointer); }
            finally { Marshal.Release(itemPointer); }
            // With a free-threaded pool of two buffers, FrameArrived is raised on a worker thread
            // rather than on the configuring thread.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                projectedDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2,
                item.Size);
            session = pool.CreateCaptureSession(item);
            // The setting is read back, and configuration fails if the pointer would still be
            // drawn into frames.
            session.IsCursorCaptureEnabled = false;
            if (session.IsCursorCaptureEnabled)
                throw new NotSupportedException("Cursor-free capture unavailable");
            // Handlers are attached by reflection through the add_ accessors; each lambda captures
            // this configuration's token.
            typeof(Direct3D11CaptureFramePool).GetMethod("add_FrameArrived")
                .Invoke(pool, new object[] { new Windows.Foundation.TypedEventHandler
                    <Direct3D11CaptureFramePool, object>((sender, o) => FrameArrived(sender, o, token)) });
            // Closing the item stops the whole helper only while it still belongs to the current
            // configuration.
            typeof(GraphicsCaptureItem).GetMethod("add_Closed").Invoke(
                item, new object[] { new Windows.Foundation.TypedEventHandler
                    <GraphicsCaptureItem, object>((sender, o) => { if (captureKey == token) stopped = true; }) });
            captureWidth = item.Size.Width; captureHeight = item.Size.Height;
            // Written before StartCapture and while gate is held, so the parent learns the size
            // before any frame line for this token.
            Write(new { type = "ready", token = token, width = captureWidth,
                height = captureHeight, cursorEmbedded = false });
            session.StartCapture();
        }
    }

    /// <summary>
    /// Locks on the serializer so lines from the frame, cursor and error paths never interleave on
    /// standard output.
    /// </summary>
    private void Write(object value) {
        lock (json) { Console.WriteLine(json.Serialize(value)); }
    }

    /// <summary>
    /// Runs once per frame on a pool thread. The frame is taken and disposed even when it is
    /// dropped, so both pool buffers keep cycling.
    /// </summary>
    private void FrameArrived(Direct3D11CaptureFramePool sender, object args, string token) {
        try {
            using (var frame = sender.TryGetNextFrame()) {
                if (frame == null || stopped) return;
                lock (gate) {
                    if (captureKey != token) return;
                    double time = clock.Elapsed.TotalMilliseconds;
                    // A frame is dropped when three are unreleased, when it is more than half a
                    // millisecond early, or when the lease is older than five seconds.
                    if (outstanding.Count >= 3 || time + .5 < nextFrame ||
                            Stopwatch.GetTimestamp() - lease >
                            5L * Stopwatch.Frequency) return;
                    double interval = 1000.0 / fps;
                    // At 60 fps the interval is 16.67 ms: with nextFrame 100, a frame at 101 sets
                    // it to max(116.67, 109.33) = 116.67 and keeps the cadence; after a gap, a
                    // frame at 500 sets it to max(133.33, 508.33) = 508.33, so no burst of
                    // catch-up frames follows.
                    nextFrame = Math.Max(nextFrame + interval, time + interval * .5);
                    int width = frame.ContentSize.Width, height = frame.ContentSize.Height;
                    // Sizes outside 1..16384 throw; the catch below then reports the error and
                    // stops the run.
                    if (width < 1 || height < 1 || width > 16384 || height > 16384)
                        throw new InvalidOperationException("Invalid capture dimensions");
                    // The pool buffers keep the size fixed at configuration, so after the monitor's
                    // resolution or scale changes the pool is recreated at the new size, the size is
                    // announced again, and this frame, still in an old buffer, is dropped.
                    if (width != captureWidth || height != captureHeight) {
                        sender.Recreate(projectedDevice,
                            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2,
                            frame.ContentSize);
                        captureWidth = width; captureHeight = height;
                        Write(new { type = "ready", token = token, width = captureWidth,
                            height = captureHeight, cursorEmbedded = false });
                        return;
                    }
                    var accessId = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                    // Unwraps the frame surface to a native interface pointer, which is released
                    // in finally.
                    var source = ((NativeMethods.SurfaceAccess)frame.Surface).GetInterface(ref accessId);
                    IntPtr texture = IntPtr.Zero, resource = IntPtr.Zero, shared = IntPtr.Zero;
                    try {
                        // Each frame gets a new texture of the content size with the flags shown;
                        // the parent receives this copy, not the pool buffer, which goes back to
                        // the pool when frame is disposed.
                        var description = new NativeMethods.TextureDesc {
                            Width = (uint)width, Height = (uint)height, MipLevels = 1,
                            ArraySize = 1, Format = 87, SampleCount = 1, BindFlags = 0x28,
                            MiscFlags = 0x802
                        };
                        Marshal.ThrowExceptionForHR(NativeMethods.Method<NativeMethods.CreateTexture>(
                            device, NativeMethods.DeviceCreateTexture).Invoke(device,
                            ref description, IntPtr.Zero, out texture));
                        NativeMethods.Method<NativeMethods.CopyResource>(context,
                            NativeMethods.ContextCopyResource).Invoke(context, texture, source);
                        // Ending the query after the copy and flushing lets GetData report when
                        // the GPU has reached that point.
                        NativeMethods.Method<NativeMethods.End>(context,
                            NativeMethods.ContextEnd).Invoke(context, query);
                        NativeMethods.Method<NativeMethods.Flush>(context,
                            NativeMethods.ContextFlush).Invoke(context);
                        var wait = Stopwatch.StartNew();
                        int done, result;
                        // Yields while GetData returns 1, for at most 100 ms; any other result, or
                        // done still 0, fails the frame and stops capture.
                        do {
                            result = NativeMethods.Method<NativeMethods.GetData>(context,
                                NativeMethods.ContextGetData)(context, query, out done, 4, 0);
                            if (result == 1) Thread.Yield();
                        } while (result == 1 && wait.ElapsedMilliseconds < 100);
                        if (result != 0 || done == 0) throw new InvalidOperationException("GPU copy timed out");
                        // Queries the texture for the interface with this GUID; its
                        // ResourceSharedHandle slot creates the handle that is shared.
                        resource = NativeMethods.Query(texture, "30961379-4609-4A41-998E-54FE567EE0C1");
                        Marshal.ThrowExceptionForHR(NativeMethods.Method<NativeMethods.SharedHandle>(resource,
                                NativeMethods.ResourceSharedHandle)(resource, IntPtr.Zero,
                                0x80000001, IntPtr.Zero, out shared));
                        IntPtr duplicated;
                        // The handle is duplicated into the parent; the local handle is closed in
                        // finally, and the parent's copy is stored in the lease.
                        if (!NativeMethods.DuplicateHandle(NativeMethods.GetCurrentProcess(), shared,
                                parentProcess, out duplicated, 0, false, 2))
                            throw new InvalidOperationException("Texture transfer failed");
                        // Frame ids start at 1; checked makes an overflow past int.MaxValue throw
                        // rather than reuse ids.
                        int id = checked(++counter);
                        outstanding.Add(id, new TextureLease { Texture = texture, Handle = duplicated });
                        // Zeroing moves the texture reference into the lease, so the finally block
                        // does not release it.
                        texture = IntPtr.Zero;
                        // The handle is sent as a decimal string of its value in the parent, and
                        // timestamp is in microseconds of clock.
                        Write(new { type = "frame", token = token, id = id,
                            handle = duplicated.ToInt64().ToString(CultureInfo.InvariantCulture), width = width,
                            height = height, timestamp = checked((long)(clock.Elapsed.TotalMilliseconds * 1000.0)) });
                    } finally {
                        if (shared != IntPtr.Zero) NativeMethods.CloseHandle(shared);
                        if (resource != IntPtr.Zero) Marshal.Release(resource);
                        if (texture != IntPtr.Zero) Marshal.Release(texture);
                        Marshal.Release(source);
                    }
                }
            }
        } catch (Exception exception) {
            // Errors from an outdated configuration are ignored; those of the current one are
            // reported and end the run.
            if (captureKey == token) {
                Write(new { type = "error", token = token, message = exception.Message });
                stopped = true;
            }
        }
    }


    /// <summary>
    /// Called every 20 ms under gate; position is relative to the configured origin point, a line
    /// is sent on change or at least once a second, and every exception is swallowed.
    /// </summary>
    private void ReadCursor() {
        try {
            var info = new NativeMethods.CursorInfo();
            info.Size = Marshal.SizeOf(typeof(NativeMethods.CursorInfo));
            if (!NativeMethods.GetCursorInfo(ref info)) return;
            int x = checked(info.Position.X - originX), y = checked(info.Position.Y - originY);
            // Visible needs bit 0 of Flags and a position inside the capture size; with width
            // 1920, x = 1920 counts as outside.
            bool visible = (info.Flags & 1) != 0 && x >= 0 && y >= 0 &&
                x < captureWidth && y < captureHeight;
            string image = null;
            int imageWidth = 0, imageHeight = 0;
            int hotspotX = 0, hotspotY = 0;
            NativeMethods.IconInfo icon;
            // The shape is encoded only when the cursor handle differs from the last one sent and
            // GetIconInfo succeeds; the icon bitmaps are deleted in finally.
            if (info.Cursor != lastCursor && info.Cursor != IntPtr.Zero &&
                    NativeMethods.GetIconInfo(info.Cursor, out icon)) {
                try {
                    using (var bitmap = Icon.FromHandle(info.Cursor).ToBitmap()) {
                        // Shapes wider or taller than 128 pixels, or larger than 64 KiB as PNG,
                        // are left out, so the line carries no shape.
                        if (bitmap.Width <= 128 && bitmap.Height <= 128) {
                            using (var stream = new MemoryStream()) {
                                bitmap.Save(stream, ImageFormat.Png);
                                if (stream.Length <= 65536) {
                                    image = Convert.ToBase64String(stream.ToArray());
                                    imageWidth = bitmap.Width; imageHeight = bitmap.Height;
                                    // The hotspot is clamped into the image: a hotspot of 40 on a
                                    // 32-pixel-wide image becomes 31.
                                    hotspotX = checked((int)Math.Min(icon.X, (uint)imageWidth - 1));
                                    hotspotY = checked((int)Math.Min(icon.Y, (uint)imageHeight - 1));
                                }
                            }
                        }
                    }
                } finally {
                    if (icon.Mask != IntPtr.Zero) NativeMethods.DeleteObject(icon.Mask);
                    if (icon.Color != IntPtr.Zero) NativeMethods.DeleteObject(icon.Color);
                }
            }
            double time = clock.Elapsed.TotalMilliseconds;
            // A new shape, a move or changed flags counts as a change; otherwise a line is still
            // sent once a second, and the stored state updates only when a line goes out.
            bool changed = image != null || x != cursorX || y != cursorY ||
                info.Flags != cursorFlags;
            if (changed || time - lastCursorSent >= 1000) {
                lastCursor = info.Cursor; cursorX = x; cursorY = y;
                cursorFlags = info.Flags; lastCursorSent = time;
                // The token is whatever captureKey holds, which Run ensures is non-null when it
                // calls this.
                Write(new { type = "cursor", token = captureKey, x = x, y = y,
                    visible = visible, shape = image, width = imageWidth,
                    height = imageHeight, hotX = hotspotX, hotY = hotspotY });
            }
        } catch { }
    }

    /// <summary>
    /// Starts the command reader, then polls the cursor on this thread until stopped or the lease
    /// expires; returning lets Main dispose everything.
    /// </summary>
    public void Run() {
        var input = new Thread(() => {
            try {
                var serializer = new JavaScriptSerializer();
                string line;
                // A line over 512 characters, a missing or unknown type, or any exception ends the
                // reader, and its finally block stops the whole run.
                while (!stopped && (line = Console.ReadLine()) != null) {
                    if (line.Length > 512) break;
                    var message = serializer.Deserialize<Dictionary<string, object>>(line);
                    object value;
                    if (!message.TryGetValue("type", out value)) break;
                    if ((string)value == "capture") {
                        // Configure and Pause take gate themselves; the other commands run inside
                        // gate below.
                        Configure(Convert.ToInt32(message["x"]), Convert.ToInt32(message["y"]),
                            Convert.ToInt32(message["fps"]), (string)message["token"]);
                    } else if ((string)value == "pause") Pause();
                    else lock (gate) {
                        if ((string)value == "lease") lease = Stopwatch.GetTimestamp();
                        else if ((string)value == "fps") {
                            fps = Math.Max(1, Math.Min(120, Convert.ToInt32(message["fps"])));
                        }
                        else if ((string)value == "release") {
                            // An unknown or already released id is ignored, so repeated release
                            // lines have no effect.
                            int id = Convert.ToInt32(message["id"]);
                            TextureLease old;
                            if (outstanding.TryGetValue(id, out old)) {
                                outstanding.Remove(id);
                                Release(old);
                            }
                        } else break;
                    }
                }
            } catch { } finally { stopped = true; }
        }) { IsBackground = true };
        input.Start();
        // The loop ends unless a lease arrives at least every five seconds; if the last lease came
        // at 10 s, it ends just after 15 s.
        while (!stopped && Stopwatch.GetTimestamp() - lease <=
                5L * Stopwatch.Frequency) {
            lock (gate) {
                if (captureKey != null) ReadCursor();
            }
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Undoes one frame's transfer: it duplicates the parent's handle back with the options shown,
    /// closes the copy it receives, then drops the texture reference. The caller removes the entry
    /// from outstanding.
    /// </summary>
    private void Release(TextureLease texture) {
        IntPtr duplicated;
        if (NativeMethods.DuplicateHandle(parentProcess, texture.Handle,
                NativeMethods.GetCurrentProcess(), out duplicated, 0, false, 3))
            NativeMethods.CloseHandle(duplicated);
        Marshal.Release(texture.Texture);
    }

    /// <summary>
    /// Sets stopped first so late frame callbacks return, then pauses capture and, under gate,
    /// releases every outstanding texture before the query, context, device and parent handle.
    /// </summary>
    public void Dispose() {
        stopped = true; Pause();
        lock (gate) {
            foreach (var texture in outstanding.Values) Release(texture);
            outstanding.Clear();
            if (query != IntPtr.Zero) Marshal.Release(query);
            if (context != IntPtr.Zero) Marshal.Release(context);
            if (device != IntPtr.Zero) Marshal.Release(device);
            if (projectedDevice != null) ((IDisposable)projectedDevice).Dispose();
            if (parentProcess != IntPtr.Zero) NativeMethods.CloseHandle(parentProcess);
        }
    }
}

/// <summary>
/// The constants are vtable slot indexes passed to Method.
/// </summary>
internal static class NativeMethods {
    internal const int DeviceCreateQuery = 24;
    internal const int DeviceCreateTexture = 5;
    internal const int ContextCopyResource = 47;
    internal const int ContextEnd = 28;
    internal const int ContextGetData = 29;
    internal const int ContextFlush = 111;
    internal const int ResourceSharedHandle = 13;

    /// <summary>
    /// Field order and widths mirror the Win32 structures they are marshalled to; CursorInfo.Size
    /// must be set before GetCursorInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y;
        public Point(int x, int y) { X = x; Y = y; } }
    [StructLayout(LayoutKind.Sequential)] internal struct CursorInfo {
        public int Size, Flags; public IntPtr Cursor; public Point Position; }
    [StructLayout(LayoutKind.Sequential)] internal struct IconInfo {
        public int Icon; public uint X, Y; public IntPtr Mask, Color; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct TextureDesc {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount;
        public uint SampleQuality, Usage, BindFlags, CpuAccess, MiscFlags;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct QueryDesc {
        public uint Query;
        public uint Misc;
    }

    /// <summary>
    /// Obtained by casting the GraphicsCaptureItem activation factory; methods follow vtable order
    /// after IUnknown, so CreateForWindow must stay before CreateForMonitor even though it is not
    /// called.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface CaptureInterop {
        IntPtr CreateForWindow(IntPtr window, ref Guid iid);
        IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface SurfaceAccess { IntPtr GetInterface(ref Guid iid); }

    /// <summary>
    /// Each delegate's signature must match the native method at its slot, with the object pointer
    /// as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void CopyResource(IntPtr self, IntPtr target, IntPtr source);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateQuery(IntPtr self, ref QueryDesc desc, out IntPtr query);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateTexture(IntPtr self, ref TextureDesc desc,
        IntPtr initial, out IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void End(IntPtr self, IntPtr query);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Flush(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetData(IntPtr self, IntPtr query, out int result,
        uint bytes, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int SharedHandle(IntPtr self, IntPtr attributes, uint access,
        IntPtr name, out IntPtr handle);

    [DllImport("d3d11.dll")]
    internal static extern int D3D11CreateDevice(IntPtr adapter, uint driver,
        IntPtr software, uint flags, IntPtr levels, uint count, uint sdk, out IntPtr device,
        out uint level, out IntPtr context);
    [DllImport("d3d11.dll")]
    internal static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr device,
        out IntPtr result);
    [DllImport("user32.dll")]
    internal static extern IntPtr MonitorFromPoint(Point point, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source,
        IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")]
    internal static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")]
    internal static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(IntPtr handle);
    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the slot; on 64-bit, slot 47
    /// is read at byte offset 376. A new delegate is built on every call.
    /// </summary>
    internal static T Method<T>(IntPtr self, int index) {
        return (T)(object)Marshal.GetDelegateForFunctionPointer(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), checked(index * IntPtr.Size)), typeof(T));
    }
    /// <summary>
    /// Returns an added reference that the caller must release; a failing HRESULT throws.
    /// </summary>
    internal static IntPtr Query(IntPtr self, string id) {
        var identifier = new Guid(id);
        IntPtr result;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(self, ref identifier, out result));
        return result;
    }
}
