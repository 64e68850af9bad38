/*
 * The real backend: injects mouse and keyboard input with SendInput. Absolute moves are normalised
 * to 0..65535 over the virtual desktop. Input aimed at a window of the protected process (the
 * remote-control client's own UI) counts as a protected target: the window under the point for
 * the pointer, the foreground window for the keyboard.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace FenneNex.Input {
    internal sealed class NativeBackend : IBackend {
        private const int InputMouse = 0, InputKeyboard = 1;
        private readonly uint protectedPid;

        public NativeBackend(uint protectedPid) {
            this.protectedPid = protectedPid;
        }

        /// <summary>The virtual desktop, read anew on each call so monitor changes are seen.</summary>
        public Bounds Desktop {
            get { return new Bounds(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79)); }
        }

        /// <summary>Maps a pixel to 0..65535, the first pixel to 0 and the last one to 65535.</summary>
        public static int Normalize(int value, int origin, int size) {
            var scaled = Math.Round((value - (double)origin) * 65535 / Math.Max(1, size - 1));
            return (int)Math.Max(0, Math.Min(65535, scaled));
        }

        public static void EnableDpiAwareness() {
            try {
                SetProcessDpiAwarenessContext(new IntPtr(-4));
            } catch (EntryPointNotFoundException) {
            }
        }

        public bool ProtectedTarget(int? x, int? y, bool keyboard) {
            IntPtr window;
            if (keyboard) {
                window = GetForegroundWindow();
            } else {
                Point point;
                if (x.HasValue && y.HasValue) {
                    point = new Point { X = x.Value, Y = y.Value };
                } else if (!GetCursorPos(out point)) {
                    return true;
                }
                window = GetAncestor(WindowFromPoint(point), 2);
            }
            uint pid;
            return window != IntPtr.Zero && GetWindowThreadProcessId(window, out pid) != 0 && pid == this.protectedPid;
        }

        public void Move(int x, int y) {
            var desktop = this.Desktop;
            Send(Mouse(Normalize(x, desktop.X, desktop.Width), Normalize(y, desktop.Y, desktop.Height), 0, 0xC001));
        }

        /// <summary>Buttons as the browser numbers them: 0 left, 1 middle, 2 right, 3 back, 4 forward.</summary>
        public void Button(int button, bool down) {
            var flags = new uint[] { 0x2, 0x20, 0x8, 0x80, 0x80 }[button];
            Send(Mouse(0, 0, button < 3 ? 0u : (uint)(button - 2), down ? flags : flags << 1));
        }

        public void Wheel(int horizontal, int vertical) {
            if (vertical != 0) {
                Send(Mouse(0, 0, (uint)vertical, 0x800));
            }
            if (horizontal != 0) {
                Send(Mouse(0, 0, (uint)horizontal, 0x1000));
            }
        }

        public void Key(KeyStroke key, bool down) {
            var input = new Input { Type = InputKeyboard };
            input.Data.Keyboard.Vk = key.VirtualKey;
            input.Data.Keyboard.Scan = key.VirtualKey == 0 ? key.Unicode : (ushort)0;
            input.Data.Keyboard.Flags = (down ? 0u : 2u) | (key.Extended ? 1u : 0u) | (key.VirtualKey == 0 ? 4u : 0u);
            Send(input);
        }

        private static Input Mouse(int x, int y, uint data, uint flags) {
            var input = new Input { Type = InputMouse };
            input.Data.Mouse.X = x;
            input.Data.Mouse.Y = y;
            input.Data.Mouse.Data = data;
            input.Data.Mouse.Flags = flags;
            return input;
        }

        private static void Send(Input input) {
            if (SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) != 1) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)] private struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        [StructLayout(LayoutKind.Sequential)] private struct Input { public int Type; public InputData Data; }

        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] internal static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")] internal static extern IntPtr WindowFromPoint(Point point);
        [DllImport("user32.dll")] internal static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    }
}
