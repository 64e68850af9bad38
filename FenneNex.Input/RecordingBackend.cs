/*
 * The self-test's backend: it injects nothing and only counts and traces the calls the controller
 * makes. FailNext makes the next input call throw once, FailRelease makes every release (a key or
 * button going up) throw, and the Protect flags or ProtectionProbe decide ProtectedTarget.
 */
using System;

namespace FenneNex.Input {
    internal sealed class RecordingBackend : IBackend {
        public RecordingBackend(Bounds desktop) {
            this.Desktop = desktop;
        }

        public Bounds Desktop { get; }
        public int Moves { get; private set; }
        public int Keys { get; private set; }
        public int Buttons { get; private set; }
        public int Wheels { get; private set; }
        /// <summary>Successful key-ups and button-ups.</summary>
        public int Releases { get; private set; }
        public int LastX { get; private set; }
        public int LastY { get; private set; }
        public int LastHorizontal { get; private set; }
        public int LastVertical { get; private set; }
        public bool FailNext { get; set; }
        public bool FailRelease { get; set; }
        public bool ProtectPointer { get; set; }
        public bool ProtectKeyboard { get; set; }
        /// <summary>When set, answers ProtectedTarget in place of the Protect flags.</summary>
        public Func<int?, int?, bool, bool> ProtectionProbe { get; set; }
        public Action<string> Trace { get; set; }

        public bool ProtectedTarget(int? x, int? y, bool keyboard) {
            if (this.ProtectionProbe != null) {
                return this.ProtectionProbe(x, y, keyboard);
            }
            return keyboard ? this.ProtectKeyboard : this.ProtectPointer;
        }

        public void Move(int x, int y) {
            this.Call("move", false);
            this.Moves++;
            this.LastX = x;
            this.LastY = y;
        }

        public void Button(int button, bool down) {
            this.Call(down ? "button-down" : "button-up", !down);
            this.Buttons++;
            if (!down) {
                this.Releases++;
            }
        }

        public void Wheel(int horizontal, int vertical) {
            this.Call("wheel", false);
            this.Wheels++;
            this.LastHorizontal = horizontal;
            this.LastVertical = vertical;
        }

        public void Key(KeyStroke key, bool down) {
            this.Call(down ? "key-down" : "key-up", !down);
            this.Keys++;
            if (!down) {
                this.Releases++;
            }
        }

        private void Call(string name, bool release) {
            if (this.FailNext || (release && this.FailRelease)) {
                this.FailNext = false;
                throw new InvalidOperationException("Recorded input failure: " + name);
            }
            this.Trace?.Invoke(name);
        }
    }
}
