/*
 * Runs a one-shot click grant as a lock-free state machine. Arm sets the deadline from the
 * injected clock. Mouse turns a down and an up on the target with the same layout value into a
 * request. Poll converts that request into a grant only while the caller's checks pass and the
 * layout still matches. Poll returns terminal: 0 pending, 1 granted, 2 cancelled. Terminal is only
 * written from 0, so once it is set it stays.
 */
using System;
using System.Threading;

namespace FenneNex.Input {
    /// <summary>Time-bound, non-blocking click grant state machine.</summary>
    internal sealed class GrantClickState {
        /// <summary>Fixed lifetime for one armed grant.</summary>
        public const int LifetimeMs = 30000;
        private readonly Func<long> clock;
        private long deadline;
        /// <summary>
        /// 0 means unarmed, -1 means Arm is storing the deadline, and 1 means armed; Mouse acts
        /// only at 1.
        /// </summary>
        private int armed;
        /// <summary>
        /// pressed holds the layout of a pending down, and requested holds the layout of a finished
        /// click.
        /// </summary>
        private int pressed;
        private int requested;
        private int terminal;

        public GrantClickState(Func<long> now) {
            this.clock = now;
        }

        /// <summary>Arms one grant. Returns false if it has already been armed.</summary>
        public bool Arm() {
            // Moving to -1 first makes any second Arm fail and keeps Mouse idle until the deadline
            // is stored.
            if (Interlocked.CompareExchange(ref armed, -1, 0) != 0) {
                return false;
            }

            this.ResetGesture();
            Interlocked.Exchange(ref this.deadline, checked(this.clock() + GrantClickState.LifetimeMs));
            Interlocked.Exchange(ref this.armed, 1);
            return true;
        }

        public int RemainingMs {
            get { return checked((int)Math.Max(0, Interlocked.Read(ref this.deadline) - this.clock())); }
        }

        public void Cancel() {
            // Only a pending grant becomes cancelled; a granted value of 1 is kept.
            Interlocked.CompareExchange(ref this.terminal, 2, 0);
            this.ResetGesture();
        }

        public void ResetGesture() {
            Interlocked.Exchange(ref this.pressed, 0);
            Interlocked.Exchange(ref this.requested, 0);
        }

        public void Mouse(bool down, uint flags, bool target, int layout) {
            if (Interlocked.CompareExchange(ref this.armed, 0, 0) != 1
                || Interlocked.CompareExchange(ref this.terminal, 0, 0) != 0) {
                return;
            }
            if (this.clock() >= Interlocked.Read(ref this.deadline)) {
                this.Cancel();
                return;
            }
            // If flag bit 0 or 1 is set, the target is missed or the layout is not positive, any
            // half-made click is dropped.
            if ((flags & 3u) != 0 || !target || layout <= 0) {
                this.ResetGesture();
                return;
            }
            if (down) {
                // A second down before an up clears the gesture instead of replacing it.
                if (Interlocked.CompareExchange(ref this.pressed, layout, 0) != 0) {
                    this.ResetGesture();
                }
            } else {
                int pressedLayout = Interlocked.Exchange(ref this.pressed, 0);
                // Example: a down with layout 7, then an up with 7, records request 7; an up with
                // 5 clears both.
                if (pressedLayout == layout) {
                    Interlocked.CompareExchange(ref this.requested, layout, 0);
                } else {
                    this.ResetGesture();
                }
            }
        }

        public int Poll(bool monitoring, bool desktop, bool owner, bool foreground, int layout) {
            int result = Interlocked.CompareExchange(ref this.terminal, 0, 0);
            if (result != 0) {
                return result;
            }
            if (!monitoring
                || !desktop
                || !owner
                || (this.armed == 1 && this.clock() >= Interlocked.Read(ref this.deadline))) {
                this.Cancel();
                return Interlocked.CompareExchange(ref this.terminal, 0, 0);
            }
            if (!foreground || layout <= 0) {
                this.ResetGesture();
                return Interlocked.CompareExchange(ref this.terminal, 0, 0);
            }
            int requestedLayout = Interlocked.CompareExchange(ref this.requested, 0, 0);
            if (requestedLayout != 0) {
                // The request counts only if the layout seen now still equals the one clicked.
                if (requestedLayout == layout) {
                    Interlocked.CompareExchange(ref this.terminal, 1, 0);
                } else {
                    this.ResetGesture();
                }
            }
            return Interlocked.CompareExchange(ref this.terminal, 0, 0);
        }
    }
}
