/*
 * Stand-in glue, compiled into ScanReceiver only when not building on Windows: connects the
 * stubs/win32 library (the user32/gdi32 stand-in) to Mono's Windows Forms. That library cannot
 * post window messages itself, so it is handed a callback that posts WM_HOTKEY to the registering
 * window through Mono's own message queue (XplatUI.PostMessage); the form's WndProc then receives
 * it on its UI thread as it would on Windows. The library's events (WinEvent hooks and hotkeys)
 * are pumped on a background thread started here.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ScanReceiver
{
    internal static partial class NativeMethods
    {
        private delegate void MessageSink(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>Kept in a field so the callback held by native code is never collected.</summary>
        private static MessageSink? _messageSink;

        private static MethodInfo? _postMessage;
        private static Type? _msgType;

        [DllImport("user32.dll", EntryPoint = "ScanReceiverStub_SetMessageSink")]
        private static extern void SetMessageSink(MessageSink sink);

        /// <summary>
        /// Dispatches the X display's pending events to the WinEvent hooks and hotkeys, waiting up
        /// to the timeout for some; false when there is no display.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ScanReceiverStub_PumpEvents")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PumpEvents(int timeoutMs);

        static partial void InstallPlatformGlue()
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }

            var xplatUi = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
            _msgType = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
            if (xplatUi == null || _msgType == null)
            {
                return;
            }

            _postMessage = xplatUi.GetMethod(
                "PostMessage",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(IntPtr), _msgType, typeof(IntPtr), typeof(IntPtr) },
                null);
            if (_postMessage == null)
            {
                return;
            }

            _messageSink = PostToWindow;
            try
            {
                SetMessageSink(_messageSink);
                // A background thread that comes back to managed code between waits, so it never
                // keeps the program from exiting.
                new Thread(PumpEventsForever) { IsBackground = true, Name = "win32 stand-in events" }.Start();
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        }

        private static void PumpEventsForever()
        {
            while (PumpEvents(200))
            {
            }
        }

        /// <summary>Runs on the event thread; the message is delivered on the UI thread.</summary>
        private static void PostToWindow(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                _postMessage!.Invoke(null, new object[] { hWnd, Enum.ToObject(_msgType!, (int)msg), wParam, lParam });
            }
            catch (Exception)
            {
            }
        }
    }
}
