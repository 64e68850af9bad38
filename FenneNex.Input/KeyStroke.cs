/*
 * One key as the backend injects it: a Windows virtual-key code for a known KeyboardEvent.code, or
 * else the single UTF-16 character of KeyboardEvent.key sent as a Unicode keystroke.
 */
using System.Collections.Generic;

namespace FenneNex.Input {
    internal sealed class KeyStroke {
        private static readonly Dictionary<string, ushort> Codes = BuildCodes();

        /// <summary>Keys that Windows marks as extended (right-hand modifiers, navigation block).</summary>
        private static readonly HashSet<string> ExtendedCodes = new HashSet<string> {
            "ControlRight", "AltRight", "MetaLeft", "MetaRight", "ContextMenu", "Insert", "Delete", "Home", "End",
            "PageUp", "PageDown", "ArrowLeft", "ArrowUp", "ArrowRight", "ArrowDown", "NumpadDivide", "NumpadEnter"
        };

        private KeyStroke(ushort virtualKey, char unicode, bool extended) {
            this.VirtualKey = virtualKey;
            this.Unicode = unicode;
            this.Extended = extended;
        }

        /// <summary>Zero when the key is sent as Unicode.</summary>
        public ushort VirtualKey { get; }
        public char Unicode { get; }
        public bool Extended { get; }

        /// <summary>
        /// Resolves a key command: a mapped code wins, else a key value of one UTF-16 unit; null
        /// when neither gives a key.
        /// </summary>
        public static KeyStroke Resolve(string code, string key) {
            ushort virtualKey;
            if (code != null && Codes.TryGetValue(code, out virtualKey)) {
                return new KeyStroke(virtualKey, '\0', ExtendedCodes.Contains(code));
            }
            return key != null && key.Length == 1 ? new KeyStroke(0, key[0], false) : null;
        }

        private static Dictionary<string, ushort> BuildCodes() {
            var codes = new Dictionary<string, ushort> {
                { "ShiftLeft", 0xA0 }, { "ShiftRight", 0xA1 }, { "ControlLeft", 0xA2 }, { "ControlRight", 0xA3 },
                { "AltLeft", 0xA4 }, { "AltRight", 0xA5 }, { "MetaLeft", 0x5B }, { "MetaRight", 0x5C },
                { "ContextMenu", 0x5D }, { "Backspace", 0x08 }, { "Tab", 0x09 }, { "Enter", 0x0D },
                { "NumpadEnter", 0x0D }, { "Pause", 0x13 }, { "CapsLock", 0x14 }, { "Escape", 0x1B },
                { "Space", 0x20 }, { "PageUp", 0x21 }, { "PageDown", 0x22 }, { "End", 0x23 }, { "Home", 0x24 },
                { "ArrowLeft", 0x25 }, { "ArrowUp", 0x26 }, { "ArrowRight", 0x27 }, { "ArrowDown", 0x28 },
                { "PrintScreen", 0x2C }, { "Insert", 0x2D }, { "Delete", 0x2E }, { "NumpadMultiply", 0x6A },
                { "NumpadAdd", 0x6B }, { "NumpadSubtract", 0x6D }, { "NumpadDecimal", 0x6E }, { "NumpadDivide", 0x6F },
                { "NumLock", 0x90 }, { "ScrollLock", 0x91 }, { "Semicolon", 0xBA }, { "Equal", 0xBB },
                { "Comma", 0xBC }, { "Minus", 0xBD }, { "Period", 0xBE }, { "Slash", 0xBF }, { "Backquote", 0xC0 },
                { "BracketLeft", 0xDB }, { "Backslash", 0xDC }, { "BracketRight", 0xDD }, { "Quote", 0xDE },
                { "IntlBackslash", 0xE2 }
            };
            for (var index = 0; index < 26; index++) {
                codes["Key" + (char)('A' + index)] = (ushort)('A' + index);
            }
            for (var index = 0; index < 10; index++) {
                codes["Digit" + index] = (ushort)('0' + index);
                codes["Numpad" + index] = (ushort)(0x60 + index);
            }
            for (var index = 1; index <= 24; index++) {
                codes["F" + index] = (ushort)(0x6F + index);
            }
            return codes;
        }
    }
}
