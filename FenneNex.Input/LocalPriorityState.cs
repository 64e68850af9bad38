/*
 * The local-user priority rule. Physical mouse or keyboard input on this machine blocks remote
 * input until two seconds pass without any; injected input (the hook flags for injected events)
 * does not count. Without a working input monitor the state is unavailable and blocks, failing
 * closed. The clock is injected, in milliseconds.
 */
using System;

namespace FenneNex.Input {
    internal sealed class LocalPriorityState {
        /// <summary>How long remote input stays blocked after the latest physical event.</summary>
        public const int CooldownMs = 2000;
        private readonly Func<long> clock;
        private readonly object gate = new object();
        private long deadline;
        private volatile bool available;

        public LocalPriorityState(Func<long> now, bool available) {
            this.clock = now;
            this.available = available;
        }

        /// <summary>The injected clock, which the controller's owner lease also reads.</summary>
        public long Now {
            get { return this.clock(); }
        }

        public bool Available {
            get { return this.available; }
        }

        public bool Blocked {
            get { return !this.available || this.RemainingMs > 0; }
        }

        public int RemainingMs {
            get {
                lock (this.gate) {
                    return (int)Math.Max(0, Math.Min(CooldownMs, this.deadline - this.clock()));
                }
            }
        }

        public void SetAvailable(bool value) {
            this.available = value;
        }

        /// <summary>Low-level mouse hook flags: bit 0 injected, bit 1 injected from lower integrity.</summary>
        public void Mouse(int flags) {
            if ((flags & 3) == 0) {
                this.Physical();
            }
        }

        /// <summary>Low-level keyboard hook flags: 0x10 injected, 0x02 injected from lower integrity.</summary>
        public void Keyboard(int flags) {
            if ((flags & 0x12) == 0) {
                this.Physical();
            }
        }

        private void Physical() {
            lock (this.gate) {
                this.deadline = this.clock() + CooldownMs;
            }
        }
    }
}
