/*
 * Sends keyboard input to the foreground application through SendInput. Text goes as Unicode
 * characters (KEYEVENTF_UNICODE), so any character arrives whatever the keyboard layout; the
 * append key and the keypad's Backspace, Enter and Escape go as virtual-key presses.
 * ApiRequestProcessor owns one for keypad actions and member-card JSON, and ScanCodeInputWriter
 * shares its helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ScanReceiver
{
    public sealed class KeyboardInputWriter
    {
        /// <summary>
        /// Types the text as Unicode characters in one SendInput call, then presses the append key
        /// (nothing for AppendKey.None).
        /// </summary>
        public void WriteTextUnicodeOnly(string text, AppendKey appendKey)
        {
            SendRawText(text);
            var appendVirtualKey = GetAppendVirtualKey(appendKey);
            if (appendVirtualKey != 0)
            {
                Press(appendVirtualKey);
            }
        }

        /// <summary>Types the text as given, with no key after it; empty text sends nothing.</summary>
        public void SendRawText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var inputs = new List<NativeMethods.INPUT>(text.Length * 2);
            foreach (var unit in text)
            {
                inputs.Add(UnicodeUnit(unit, keyUp: false));
                inputs.Add(UnicodeUnit(unit, keyUp: true));
            }

            Send(inputs.ToArray());
        }

        public void SendBackspace()
        {
            Press(NativeMethods.VK_BACK);
        }

        public void SendEnter()
        {
            Press(NativeMethods.VK_RETURN);
        }

        public void SendEscape()
        {
            Press(NativeMethods.VK_ESCAPE);
        }

        /// <summary>The virtual key pressed after the text, or 0 for AppendKey.None.</summary>
        internal static ushort GetAppendVirtualKey(AppendKey appendKey)
        {
            return appendKey switch
            {
                AppendKey.Enter => NativeMethods.VK_RETURN,
                AppendKey.Tab => NativeMethods.VK_TAB,
                AppendKey.Space => NativeMethods.VK_SPACE,
                _ => 0
            };
        }

        /// <summary>Presses and releases one key by its virtual-key code.</summary>
        private static void Press(ushort virtualKey)
        {
            Send(VirtualKey(virtualKey, keyUp: false), VirtualKey(virtualKey, keyUp: true));
        }

        internal static NativeMethods.INPUT VirtualKey(ushort virtualKey, bool keyUp)
        {
            return KeyInput(virtualKey, 0, keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0);
        }

        /// <summary>One UTF-16 unit; a character outside the BMP is sent as its two surrogates.</summary>
        internal static NativeMethods.INPUT UnicodeUnit(char unit, bool keyUp)
        {
            return KeyInput(0, unit, NativeMethods.KEYEVENTF_UNICODE | (keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0));
        }

        internal static NativeMethods.INPUT KeyInput(ushort virtualKey, ushort scanCode, uint flags)
        {
            return new NativeMethods.INPUT
            {
                type = NativeMethods.INPUT_KEYBOARD,
                U = new NativeMethods.InputUnion
                {
                    ki = new NativeMethods.KEYBDINPUT
                    {
                        wVk = virtualKey,
                        wScan = scanCode,
                        dwFlags = flags
                    }
                }
            };
        }

        /// <summary>
        /// Sends the events in one call; SendInput inserting fewer than all of them (blocked by
        /// another thread or by UIPI) throws with the Win32 error.
        /// </summary>
        internal static void Send(params NativeMethods.INPUT[] inputs)
        {
            var sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(NativeMethods.INPUT)));
            if (sent != inputs.Length)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SendInput failed");
            }
        }
    }
}
