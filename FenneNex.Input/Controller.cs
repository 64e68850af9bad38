/*
 * The input controller: turns JSON commands into backend input for one monitor of the virtual
 * desktop. Input flows only while a session is active, local priority does not block it and, with
 * an owner lease, while heartbeats keep the lease fresh and the desktop stays available; losing
 * either revokes control for good. Every key and button that goes down is tracked until it goes up,
 * and is released on stop, on a block, on revocation and on dispose; releases that fail stay
 * tracked and are retried by PollPriority. Events go out through emit: state changes as
 * {type:"state",active,reason} and priority changes as {type:"priority",blocked,remainingMs}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace FenneNex.Input {
    internal sealed class Controller : IDisposable {
        /// <summary>How long one heartbeat (or the start) keeps the owner lease fresh.</summary>
        public const int LeaseMs = 5000;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 8 };
        private readonly object gate = new object();
        private readonly IBackend backend;
        private readonly Action<object> emit;
        private readonly LocalPriorityState priority;
        private readonly bool allowTestInput;
        private readonly bool ownerLease;
        private readonly Func<bool> desktopAvailable;
        /// <summary>Held keys by their KeyboardEvent.code, with the stroke that went down.</summary>
        private readonly Dictionary<string, KeyStroke> heldKeys = new Dictionary<string, KeyStroke>();
        private readonly List<int> heldButtons = new List<int>();
        private Bounds monitor;
        /// <summary>Where the last move put the pointer, so clicks are checked where they land.</summary>
        private int? pointerX, pointerY;
        private long lease;
        private bool blockedReported;

        public Controller(IBackend backend, Action<object> emit)
            : this(backend, emit, null) {
        }

        public Controller(IBackend backend, Action<object> emit, LocalPriorityState priority)
            : this(backend, emit, priority, false) {
        }

        public Controller(IBackend backend, Action<object> emit, LocalPriorityState priority, bool allowTestInput)
            : this(backend, emit, priority, allowTestInput, false, null) {
        }

        /// <param name="allowTestInput">Lets the dry-run test-local-input command reach the priority state.</param>
        /// <param name="ownerLease">Enforces the heartbeat lease and revokes on monitor or desktop loss.</param>
        public Controller(IBackend backend, Action<object> emit, LocalPriorityState priority, bool allowTestInput,
            bool ownerLease, Func<bool> desktopAvailable) {
            this.backend = backend;
            this.emit = emit;
            this.priority = priority ?? new LocalPriorityState(() => 0, true);
            this.allowTestInput = allowTestInput;
            this.ownerLease = ownerLease;
            this.desktopAvailable = desktopAvailable ?? (() => true);
        }

        public bool Active { get; private set; }

        /// <summary>Set once the lease, the monitor or the desktop was lost; only a new controller may start.</summary>
        public bool AuthorizationRevoked { get; private set; }

        public int HeldKeyCount {
            get { lock (this.gate) { return this.heldKeys.Count; } }
        }

        private bool Accepting {
            get { return this.Active && !this.AuthorizationRevoked && !this.priority.Blocked; }
        }

        /// <summary>Applies one JSON command; malformed or unknown commands are ignored.</summary>
        public void Handle(string line) {
            Dictionary<string, object> command;
            try {
                command = Json.Deserialize<Dictionary<string, object>>(line);
            } catch (Exception) {
                return;
            }
            if (command == null) {
                return;
            }
            lock (this.gate) {
                if (this.Revoke()) {
                    return;
                }
                switch (Text(command, "type")) {
                    case "start": this.Start(ReadBounds(command)); break;
                    case "stop": this.Deactivate("requested"); break;
                    case "move": this.Move(command); break;
                    case "button": this.Button(command); break;
                    case "wheel": this.Wheel(command); break;
                    case "key": this.Key(command); break;
                    case "release":
                        if (!this.ReleaseAll() && this.Active) {
                            this.Fail();
                        }
                        break;
                    case "bounds": this.ChangeBounds(ReadBounds(command)); break;
                    case "heartbeat":
                        if (this.Active) {
                            this.lease = this.priority.Now;
                        }
                        break;
                    case "desktop": this.ShowDesktop(); break;
                    case "test-local-input": this.TestLocalInput(command); break;
                }
            }
        }

        /// <summary>
        /// Runs on a timer: retries pending releases, checks the lease and the desktop, releases
        /// held input while local priority blocks, and reports block changes.
        /// </summary>
        public void PollPriority() {
            lock (this.gate) {
                if (!this.Active) {
                    this.ReleaseAll();
                    return;
                }
                if (this.Revoke()) {
                    return;
                }
                var blocked = this.priority.Blocked;
                if (blocked && !this.ReleaseAll()) {
                    this.Fail();
                    return;
                }
                if (blocked != this.blockedReported) {
                    this.blockedReported = blocked;
                    this.emit(new { type = "priority", blocked = blocked, remainingMs = this.priority.RemainingMs });
                }
                // Keys must not stay down while a protected window has the keyboard; a mouse drag may.
                if (!blocked && this.heldKeys.Count > 0 && this.backend.ProtectedTarget(null, null, true) && !this.ReleaseKeys()) {
                    this.Fail();
                }
            }
        }

        public void Dispose() {
            lock (this.gate) {
                var wasActive = this.Active;
                this.Active = false;
                this.ReleaseAll();
                if (wasActive) {
                    this.emit(new { type = "state", active = false, reason = "requested" });
                }
            }
        }

        private void Start(Bounds bounds) {
            if (bounds == null || this.AuthorizationRevoked || !this.backend.Desktop.Contains(bounds) ||
                (this.ownerLease && !this.desktopAvailable()) || !this.ReleaseAll()) {
                return;
            }
            this.monitor = bounds;
            this.pointerX = this.pointerY = null;
            this.lease = this.priority.Now;
            this.Active = true;
            this.emit(new { type = "state", active = true, reason = "requested" });
        }

        private void ChangeBounds(Bounds bounds) {
            if (!this.Active || bounds == null || !this.backend.Desktop.Contains(bounds)) {
                return;
            }
            if (!this.ReleaseAll()) {
                this.Fail();
                return;
            }
            this.monitor = bounds;
            this.pointerX = this.pointerY = null;
        }

        private void Move(Dictionary<string, object> command) {
            double x, y;
            if (!this.Accepting || !Number(command, "x", out x) || !Number(command, "y", out y) ||
                x < 0 || x > 1 || y < 0 || y > 1) {
                return;
            }
            var targetX = this.monitor.X + (int)Math.Round(x * (this.monitor.Width - 1));
            var targetY = this.monitor.Y + (int)Math.Round(y * (this.monitor.Height - 1));
            // A drag must not carry a held button into protected UI: the button goes up first.
            if (this.heldButtons.Count > 0 && this.backend.ProtectedTarget(targetX, targetY, false) && !this.ReleaseButtons()) {
                this.Fail();
                return;
            }
            if (this.Inject(() => this.backend.Move(targetX, targetY))) {
                this.pointerX = targetX;
                this.pointerY = targetY;
            }
        }

        private void Button(Dictionary<string, object> command) {
            object raw, rawDown;
            if (!command.TryGetValue("button", out raw) || !(raw is int) || (int)raw < 0 || (int)raw > 4 ||
                !command.TryGetValue("down", out rawDown) || !(rawDown is bool)) {
                return;
            }
            var button = (int)raw;
            if (!(bool)rawDown) {
                if (this.heldButtons.Contains(button) && !Release(() => this.backend.Button(button, false))) {
                    this.Fail();
                } else {
                    this.heldButtons.Remove(button);
                }
                return;
            }
            if (!this.Accepting || this.heldButtons.Contains(button) || this.backend.ProtectedTarget(this.pointerX, this.pointerY, false)) {
                return;
            }
            this.heldButtons.Add(button);
            this.Inject(() => this.backend.Button(button, true));
        }

        private void Wheel(Dictionary<string, object> command) {
            double deltaX, deltaY;
            if (!this.Accepting || !Number(command, "deltaX", out deltaX) || !Number(command, "deltaY", out deltaY) ||
                this.backend.ProtectedTarget(this.pointerX, this.pointerY, false)) {
                return;
            }
            // Browser pixels to wheel units: 100 is one notch of 120; Windows counts up as positive.
            this.Inject(() => this.backend.Wheel(WheelUnits(deltaX), -WheelUnits(deltaY)));
        }

        private static int WheelUnits(double delta) {
            return (int)Math.Round(Math.Max(-10000, Math.Min(10000, delta)) * 1.2);
        }

        private void Key(Dictionary<string, object> command) {
            string code = Text(command, "code"), key = Text(command, "key");
            object rawDown;
            var id = string.IsNullOrEmpty(code) ? key : code;
            if (string.IsNullOrEmpty(id) || !command.TryGetValue("down", out rawDown) || !(rawDown is bool)) {
                return;
            }
            KeyStroke stroke;
            if (!(bool)rawDown) {
                if (this.heldKeys.TryGetValue(id, out stroke)) {
                    if (Release(() => this.backend.Key(stroke, false))) {
                        this.heldKeys.Remove(id);
                    } else {
                        this.Fail();
                    }
                }
                return;
            }
            stroke = KeyStroke.Resolve(code, key);
            if (!this.Accepting || stroke == null || this.heldKeys.ContainsKey(id) || this.CompletesSecureAttention(id) ||
                this.backend.ProtectedTarget(null, null, true)) {
                return;
            }
            // Tracked before it is sent, so a half-applied key-down is still released on failure.
            this.heldKeys[id] = stroke;
            this.Inject(() => this.backend.Key(stroke, true));
        }

        /// <summary>Control, Alt and Delete together, in any order, are never injected.</summary>
        private bool CompletesSecureAttention(string code) {
            var keys = new HashSet<string>(this.heldKeys.Keys) { code };
            return (keys.Contains("ControlLeft") || keys.Contains("ControlRight")) &&
                (keys.Contains("AltLeft") || keys.Contains("AltRight")) && keys.Contains("Delete");
        }

        /// <summary>Windows+D, shown as a desktop action; it is not refused over a protected foreground.</summary>
        private void ShowDesktop() {
            if (!this.Accepting) {
                return;
            }
            if (!this.ReleaseAll()) {
                this.Fail();
                return;
            }
            foreach (var code in new[] { "MetaLeft", "KeyD" }) {
                var stroke = KeyStroke.Resolve(code, null);
                this.heldKeys[code] = stroke;
                if (!this.Inject(() => this.backend.Key(stroke, true))) {
                    return;
                }
            }
            if (!this.ReleaseKeys()) {
                this.Fail();
            }
        }

        private void TestLocalInput(Dictionary<string, object> command) {
            if (!this.allowTestInput) {
                return;
            }
            object injected;
            var flagged = command.TryGetValue("injected", out injected) && injected is bool && (bool)injected;
            if (Text(command, "device") == "keyboard") {
                this.priority.Keyboard(flagged ? 0x10 : 0);
            } else {
                this.priority.Mouse(flagged ? 1 : 0);
            }
        }

        /// <summary>
        /// With an owner lease, revokes an active session whose lease lapsed, whose input monitor
        /// failed or whose desktop went away. A lapsed lease or failed monitor is reported as
        /// authorization-unavailable even when the desktop went away too.
        /// </summary>
        private bool Revoke() {
            if (!this.ownerLease || !this.Active) {
                return false;
            }
            var authorized = this.priority.Now - this.lease < LeaseMs && this.priority.Available;
            if (authorized && this.desktopAvailable()) {
                return false;
            }
            this.AuthorizationRevoked = true;
            this.priority.SetAvailable(false);
            this.Deactivate(authorized ? "desktop-unavailable" : "authorization-unavailable");
            return true;
        }

        private void Fail() {
            this.Deactivate("input-error");
        }

        private void Deactivate(string reason) {
            this.Active = false;
            this.pointerX = this.pointerY = null;
            this.ReleaseAll();
            this.emit(new { type = "state", active = false, reason = reason });
        }

        private bool Inject(Action action) {
            try {
                action();
                return true;
            } catch (Exception) {
                this.Fail();
                return false;
            }
        }

        private static bool Release(Action action) {
            try {
                action();
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>Releases every held key and button; what fails stays held for a retry.</summary>
        private bool ReleaseAll() {
            var keys = this.ReleaseKeys();
            return this.ReleaseButtons() && keys;
        }

        private bool ReleaseKeys() {
            foreach (var item in new List<KeyValuePair<string, KeyStroke>>(this.heldKeys)) {
                if (Release(() => this.backend.Key(item.Value, false))) {
                    this.heldKeys.Remove(item.Key);
                }
            }
            return this.heldKeys.Count == 0;
        }

        private bool ReleaseButtons() {
            foreach (var button in new List<int>(this.heldButtons)) {
                if (Release(() => this.backend.Button(button, false))) {
                    this.heldButtons.Remove(button);
                }
            }
            return this.heldButtons.Count == 0;
        }

        private static string Text(Dictionary<string, object> command, string key) {
            object value;
            return command.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>A JSON number that is finite; strings and other types are refused.</summary>
        private static bool Number(Dictionary<string, object> command, string key, out double value) {
            object raw;
            value = 0;
            if (!command.TryGetValue(key, out raw) || !(raw is int || raw is long || raw is decimal || raw is double)) {
                return false;
            }
            value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>The command's bounds object with whole-number fields and a positive size, or null.</summary>
        private static Bounds ReadBounds(Dictionary<string, object> command) {
            object raw;
            var fields = command.TryGetValue("bounds", out raw) ? raw as Dictionary<string, object> : null;
            var values = new int[4];
            var names = new[] { "x", "y", "width", "height" };
            for (var index = 0; index < 4; index++) {
                if (fields == null || !fields.TryGetValue(names[index], out raw) || !(raw is int)) {
                    return null;
                }
                values[index] = (int)raw;
            }
            return values[2] > 0 && values[3] > 0 ? new Bounds(values[0], values[1], values[2], values[3]) : null;
        }
    }
}
