/*
 * Says whether remote input may reach this desktop: only while this process's session is the
 * active console session and the input desktop is the normal user desktop ("Default"), not the
 * secure desktop or a locked workstation, which a normal process cannot open.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace FenneNex.Input {
    internal sealed class DesktopGuard {
        private readonly uint processId = (uint)Process.GetCurrentProcess().Id;

        public bool Allowed() {
            uint session;
            if (!ProcessIdToSessionId(this.processId, out session) || session != WTSGetActiveConsoleSessionId()) {
                return false;
            }
            var desktop = OpenInputDesktop(0, false, 1);
            if (desktop == IntPtr.Zero) {
                return false;
            }
            try {
                var name = new StringBuilder(64);
                uint needed;
                return GetUserObjectInformationW(desktop, 2, name, (uint)name.Capacity * 2, out needed) &&
                    string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
            } finally {
                CloseDesktop(desktop);
            }
        }

        [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint pid, out uint session);
        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("user32.dll")] private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetUserObjectInformationW(IntPtr handle, int index, StringBuilder value, uint length, out uint needed);
        [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desktop);
    }
}
