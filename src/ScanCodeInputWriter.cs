/*
 * The scan-mode input writer MainForm creates: types a code the way a keyboard-wedge barcode
 * scanner does, one key at a time as scan-code key presses through SendInput (with Shift where
 * the US layout needs it), then the append key. Characters no key produces (for example Chinese)
 * are sent as Unicode characters instead.
 */
using System;
using System.Collections.Generic;

namespace ScanReceiver
{
    public sealed class ScanCodeInputWriter : IInputWriter
    {
        public void WriteText(string text, AppendKey appendKey)
        {
            foreach (var character in text ?? string.Empty)
            {
                TypeCharacter(character);
            }

            var appendVirtualKey = KeyboardInputWriter.GetAppendVirtualKey(appendKey);
            if (appendVirtualKey != 0)
            {
                KeyboardInputWriter.Send(ScanKey(appendVirtualKey, keyUp: false), ScanKey(appendVirtualKey, keyUp: true));
            }
        }

        /// <summary>
        /// One SendInput call per character, so a Shift press never mixes with other input. With
        /// Caps Lock on, Shift is inverted for letters so the code keeps its case, as a scanner's
        /// Caps Lock compensation does.
        /// </summary>
        private static void TypeCharacter(char character)
        {
            var keyScan = NativeMethods.VkKeyScan(character);
            // -1 means no key types the character; Ctrl or Alt in the high byte would turn the
            // press into a shortcut, so both go as Unicode.
            if (keyScan == -1 || (keyScan & 0x600) != 0)
            {
                KeyboardInputWriter.Send(
                    KeyboardInputWriter.UnicodeUnit(character, keyUp: false),
                    KeyboardInputWriter.UnicodeUnit(character, keyUp: true));
                return;
            }

            var virtualKey = (ushort)(keyScan & 0xFF);
            var shift = (keyScan & 0x100) != 0;
            if (character < 128 && char.IsLetter(character) && (NativeMethods.GetKeyState(NativeMethods.VK_CAPITAL) & 1) != 0)
            {
                shift = !shift;
            }

            var inputs = new List<NativeMethods.INPUT>(4);
            if (shift)
            {
                inputs.Add(ScanKey(NativeMethods.VK_SHIFT, keyUp: false));
            }

            inputs.Add(ScanKey(virtualKey, keyUp: false));
            inputs.Add(ScanKey(virtualKey, keyUp: true));
            if (shift)
            {
                inputs.Add(ScanKey(NativeMethods.VK_SHIFT, keyUp: true));
            }

            KeyboardInputWriter.Send(inputs.ToArray());
        }

        /// <summary>A press by scan code; a key without one is sent by its virtual-key code.</summary>
        private static NativeMethods.INPUT ScanKey(ushort virtualKey, bool keyUp)
        {
            var scanCode = (ushort)NativeMethods.MapVirtualKey(virtualKey, NativeMethods.MAPVK_VK_TO_VSC);
            if (scanCode == 0)
            {
                return KeyboardInputWriter.VirtualKey(virtualKey, keyUp);
            }

            var flags = NativeMethods.KEYEVENTF_SCANCODE | (keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0);
            return KeyboardInputWriter.KeyInput(virtualKey, scanCode, flags);
        }
    }
}
