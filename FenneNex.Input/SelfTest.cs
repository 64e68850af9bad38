/*
 * Runs an in-process self-test of the input controller against RecordingBackend instances,
 * checking the counters and traces they expose rather than any native input. Each Controller is
 * driven by JSON command strings passed to Handle. Results are read from counters such as Moves,
 * Keys, Buttons, Releases and HeldKeyCount to check gating, coordinate mapping, rejection of
 * malformed input, protected-window guards and cleanup on dispose. The priority and revocation
 * tests capture a local clock variable in lambdas, so assigning it between PollPriority calls
 * simulates elapsed time. A failed check throws, and Run turns that into a FAIL line and exit code
 * 1; if every check passes it prints PASS and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FenneNex.Input {
    internal static class SelfTest {
        /// <summary>
        /// Throws on the first false condition, so one failing check stops the whole run and its
        /// message becomes the FAIL text printed by Run.
        /// </summary>
        static void Check(bool condition, string message) {
            if (!condition) {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Serializes the emitted event and parses it back into a dictionary, so an event of any
        /// object shape can be checked by key. It must be a state message with active false and the
        /// expected reason. The short-circuit &amp;&amp; makes a missing key fail the check instead
        /// of indexing it.
        /// </summary>
        static void CheckStopReason(object value, string reason) {
            var serializer = new JavaScriptSerializer();
            var message = serializer.DeserializeObject(serializer.Serialize(value)) as Dictionary<string, object>;
            Check(message != null && message.ContainsKey("type") && (string)message["type"] == "state" &&
                message.ContainsKey("active") && message["active"] is bool && (bool)message["active"] == false &&
                message.ContainsKey("reason") && (string)message["reason"] == reason,
                "Stop acknowledgement has incorrect reason: expected " + reason + ".");
        }
        /// <summary>
        /// Covers the owner lease, desktop/session revocation and release-failure handling. Each
        /// block builds a fresh LocalPriorityState but reuses one backend, so backend counters
        /// accumulate across blocks and later checks compare before/after differences.
        /// </summary>
        static void TestRevocationAndReleaseFailures() {
            // Simulated clock in milliseconds. The lambdas given to LocalPriorityState read it on
            // every call, so assigning now moves time forward.
            long now = 0;
            // Read by the controller's availability delegate; setting it to false simulates the
            // desktop or session going away.
            var desktopAvailable = true;
            var backend = new RecordingBackend(new Bounds(0, 0, 1920, 1080));
            var priority = new LocalPriorityState(() => now, true);

            using (var controller = new Controller(
                backend, _ => { }, priority, false, true, () => desktopAvailable)) {
                // A heartbeat before any start must not activate control, so the following move
                // must not reach the backend.
                controller.Handle("{\"type\":\"heartbeat\"}");
                controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                Check(!controller.Active && backend.Moves == 0,
                    "Heartbeat authorized an inactive helper.");

                // Starts at now 0 and holds Shift, so the later revocation has a key to release.
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                // A heartbeat at 4000 extends the lease. At 8999 the poll leaves control active
                // and one move goes through. At 9000 (4000 + 5000) the poll below revokes.
                now = 4_000;
                controller.Handle("{\"type\":\"heartbeat\"}");
                now = 8_999;
                controller.PollPriority();
                controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                Check(controller.Active && backend.Moves == 1,
                    "Heartbeat did not extend an existing owner lease.");

                // At exactly 9000 the lease has lapsed. The test expects control off, Shift
                // released once and the priority state marked unavailable.
                now = 9_000;
                controller.PollPriority();
                Check(!controller.Active && controller.HeldKeyCount == 0 &&
                    backend.Releases == 1 && !priority.Available,
                    "Owner timeout did not revoke and release input.");
                // Once expired, neither a heartbeat nor a new start may bring control back, so
                // Moves stays at 1.
                controller.Handle("{\"type\":\"heartbeat\"}");
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                Check(!controller.Active && backend.Moves == 1,
                    "Late heartbeat or start revived an expired helper.");
            }

            // A fresh priority state is needed because the previous one was left unavailable by
            // the lease expiry.
            priority = new LocalPriorityState(() => now, true);
            using (var controller = new Controller(
                backend, _ => { }, priority, false, true, () => desktopAvailable)) {
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                // Recorded as a baseline because the backend and its release count are shared with
                // the first block.
                var releasesBeforeRevocation = backend.Releases;
                // Desktop loss alone, with the lease still valid, must revoke control and release
                // the held Shift.
                desktopAvailable = false;
                controller.PollPriority();
                Check(!controller.Active && !priority.Available &&
                    backend.Releases == releasesBeforeRevocation + 1,
                    "Desktop/session transition did not revoke input.");
                // Restoring the desktop and sending a heartbeat plus a start must still leave
                // control off. Revocation needs new consent, not just a returning desktop.
                desktopAvailable = true;
                controller.Handle("{\"type\":\"heartbeat\"}");
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                Check(!controller.Active, "Desktop return revived remote control without new consent.");
            }

            // Mode 0 lets the lease lapse (start at 0, now 5000), and mode 1 marks the local
            // monitor unavailable. Each happens together with a desktop loss. In both cases the
            // emitted reason must be authorization-unavailable, so the authorization failure is
            // reported in place of the desktop change.
            for (var mode = 0; mode < 2; mode++) {
                // Holds the last event the controller emitted; it is read after the poll.
                object latest = null;
                now = 0;
                desktopAvailable = true;
                priority = new LocalPriorityState(() => now, true);
                using (var controller = new Controller(
                    backend, item => { latest = item; }, priority, false, true, () => desktopAvailable)) {
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                    controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                    desktopAvailable = false;
                    if (mode == 0) {
                        now = 5_000;
                    } else {
                        priority.SetAvailable(false);
                    }
                    controller.PollPriority();
                    // Round-trips the event through JSON so its reason can be read by key.
                    var serializer = new JavaScriptSerializer();
                    var echoed = serializer.DeserializeObject(serializer.Serialize(latest)) as Dictionary<string, object>;
                    Check(controller.AuthorizationRevoked && !controller.Active && controller.HeldKeyCount == 0 &&
                        echoed != null && (string)echoed["reason"] == "authorization-unavailable",
                        "Desktop switch masked an expired lease or failed local monitor.");
                }
            }

            // Uses the four-argument constructor with no availability delegate; now is 0 here, as
            // left by the last loop pass.
            desktopAvailable = true;
            priority = new LocalPriorityState(() => now, true);
            using (var controller = new Controller(backend, _ => { }, priority, false)) {
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                // Shift and the left button are both held, so two releases are pending when the
                // backend starts failing.
                controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                var originalReleases = backend.Releases;
                // With releases failing, stop must still turn control off, yet keep the key
                // tracked (HeldKeyCount 1) so the release can be retried.
                backend.FailRelease = true;
                controller.Handle("{\"type\":\"stop\"}");
                Check(!controller.Active && controller.HeldKeyCount == 1,
                    "Failed release forgot a held key or left control enabled.");
                // Start is refused while held input cannot be released.
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                Check(!controller.Active,
                    "Start reactivated while held input could not be released.");
                // After recovery, the next poll retries and completes both pending releases,
                // adding 2 to the count.
                backend.FailRelease = false;
                now += 250;
                controller.PollPriority();
                Check(controller.HeldKeyCount == 0 && backend.Releases == originalReleases + 2,
                    "Failed releases were not retried after Windows recovered.");

                // A failing key-down must deactivate control and still be followed by one release
                // for the possibly half-applied key, leaving nothing held.
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                backend.FailNext = true;
                var failedKeyReleases = backend.Releases;
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                Check(!controller.Active && controller.HeldKeyCount == 0 &&
                    backend.Releases == failedKeyReleases + 1,
                    "A failed/partial key-down was not followed by cleanup.");

                // An unmapped code is tracked by its code. A second down with the same code but a
                // different key value must neither inject again nor add a second held entry.
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"key\",\"code\":\"Unsupported\",\"key\":\"a\",\"down\":true}");
                var keysAfterFirst = backend.Keys;
                controller.Handle("{\"type\":\"key\",\"code\":\"Unsupported\",\"key\":\"b\",\"down\":true}");
                Check(backend.Keys == keysAfterFirst && controller.HeldKeyCount == 1,
                    "Changing an unknown key code replaced the tracked original key.");
                // Release clears the held unknown key before the priority check below.
                controller.Handle("{\"type\":\"release\"}");
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                // Mouse(0) is the physical-input case, as TestLocalPriority shows. A heartbeat
                // after it must not lift the block, so Moves stays at the 1 recorded in the first
                // block.
                priority.Mouse(0);
                controller.Handle("{\"type\":\"heartbeat\"}");
                controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                Check(priority.Blocked && backend.Moves == 1,
                    "Heartbeat bypassed physical local priority.");
            }
        }

        /// <summary>
        /// Covers local priority. Physical input blocks remote input for 2000 ms from the latest
        /// physical event. The other device arguments used below, which the messages call injected,
        /// do not count. A missing monitor fails closed.
        /// </summary>
        static void TestLocalPriority() {
            // The clock starts at 1000, so cooldown deadlines read as offsets from the first
            // physical event.
            long now = 1_000;
            var priority = new LocalPriorityState(() => now, true);
            var backend = new RecordingBackend(new Bounds(0, 0, 1920, 1080));
            var events = new List<string>();
            var json = new JavaScriptSerializer();
            // Passes true as the fourth argument. The later production controller, built with
            // false, ignores test-local-input, so this argument decides whether the dry-run
            // commands reach the priority state.
            using (var controller = new Controller(
                backend, value => events.Add(json.Serialize(value)), priority, true)) {
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                Check(controller.HeldKeyCount == 1 && backend.Releases == 0,
                    "Priority test did not hold remote inputs.");

                // The check message calls these events injected; the poll must neither block nor
                // release anything.
                priority.Mouse(1);
                priority.Mouse(2);
                priority.Keyboard(16);
                priority.Keyboard(2);
                controller.PollPriority();
                Check(!priority.Blocked && backend.Releases == 0,
                    "Injected events caused local takeover.");

                // Mouse(0) at 1000 starts a 2000 ms block. The session stays active, but Shift and
                // the button are released, giving Releases 2.
                priority.Mouse(0);
                controller.PollPriority();
                Check(priority.Blocked && priority.RemainingMs == 2_000 && controller.Active,
                    "Physical mouse did not temporarily block the active session.");
                Check(controller.HeldKeyCount == 0 && backend.Releases == 2,
                    "Takeover did not promptly release remote keys and buttons.");

                // Baselines, so every input kind tried during the block can be checked as
                // unchanged.
                var movesBefore = backend.Moves;
                var keysBefore = backend.Keys;
                var buttonsBefore = backend.Buttons;
                var wheelsBefore = backend.Wheels;
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                // The desktop command is gated during the block too; otherwise it would add to
                // Keys, as the guard test in Run shows.
                controller.Handle("{\"type\":\"desktop\"}");
                controller.Handle("{\"type\":\"wheel\",\"deltaX\":20,\"deltaY\":40}");
                Check(backend.Moves == movesBefore && backend.Keys == keysBefore &&
                    backend.Buttons == buttonsBefore && backend.Wheels == wheelsBefore,
                    "Native gate accepted remote input during local takeover.");

                // Physical keyboard input at 1900 restarts the cooldown, so RemainingMs is back to
                // 2000.
                now = 1_900;
                priority.Keyboard(0);
                controller.PollPriority();
                Check(priority.RemainingMs == 2_000,
                    "Physical keyboard did not extend cooldown.");
                // At 2600 the injected events leave the deadline at 1900 + 2000 = 3900, so 1300
                // remains.
                now = 2_600;
                priority.Mouse(1);
                priority.Keyboard(16);
                Check(priority.RemainingMs == 1_300,
                    "Injected input extended local cooldown.");
                // Start, bounds and release during the block must not reset or clear the cooldown,
                // and the move stays blocked.
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"bounds\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"release\"}");
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                Check(priority.RemainingMs == 1_300 && backend.Moves == movesBefore,
                    "Start, bounds or release bypassed active local priority.");

                // One millisecond before the 3900 deadline, the block still holds.
                now = 3_899;
                controller.PollPriority();
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                Check(priority.Blocked && backend.Moves == movesBefore,
                    "Cooldown expired before two seconds of local inactivity.");
                // At 3900 the block lifts and the same move now reaches the backend.
                now = 3_900;
                controller.PollPriority();
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                Check(!priority.Blocked && backend.Moves == movesBefore + 1 && controller.Active,
                    "Remote input did not recover after local idle.");
                // The emitted events, stored as JSON strings, must include a blocked transition
                // carrying 2000 and an unblocked one.
                Check(events.Exists(value => value.Contains("\"blocked\":true") &&
                    value.Contains("\"remainingMs\":2000")) &&
                    events.Exists(value => value.Contains("\"blocked\":false")),
                    "Priority transitions were not emitted.");

                // With Shift held, marking the monitor unavailable must block input and release
                // the key at the poll. The unchanged Releases count afterwards shows that start,
                // move and key were all refused, with nothing new injected to release.
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                priority.SetAvailable(false);
                controller.PollPriority();
                var releasesBeforeRefusedInput = backend.Releases;
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                Check(priority.Blocked && controller.HeldKeyCount == 0 &&
                    backend.Moves == movesBefore + 1 && backend.Releases == releasesBeforeRefusedInput,
                    "Missing hook monitor did not fail closed and release keys.");

                // With the monitor restored, a default test-local-input acts as a physical event
                // and starts a full 2000 ms block.
                priority.SetAvailable(true);
                controller.Handle("{\"type\":\"test-local-input\"}");
                Check(priority.Blocked && priority.RemainingMs == 2_000,
                    "Dry-run local-input fixture did not trigger the production priority state.");

                // Stop followed by start must not clear that block.
                controller.Handle("{\"type\":\"stop\"}");
                controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                controller.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                Check(priority.Blocked && backend.Moves == movesBefore + 1,
                    "Session restart cleared local priority.");
                // Advancing 2000 ms from the last test event reaches its deadline and ends the
                // block. A test event flagged injected must not start a new one.
                now += 2_000;
                controller.PollPriority();
                controller.Handle("{\"type\":\"test-local-input\",\"device\":\"keyboard\",\"injected\":true}");
                Check(!priority.Blocked, "Injected dry-run fixture incorrectly triggered priority.");
            }

            // Same priority state, now unblocked. With false as the fourth argument, the test-only
            // command must leave it unblocked.
            using (var productionController = new Controller(
                backend, _ => { }, priority, false)) {
                productionController.Handle("{\"type\":\"test-local-input\"}");
                Check(!priority.Blocked,
                    "Production controller accepted a test-only local event.");
            }

            // Physical activity recorded before the controller exists must still block its first
            // start and move.
            priority.Mouse(0);
            using (var populatedController = new Controller(backend, _ => { }, priority, false)) {
                var movesBefore = backend.Moves;
                populatedController.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                populatedController.Handle("{\"type\":\"move\",\"x\":0.2,\"y\":0.7}");
                Check(priority.Blocked && backend.Moves == movesBefore,
                    "Local activity before start was forgotten.");
            }
        }
        /// <summary>
        /// Runs every check in order and maps the outcome to an exit code: 0 after printing PASS,
        /// or 1 after writing the first failure's message to standard error.
        /// </summary>
        public static int Run() {
            try {
                // Other components' self-tests run first; an exception from them also ends in
                // FAIL.
                PerformanceSampler.SelfTest();
                GrantConsent.SelfTest();
                // The virtual desktop starts at -1920,-200 and spans 4480 by 1640, so monitor
                // bounds with negative origins fall inside it.
                var backend = new RecordingBackend(new Bounds(-1920, -200, 4480, 1640));
                var events = new List<object>();
                // Emitted events are collected so the latest one can be checked for a stop reason.
                using (var controller = new Controller(backend, events.Add)) {
                    // Before start, moves and keys must be dropped.
                    controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                    controller.Handle("{\"type\":\"key\",\"code\":\"KeyA\",\"key\":\"a\",\"down\":true}");
                    Check(backend.Moves == 0 && backend.Keys == 0, "Inactive input was injected.");
                    // Selects a monitor to the left of the primary, covering x -1920..-1 and y
                    // 0..1079.
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":-1920,\"y\":0,\"width\":1920,\"height\":1080}}");
                    Check(controller.Active, "Valid start did not activate.");
                    // Normalized 0,1 maps to the left edge and the last row: 0 + 1080 - 1 = 1079.
                    controller.Handle("{\"type\":\"move\",\"x\":0,\"y\":1}");
                    Check(backend.LastX == -1920 && backend.LastY == 1079, "Negative monitor coordinates incorrect.");
                    // Normalized x 1 maps to -1920 + 1920 - 1 = -1, the last column of this
                    // monitor, not the first column of the next one.
                    controller.Handle("{\"type\":\"move\",\"x\":1,\"y\":0}");
                    Check(backend.LastX == -1 && backend.LastY == 0, "Monitor endpoint incorrect.");
                    var moveCount = backend.Moves;
                    // Out-of-range, string-typed and overflowing coordinates, a fractional button
                    // index, and a start whose bounds lie outside the desktop must all stay away
                    // from the backend. The bad start also leaves the current session active, as
                    // the later Active check shows.
                    controller.Handle("{\"type\":\"move\",\"x\":2,\"y\":0}");
                    controller.Handle("{\"type\":\"move\",\"x\":\"0\",\"y\":0}");
                    controller.Handle("{\"type\":\"move\",\"x\":1e999,\"y\":0}");
                    controller.Handle("{\"type\":\"button\",\"button\":1.5,\"down\":true}");
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":-99999,\"y\":0,\"width\":1,\"height\":1}}");
                    Check(backend.Moves == moveCount && backend.Buttons == 0, "Malformed input reached backend.");
                    // With Control and AltGraph held, Delete completes the secure attention chord
                    // and must be refused.
                    controller.Handle("{\"type\":\"key\",\"code\":\"ControlLeft\",\"key\":\"Control\",\"down\":true}");
                    controller.Handle("{\"type\":\"key\",\"code\":\"AltRight\",\"key\":\"AltGraph\",\"down\":true}");
                    var keyCount = backend.Keys;
                    controller.Handle("{\"type\":\"key\",\"code\":\"Delete\",\"key\":\"Delete\",\"down\":true}");
                    Check(backend.Keys == keyCount, "Secure attention sequence was accepted.");
                    // Release must free both held keys and the button (3 releases) while keeping
                    // control active.
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    controller.Handle("{\"type\":\"release\"}");
                    Check(backend.Releases == 3 && controller.Active && controller.HeldKeyCount == 0, "Release did not release every held input.");
                    // Delete is held first, then Control; Alt completing the chord in this other
                    // order must also be refused.
                    controller.Handle("{\"type\":\"key\",\"code\":\"Delete\",\"key\":\"Delete\",\"down\":true}");
                    controller.Handle("{\"type\":\"key\",\"code\":\"ControlRight\",\"key\":\"Control\",\"down\":true}");
                    keyCount = backend.Keys;
                    controller.Handle("{\"type\":\"key\",\"code\":\"AltLeft\",\"key\":\"Alt\",\"down\":true}");
                    Check(backend.Keys == keyCount, "Reordered secure attention sequence was accepted.");
                    controller.Handle("{\"type\":\"release\"}");
                    // An unmapped code with a non-ASCII key still goes through and is tracked as
                    // held.
                    controller.Handle("{\"type\":\"key\",\"code\":\"Unidentified\",\"key\":\"ü\",\"down\":true}");
                    Check(controller.HeldKeyCount == 1, "Unicode fallback failed.");
                    // Changing monitor bounds releases held keys but keeps the session.
                    controller.Handle("{\"type\":\"bounds\",\"bounds\":{\"x\":0,\"y\":-200,\"width\":2560,\"height\":1440}}");
                    Check(controller.HeldKeyCount == 0 && controller.Active, "Monitor change did not release held keys.");
                    // 100 on each axis gives 120 horizontally and -120 vertically: one 120 step
                    // each, with the vertical sign flipped.
                    controller.Handle("{\"type\":\"wheel\",\"deltaX\":100,\"deltaY\":100}");
                    Check(backend.LastHorizontal == 120 && backend.LastVertical == -120, "Wheel direction or scale incorrect.");
                    // Stop must leave a state event with reason requested as the last emitted
                    // event.
                    controller.Handle("{\"type\":\"stop\"}");
                    Check(!controller.Active, "Stop failed.");
                    CheckStopReason(events[events.Count - 1], "requested");
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                    // A backend failure during a move must turn control off and report
                    // input-error.
                    backend.FailNext = true;
                    controller.Handle("{\"type\":\"move\",\"x\":0,\"y\":0}");
                    Check(!controller.Active, "Input backend failure did not deactivate control.");
                    CheckStopReason(events[events.Count - 1], "input-error");
                }
                // Normalize maps the left edge of a desktop that starts at -1920 and is 4480 wide
                // to 0. It maps its last pixel, 2559 = -1920 + 4480 - 1, to 65535.
                Check(NativeBackend.Normalize(-1920, -1920, 4480) == 0 &&
                    NativeBackend.Normalize(2559, -1920, 4480) == 65535,
                    "Virtual desktop normalization failed.");
                // Bounded framing: a 5000-character line comes back empty and flagged, the
                // following command is read intact, and end of input returns null.
                var reader = new System.IO.StringReader(new string('x', 5000) + "\n{\"type\":\"stop\"}\n");
                bool oversized;
                Check(Program.ReadBoundedLine(reader, out oversized) == string.Empty && oversized,
                    "Oversized line was accepted.");
                Check(Program.ReadBoundedLine(reader, out oversized) == "{\"type\":\"stop\"}" && !oversized,
                    "Oversized line corrupted next command.");
                Check(Program.ReadBoundedLine(reader, out oversized) == null,
                    "EOF handling failed.");
                // Disposing a controller while Shift and the right button are held must release
                // both and emit a requested stop.
                var cleanup = new RecordingBackend(new Bounds(0, 0, 1920, 1080));
                object cleanupEvent = null;
                using (var controller = new Controller(cleanup, value => { cleanupEvent = value; })) {
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                    controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                    controller.Handle("{\"type\":\"button\",\"button\":2,\"down\":true}");
                }
                Check(cleanup.Releases == 2, "Process/EOF cleanup failed to release held input.");
                CheckStopReason(cleanupEvent, "requested");
                // Guard tests: the backend's Protect flags mark pointer or keyboard targets as
                // protected, and Trace records the order of backend calls.
                var guarded = new RecordingBackend(new Bounds(0, 0, 1920, 1080));
                var guardTrace = new List<string>();
                guarded.Trace = guardTrace.Add;
                using (var controller = new Controller(guarded, _ => { })) {
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                    // Over protected pointer UI a plain move is allowed, but the button press and
                    // the wheel are dropped.
                    guarded.ProtectPointer = true;
                    controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    controller.Handle("{\"type\":\"wheel\",\"deltaX\":0,\"deltaY\":100}");
                    Check(guarded.Moves == 1 && guarded.Buttons == 0 && guarded.Wheels == 0,
                        "Protected window blocked harmless hover or accepted a click/scroll.");
                    // The button is pressed outside, then the pointer moves into protected UI. The
                    // button must be released first (trace shows button-up, then move), and the
                    // move still happens.
                    guarded.ProtectPointer = false;
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    guarded.ProtectPointer = true;
                    controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                    Check(guarded.Releases == 1 && guarded.Moves == 2,
                        "Dragging into the protected window retained a mouse button or froze the cursor.");
                    Check(guardTrace[guardTrace.Count - 2] == "button-up" && guardTrace[guardTrace.Count - 1] == "move",
                        "Held button was not released before entering protected UI.");
                    // A held Shift must be released when the poll sees a protected keyboard
                    // target, and later keys are dropped.
                    guarded.ProtectPointer = false;
                    controller.Handle("{\"type\":\"key\",\"code\":\"ShiftLeft\",\"key\":\"Shift\",\"down\":true}");
                    guarded.ProtectKeyboard = true;
                    controller.PollPriority();
                    var keysBeforeProtectedKey = guarded.Keys;
                    controller.Handle("{\"type\":\"key\",\"code\":\"Space\",\"key\":\" \",\"down\":true}");
                    Check(controller.HeldKeyCount == 0 && guarded.Keys == keysBeforeProtectedKey && guarded.Releases == 2,
                        "Protected foreground accepted keys or retained modifiers.");
                    // Only keyboard protection is on now. A mouse drag started here must survive
                    // repeated polls and moves without extra releases.
                    guarded.ProtectKeyboard = false;
                    guarded.ProtectPointer = false;
                    guarded.ProtectKeyboard = true;
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    var releasesBeforeRepeatedGuards = guarded.Releases;
                    for (var repeat = 0; repeat < 20; repeat++) {
                        controller.PollPriority();
                        controller.Handle("{\"type\":\"move\",\"x\":0.6,\"y\":0.5}");
                    }
                    Check(guarded.Releases == releasesBeforeRepeatedGuards,
                        "Protected keyboard foreground repeatedly released an unrelated mouse drag.");
                    // Letting the button go up is itself counted as one release.
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":false}");
                    Check(guarded.Releases == releasesBeforeRepeatedGuards + 1,
                        "Mouse drag did not release on pointer-up.");
                    // If releasing the held button fails while entering protected UI, control is
                    // switched off and the move is not sent.
                    guarded.ProtectKeyboard = false;
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    guarded.ProtectPointer = true;
                    guarded.FailRelease = true;
                    var movesBeforeFailedGuard = guarded.Moves;
                    controller.Handle("{\"type\":\"move\",\"x\":0.5,\"y\":0.5}");
                    Check(!controller.Active && guarded.Moves == movesBeforeFailedGuard,
                        "Failed release allowed a held-button move into protected UI.");
                    guarded.FailRelease = false;
                }
                // The probe marks every keyboard query, a missing x and any x below 500 as
                // protected.
                var cursorGuarded = new RecordingBackend(new Bounds(0, 0, 1920, 1080));
                cursorGuarded.ProtectionProbe = (x, y, keyboard) =>
                    keyboard || !x.HasValue || x.Value < 500;
                using (var controller = new Controller(cursorGuarded, _ => { })) {
                    controller.Handle("{\"type\":\"start\",\"bounds\":{\"x\":0,\"y\":0,\"width\":1920,\"height\":1080}}");
                    // At 0.8 the pointer is far right of 500, so both the down and the up must
                    // pass (Buttons 2).
                    controller.Handle("{\"type\":\"move\",\"x\":0.8,\"y\":0.1}");
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":false}");
                    Check(cursorGuarded.Buttons == 2,
                        "Queued pointer motion lost a complete minimize click behind a stale protected cursor.");
                    // At 0.1 the pointer is left of 500, so the press must be blocked.
                    controller.Handle("{\"type\":\"move\",\"x\":0.1,\"y\":0.1}");
                    controller.Handle("{\"type\":\"button\",\"button\":0,\"down\":true}");
                    Check(cursorGuarded.Buttons == 2, "Queued pointer targeting bypassed protected UI.");
                    // Even with the keyboard probe reporting protection, the desktop action must
                    // bring Keys to 4 and leave no key held.
                    var keysBeforeDesktopGuard = cursorGuarded.Keys;
                    controller.Handle("{\"type\":\"desktop\"}");
                    Check(cursorGuarded.Keys == 4 && controller.HeldKeyCount == 0,
                        "Desktop action failed with the protected app in the foreground.");
                    // After stop, the desktop action must add nothing beyond those four key
                    // events.
                    controller.Handle("{\"type\":\"stop\"}");
                    controller.Handle("{\"type\":\"desktop\"}");
                    Check(cursorGuarded.Keys == keysBeforeDesktopGuard + 4,
                        "Inactive Desktop action injected input.");
                }
                // The two helper tests run last; their failures surface through the same catch.
                TestLocalPriority();
                TestRevocationAndReleaseFailures();
                Console.WriteLine("PASS: inactive gating, monitor bounds, malformed input, secure-attention blocking, release, Unicode, monitor switching, wheel, failure shutdown, requested/error stop reasons, bounded framing; physical-input priority, injected-event exclusion, held-input release, cooldown extension/recovery, restart resistance, monitoring failure closed, dry-run-only fixtures; owner lease timeout, heartbeat cannot authorize or revive input, desktop/session revocation, failed release retries and partial key-down cleanup. No native input was injected.");
                return 0;
            } catch (Exception ex) {
                Console.Error.WriteLine("FAIL: " + ex.Message);
                return 1;
            }
        }
    }
}
