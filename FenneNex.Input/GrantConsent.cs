/*
 * The click grant: shows the local user a plain consent target and grants remote control only
 * after a real (not injected) left click on it, through GrantClickState. Mouse events come from the
 * low-level hook with whether they hit the target and the target's layout at that moment; Poll
 * checks that the hooks run, the desktop is the normal one, the owner process is alive, the target
 * is in the foreground and its layout is unchanged. The result is one JSON line and the exit code:
 * 0 granted, 1 cancelled (including the timeout of GrantClickState.LifetimeMs).
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenneNex.Input {
    internal static class GrantConsent {
        internal static int Run(string[] args) {
            uint owner = 0;
            foreach (var argument in args) {
                if (argument.StartsWith("--owner-pid=")) {
                    uint.TryParse(argument.Substring(12), out owner);
                }
            }
            if (args.Length != 2 || owner == 0) {
                return 2;
            }
            Console.OutputEncoding = new UTF8Encoding(false);
            NativeBackend.EnableDpiAwareness();
            var clock = Stopwatch.StartNew();
            var state = new GrantClickState(() => clock.ElapsedMilliseconds);
            var priority = new LocalPriorityState(() => clock.ElapsedMilliseconds, false);
            var desktop = new DesktopGuard();
            // A bordered, topmost, centred static window on the primary monitor.
            var target = CreateWindowExW(0x8, "STATIC", "Hier klicken, um die Fernsteuerung zu erlauben",
                0x90800001, NativeBackend.GetSystemMetrics(0) / 2 - 240, NativeBackend.GetSystemMetrics(1) / 2 - 60, 480, 120,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            var result = 2;
            if (target != IntPtr.Zero) {
                SetForegroundWindow(target);
                using (var monitor = new LocalInputMonitor(priority)) {
                    monitor.Button += (down, x, y, flags) => state.Mouse(down, flags, Hit(target, x, y), Layout(target));
                    monitor.Start();
                    state.Arm();
                    while ((result = state.Poll(priority.Available, desktop.Allowed(), OwnerAlive(owner),
                        NativeBackend.GetForegroundWindow() == target, Layout(target))) == 0) {
                        LocalInputMonitor.Message message;
                        while (PeekMessageW(out message, IntPtr.Zero, 0, 0, 1)) {
                            DispatchMessageW(ref message);
                        }
                        Thread.Sleep(20);
                    }
                }
                DestroyWindow(target);
            }
            Console.WriteLine(new JavaScriptSerializer().Serialize(new { type = "grant", result = result == 1 ? "granted" : "cancelled" }));
            return result == 1 ? 0 : 1;
        }

        private static bool Hit(IntPtr target, int x, int y) {
            return NativeBackend.GetAncestor(NativeBackend.WindowFromPoint(new NativeBackend.Point { X = x, Y = y }), 2) == target;
        }

        /// <summary>A positive value for the target's place and size, 0 when it can't be read.</summary>
        private static int Layout(IntPtr target) {
            WindowServices.Rect rect;
            if (!IsWindowVisible(target) || !GetWindowRect(target, out rect)) {
                return 0;
            }
            var hash = (((rect.Left * 31 + rect.Top) * 31 + rect.Right) * 31 + rect.Bottom) & 0x7FFFFFFF;
            return hash == 0 ? 1 : hash;
        }

        private static bool OwnerAlive(uint pid) {
            try {
                using (var process = Process.GetProcessById((int)pid)) {
                    return !process.HasExited;
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>Checks GrantClickState's rules on a simulated clock; throws on the first failure.</summary>
        internal static void SelfTest() {
            long now = 0;
            Func<GrantClickState> armed = () => {
                var fresh = new GrantClickState(() => now);
                fresh.Arm();
                return fresh;
            };
            var state = armed();
            state.Mouse(true, 0, true, 7);
            state.Mouse(false, 0, true, 7);
            if (state.Poll(true, true, true, true, 7) != 1 || state.Arm()) {
                throw new Exception("A clean click on the target was not granted once.");
            }
            state.Cancel();
            if (state.Poll(false, true, true, true, 7) != 1) {
                throw new Exception("A granted click did not stay granted.");
            }
            // Injected down, an up off the target, an up with another layout, or a second down
            // each drop the gesture.
            var gestures = new Action<GrantClickState>[] {
                click => { click.Mouse(true, 1, true, 7); click.Mouse(false, 0, true, 7); },
                click => { click.Mouse(true, 0, true, 7); click.Mouse(false, 0, false, 7); },
                click => { click.Mouse(true, 0, true, 7); click.Mouse(false, 0, true, 5); },
                click => { click.Mouse(true, 0, true, 7); click.Mouse(true, 0, true, 7); click.Mouse(false, 0, true, 7); }
            };
            foreach (var gesture in gestures) {
                state = armed();
                gesture(state);
                if (state.Poll(true, true, true, true, 7) != 0) {
                    throw new Exception("An injected, missed, moved or doubled click was granted.");
                }
            }
            // A layout change between the click and the poll, or a background target, resets it.
            state = armed();
            state.Mouse(true, 0, true, 7);
            state.Mouse(false, 0, true, 7);
            if (state.Poll(true, true, true, true, 5) != 0 || state.Poll(true, true, true, true, 7) != 0) {
                throw new Exception("A click was granted after the target's layout changed.");
            }
            state.Mouse(true, 0, true, 7);
            state.Mouse(false, 0, true, 7);
            if (state.Poll(true, true, true, false, 7) != 0 || state.Poll(true, true, true, true, 7) != 0) {
                throw new Exception("A click was granted while the target was in the background.");
            }
            // A failed monitoring, desktop or owner check, or the end of the lifetime, cancels.
            for (var check = 0; check < 4; check++) {
                state = armed();
                now = check == 3 ? GrantClickState.LifetimeMs : 0;
                if (state.Poll(check != 0, check != 1, check != 2, true, 7) != 2) {
                    throw new Exception("A failed check or an expired grant did not cancel.");
                }
                now = 0;
            }
            Console.WriteLine("PASS click grant: clean click granted once, injected/missed/moved/doubled clicks and layout or foreground changes reset, failed checks and expiry cancel, terminal state kept");
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y,
            int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out WindowServices.Rect rect);
        [DllImport("user32.dll")] private static extern bool PeekMessageW(out LocalInputMonitor.Message message, IntPtr window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref LocalInputMonitor.Message message);
    }
}
