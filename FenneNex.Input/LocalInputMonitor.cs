/*
 * Watches physical local input with low-level mouse and keyboard hooks on a thread of its own that
 * runs a message loop. Every event's hook flags go to LocalPriorityState, which ignores injected
 * ones; the state is marked available only while both hooks are installed, so input fails closed
 * without them. Button reports left-button presses with their screen point and flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FenneNex.Input {
    internal sealed class LocalInputMonitor : IDisposable {
        private const int MouseHook = 14, KeyboardHook = 13, Quit = 0x12;
        private readonly LocalPriorityState priority;
        private readonly ManualResetEvent installed = new ManualResetEvent(false);
        /// <summary>Held in fields so the collector never frees a delegate the hooks still call.</summary>
        private readonly HookProc mouseProc, keyboardProc;
        private Thread thread;
        private volatile uint threadId;

        public LocalInputMonitor(LocalPriorityState priority) {
            this.priority = priority;
            this.mouseProc = this.OnMouse;
            this.keyboardProc = this.OnKeyboard;
        }

        /// <summary>Left button down (true) or up (false) at a screen point, with the hook flags.</summary>
        public event Action<bool, int, int, uint> Button;

        /// <summary>Starts the hook thread and returns once its hooks are installed or have failed.</summary>
        public void Start() {
            this.thread = new Thread(this.Loop) { IsBackground = true, Name = "local-input-monitor" };
            this.thread.Start();
            this.installed.WaitOne();
        }

        private void Loop() {
            IntPtr mouse = IntPtr.Zero, keyboard = IntPtr.Zero;
            try {
                this.threadId = GetCurrentThreadId();
                var module = GetModuleHandleW(null);
                mouse = SetWindowsHookExW(MouseHook, this.mouseProc, module, 0);
                keyboard = SetWindowsHookExW(KeyboardHook, this.keyboardProc, module, 0);
                this.priority.SetAvailable(mouse != IntPtr.Zero && keyboard != IntPtr.Zero);
                this.installed.Set();
                Message message;
                while (mouse != IntPtr.Zero && keyboard != IntPtr.Zero && GetMessageW(out message, IntPtr.Zero, 0, 0) > 0) {
                }
            } catch (Exception) {
                // A missing hook API leaves the state unavailable, so remote input stays blocked.
            } finally {
                this.priority.SetAvailable(false);
                if (mouse != IntPtr.Zero) UnhookWindowsHookEx(mouse);
                if (keyboard != IntPtr.Zero) UnhookWindowsHookEx(keyboard);
                this.installed.Set();
            }
        }

        private IntPtr OnMouse(int code, IntPtr message, IntPtr data) {
            if (code >= 0) {
                var flags = (uint)Marshal.ReadInt32(data, 12);
                this.priority.Mouse((int)flags);
                var id = message.ToInt64();
                if (id == 0x201 || id == 0x202) {
                    this.Button?.Invoke(id == 0x201, Marshal.ReadInt32(data, 0), Marshal.ReadInt32(data, 4), flags);
                }
            }
            return CallNextHookEx(IntPtr.Zero, code, message, data);
        }

        private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data) {
            if (code >= 0) {
                this.priority.Keyboard(Marshal.ReadInt32(data, 8));
            }
            return CallNextHookEx(IntPtr.Zero, code, message, data);
        }

        /// <summary>Ends the message loop, which unhooks and marks the state unavailable.</summary>
        public void Dispose() {
            if (this.thread != null && this.thread.IsAlive) {
                PostThreadMessageW(this.threadId, Quit, IntPtr.Zero, IntPtr.Zero);
                this.thread.Join(2000);
            }
            this.priority.SetAvailable(false);
        }

        private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
        [StructLayout(LayoutKind.Sequential)] internal struct Message { public IntPtr Window; public uint Id; public IntPtr W, L; public uint Time; public int X, Y, Private; }
        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookExW(int hook, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")] private static extern int GetMessageW(out Message message, IntPtr window, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, int message, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string name);
    }
}
