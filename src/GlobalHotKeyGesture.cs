/*
 * A system-wide hotkey: RegisterHotKey modifier flags plus one key. Settings keep hotkeys as text
 * such as "Ctrl+Alt+K"; TryParse reads that text (case-insensitive, modifiers in any order) and
 * ToDisplayString writes the canonical form, so ConfigService and MainForm compare and store one
 * spelling. TryRegisterTemporary checks that a gesture can be registered right now by registering
 * it for a moment under the given window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ScanReceiver
{
    public readonly struct GlobalHotKeyGesture
    {
        /// <summary>RegisterHotKey's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.</summary>
        public const uint ModifierAlt = 0x1;
        public const uint ModifierControl = 0x2;
        public const uint ModifierShift = 0x4;
        public const uint ModifierWin = 0x8;

        /// <summary>
        /// The id used for the brief test registration; it lies at the top of the application
        /// range (0x0000-0xBFFF), away from MainForm's ids.
        /// </summary>
        private const int TemporaryHotkeyId = 0xBFFF;

        public GlobalHotKeyGesture(uint modifiers, Keys key)
        {
            Modifiers = modifiers;
            Key = key;
        }

        /// <summary>RegisterHotKey modifier flags (Alt 1, Ctrl 2, Shift 4, Win 8).</summary>
        public uint Modifiers { get; }

        /// <summary>The key without modifier bits; Keys.None means "no hotkey".</summary>
        public Keys Key { get; }

        /// <summary>
        /// "Ctrl+Alt+Shift+Win+Key" with only the modifiers present, digits as "0"-"9" and other
        /// keys by their Keys name (F1, Space, OemMinus); empty for a gesture without a key.
        /// </summary>
        public string ToDisplayString()
        {
            if (Key == Keys.None)
            {
                return string.Empty;
            }

            var parts = new List<string>(5);
            if ((Modifiers & ModifierControl) != 0)
            {
                parts.Add("Ctrl");
            }

            if ((Modifiers & ModifierAlt) != 0)
            {
                parts.Add("Alt");
            }

            if ((Modifiers & ModifierShift) != 0)
            {
                parts.Add("Shift");
            }

            if ((Modifiers & ModifierWin) != 0)
            {
                parts.Add("Win");
            }

            parts.Add(Key >= Keys.D0 && Key <= Keys.D9 ? ((char)('0' + (Key - Keys.D0))).ToString() : Key.ToString());
            return string.Join("+", parts);
        }

        /// <summary>
        /// Reads text such as "ctrl+alt+k" or "Shift+F9". Empty text parses to the default gesture
        /// (no hotkey). Fails, with a message for the user, on an unknown part, on a missing key or
        /// on more than one key; modifier keys themselves are not keys here.
        /// </summary>
        public static bool TryParse(string? text, out GlobalHotKeyGesture gesture, out string message)
        {
            gesture = default;
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            uint modifiers = 0;
            var key = Keys.None;
            foreach (var rawPart in text!.Split('+'))
            {
                var part = rawPart.Trim();
                switch (part.ToLowerInvariant())
                {
                    case "ctrl":
                    case "control":
                        modifiers |= ModifierControl;
                        continue;
                    case "alt":
                        modifiers |= ModifierAlt;
                        continue;
                    case "shift":
                        modifiers |= ModifierShift;
                        continue;
                    case "win":
                        modifiers |= ModifierWin;
                        continue;
                }

                if (!TryParseKey(part, out var parsedKey))
                {
                    message = string.IsNullOrEmpty(part) ? "快捷键格式不正确。" : $"无法识别的按键：{part}";
                    return false;
                }

                if (key != Keys.None)
                {
                    message = "快捷键只能包含一个非修饰键。";
                    return false;
                }

                key = parsedKey;
            }

            if (key == Keys.None)
            {
                message = "快捷键需要一个非修饰键，例如 Ctrl+Alt+K。";
                return false;
            }

            gesture = new GlobalHotKeyGesture(modifiers, key);
            return true;
        }

        /// <summary>
        /// Registers the gesture under the window for a moment and releases it again. Empty text
        /// or a gesture without a key succeeds with nothing registered. Text that does not parse,
        /// or a gesture that is already registered (by this program or another one), fails with a
        /// message for the user in failure.
        /// </summary>
        public static bool TryRegisterTemporary(IntPtr handle, string? text, out string failure)
        {
            failure = string.Empty;
            if (!TryParse(text, out var gesture, out var message))
            {
                failure = $"快捷键“{text}”无效：{message}";
                return false;
            }

            if (gesture.Key == Keys.None)
            {
                return true;
            }

            if (!NativeMethods.RegisterHotKey(handle, TemporaryHotkeyId, gesture.Modifiers, (uint)gesture.Key))
            {
                failure = $"快捷键 {gesture.ToDisplayString()} 已被占用，请换一个。";
                return false;
            }

            NativeMethods.UnregisterHotKey(handle, TemporaryHotkeyId);
            return true;
        }

        /// <summary>
        /// A single digit is the digit key; other names are Keys names (not numbers), excluding the
        /// modifier keys and values carrying modifier bits.
        /// </summary>
        private static bool TryParseKey(string part, out Keys key)
        {
            key = Keys.None;
            if (part.Length == 1 && part[0] >= '0' && part[0] <= '9')
            {
                key = Keys.D0 + (part[0] - '0');
                return true;
            }

            if (part.Length == 0 || char.IsDigit(part[0]) || part[0] == '-' || part.IndexOf(',') >= 0
                || !Enum.TryParse(part, ignoreCase: true, out Keys parsed)
                || !Enum.IsDefined(typeof(Keys), parsed)
                || (parsed & ~Keys.KeyCode) != 0)
            {
                return false;
            }

            switch (parsed)
            {
                case Keys.None:
                case Keys.ShiftKey:
                case Keys.ControlKey:
                case Keys.Menu:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                case Keys.LMenu:
                case Keys.RMenu:
                case Keys.LWin:
                case Keys.RWin:
                    return false;
            }

            key = parsed;
            return true;
        }
    }
}
