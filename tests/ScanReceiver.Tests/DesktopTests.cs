/*
 * Tests the program's Windows-desktop code (NativeMethods, the input writers, GlobalHotKeyGesture,
 * CashierNoticeService's window detection and sweep, and WindowMonitorService's matching and
 * preview) against the stubs/win32 stand-in under Xvfb: typed keys are read back from the
 * stand-in's key log (SCANRECEIVER_KEYLOG, pointed at a temporary file per test), windows are Forms
 * the test shows or xmessage, and the hotkey press comes from xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    /// <summary>
    /// Each test gets its own temporary folder and its own key log; the environment variable is set
    /// before any writer runs and restored afterwards, so tests in one process do not read each
    /// other's keys.
    /// </summary>
    public sealed class DesktopTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes it; Dispose restores it, and restoring null
        /// removes the variable again.
        /// </summary>
        private readonly string? _previousKeyLog = Environment.GetEnvironmentVariable("SCANRECEIVER_KEYLOG");
        private readonly string _keyLog;

        public DesktopTests()
        {
            Directory.CreateDirectory(_directory);
            _keyLog = Path.Combine(_directory, "keys.log");
            Environment.SetEnvironmentVariable("SCANRECEIVER_KEYLOG", _keyLog);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SCANRECEIVER_KEYLOG", _previousKeyLog);
            // The recursive delete also removes the key log, any scan.log and the copied explorer
            // binary.
            Directory.Delete(_directory, true);
        }

        [Theory]
        [InlineData(AppendKey.Enter, "VK_RETURN scan=0x1c")]
        [InlineData(AppendKey.Tab, "VK_TAB scan=0x0f")]
        [InlineData(AppendKey.None, null)]
        public void ScanCodeWriterTypesTheCodeKeyByKeyThenTheAppendKey(AppendKey appendKey, string? appendLine)
        {
            // For "a1B", 'a' and '1' each give one down and one up, while the capital 'B' is
            // wrapped in Shift down and Shift up, which gives the eight lines below before any
            // append key.
            new ScanCodeInputWriter().WriteText("a1B", appendKey);

            var expected = new List<string>
            {
                "down VK_A 'a' scan=0x1e", "up VK_A scan=0x1e",
                "down VK_1 '1' scan=0x02", "up VK_1 scan=0x02",
                "down VK_SHIFT scan=0x2a", "down VK_B 'B' scan=0x30", "up VK_B scan=0x30", "up VK_SHIFT scan=0x2a"
            };
            // AppendKey.None adds nothing, so the expected log ends with the Shift release.
            if (appendLine != null)
            {
                expected.Add("down " + appendLine);
                expected.Add("up " + appendLine);
            }

            Assert.Equal(expected, ReadKeyLog());
        }

        [Fact]
        public void KeyboardWriterSendsKeypadKeysAndUnicodeText()
        {
            var writer = new KeyboardInputWriter();
            writer.SendBackspace();
            writer.SendEnter();
            writer.SendEscape();
            writer.WriteTextUnicodeOnly("中", AppendKey.None);
            writer.SendRawText("x");

            // These keypad calls log virtual keys with no scan code, unlike ScanCodeInputWriter;
            // text sent as Unicode logs the character only on the down event.
            Assert.Equal(
                new[]
                {
                    "down VK_BACK", "up VK_BACK", "down VK_RETURN", "up VK_RETURN", "down VK_ESCAPE", "up VK_ESCAPE",
                    "down UNICODE '中'", "up UNICODE", "down UNICODE 'x'", "up UNICODE"
                },
                ReadKeyLog());
        }

        [Fact]
        public void HotKeyTextParsesToOneCanonicalSpellingAndBadTextIsRejected()
        {
            // Spaces around the parts and letter case are ignored, and the modifiers may come in
            // any order; the display string puts Ctrl before Alt whatever order was typed.
            Assert.True(GlobalHotKeyGesture.TryParse(" alt + CTRL + k ", out var gesture, out _));
            Assert.Equal(GlobalHotKeyGesture.ModifierControl | GlobalHotKeyGesture.ModifierAlt, gesture.Modifiers);
            Assert.Equal(Keys.K, gesture.Key);
            Assert.Equal("Ctrl+Alt+K", gesture.ToDisplayString());
            // A gesture whose only modifier is Shift is accepted, and a digit key is shown as the
            // digit itself.
            Assert.True(GlobalHotKeyGesture.TryParse("shift+1", out gesture, out _));
            Assert.Equal("Shift+1", gesture.ToDisplayString());

            // A gesture with no main key, with an unknown key name or with two main keys is
            // refused; only the first case is checked for a non-empty message.
            Assert.False(GlobalHotKeyGesture.TryParse("Ctrl+Alt", out _, out var message));
            Assert.NotEmpty(message);
            Assert.False(GlobalHotKeyGesture.TryParse("Ctrl+Nope", out _, out _));
            Assert.False(GlobalHotKeyGesture.TryParse("Ctrl+A+B", out _, out _));
        }

        [Fact]
        public void TemporaryRegistrationRefusesAGestureAlreadyRegistered()
        {
            using var form = new Form();
            var gesture = new GlobalHotKeyGesture(GlobalHotKeyGesture.ModifierControl | GlobalHotKeyGesture.ModifierShift, Keys.F9);
            // Registering the gesture directly on the form's handle takes it before
            // TryRegisterTemporary is called.
            Assert.True(NativeMethods.RegisterHotKey(form.Handle, 0x5151, gesture.Modifiers, (uint)gesture.Key));
            try
            {
                // Lower-case text is parsed first; the failure message names the gesture in its
                // canonical spelling.
                Assert.False(GlobalHotKeyGesture.TryRegisterTemporary(form.Handle, "ctrl+shift+f9", out var failure));
                Assert.Contains("Ctrl+Shift+F9", failure);
            }
            finally
            {
                // Done in finally so the gesture does not stay registered for the check below, or
                // for later tests, when an assertion fails.
                NativeMethods.UnregisterHotKey(form.Handle, 0x5151);
            }

            // Once released, the same gesture registers (for a moment) again.
            Assert.True(GlobalHotKeyGesture.TryRegisterTemporary(form.Handle, "Ctrl+Shift+F9", out _));
        }

        [Fact]
        public void PressingARegisteredHotKeyReachesWndProcWithItsId()
        {
            using var form = new HotKeyForm();
            Assert.True(NativeMethods.RegisterHotKey(form.Handle, 0x5200, GlobalHotKeyGesture.ModifierControl | GlobalHotKeyGesture.ModifierAlt, (uint)Keys.J));
            try
            {
                using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", "key ctrl+alt+j") { UseShellExecute = false }))
                {
                    xdotool!.WaitForExit();
                }

                Assert.True(PumpUntil(() => form.HotKeyIds.Count > 0), "WM_HOTKEY never arrived");
                // Exactly one message arrives, carrying the registered id in wParam.
                Assert.Equal(new[] { 0x5200 }, form.HotKeyIds);
            }
            finally
            {
                NativeMethods.UnregisterHotKey(form.Handle, 0x5200);
            }
        }

        [Fact]
        public void EnumWindowsFindsAShownFormWithItsTitleProcessAndBounds()
        {
            var title = "桌面测试窗口 " + Guid.NewGuid().ToString("N");
            // The GUID keeps the title unique among the other windows on the display.
            using var form = new Form { Text = title, StartPosition = FormStartPosition.Manual, Left = 40, Top = 50, Width = 320, Height = 200 };
            form.Show();

            var hwnd = IntPtr.Zero;
            // The form may not be enumerable straight after Show, so the loop pumps messages until
            // it is; the lambda assigns the found handle to hwnd as a side effect.
            Assert.True(PumpUntil(() => (hwnd = FindVisibleWindow(title)) != IntPtr.Zero), "window not enumerated");

            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            // The form belongs to this test process, so its owning process id is the current one.
            Assert.Equal((uint)Process.GetCurrentProcess().Id, processId);
            Assert.True(NativeMethods.TryGetWindowBounds(hwnd, out var bounds));
            Assert.True(bounds.Width > 0 && bounds.Height > 0);
            Assert.False(NativeMethods.IsPopupWindow(hwnd));
            var point = new NativeMethods.POINT { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 };
            // WindowFromPoint may answer a child window; GA_ROOT maps it back to the top-level
            // window, which must be the form at the centre of its own bounds.
            Assert.Equal(hwnd, NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(point), NativeMethods.GA_ROOT));
        }

        [Fact]
        public void CashierNoticeServiceDetectsAPaymentNotificationWindowWhenItAppears()
        {
            using var service = new CashierNoticeService(new LogService(Path.Combine(_directory, "scan.log"), 0));
            // Only the first flag differs from the disabled call in the next test, where false
            // keeps detection off and true turns it on.
            service.UpdateOptions(true, false, false, false, "none", false, "测试店", string.Empty, string.Empty);
            using var detected = new ManualResetEventSlim();
            CashierNoticeResponse? notice = null;
            // The handler may run on another thread; the response is stored before Set, so the
            // test thread reads it after seeing the event set.
            service.NoticeDetected += (_, response) =>
            {
                notice = response;
                detected.Set();
            };
            service.Start();

            using var form = new Form { Text = "新通知 微信收款到账 12.50元" };
            form.Show();

            Assert.True(PumpUntil(() => detected.IsSet), "notice not detected");
            // The amount comes from the window title "12.50元" and is kept as text with its two
            // decimals.
            Assert.Equal("12.50", notice!.Amount);
            Assert.True(service.GetLatest().HasNotice);
            service.Stop();
        }

        [Fact]
        public void DisabledCashierNoticeServiceSweepsNoNotificationHostUntilEnabledAgain()
        {
            using var service = new CashierNoticeService(new LogService(Path.Combine(_directory, "scan.log"), 0));
            using var detected = new ManualResetEventSlim();
            service.NoticeDetected += (_, _) => detected.Set();
            service.Start();
            service.UpdateOptions(false, false, false, false, "none", false, "测试店", string.Empty, string.Empty);

            // A window of a process named explorer is what the periodic sweep looks at; xmessage
            // copied under that name shows one.
            var explorer = Path.Combine(_directory, "explorer");
            // Needs xmessage at /usr/bin; the copy's file name makes the new process's name
            // explorer.
            File.Copy("/usr/bin/xmessage", explorer);
            // chmod makes sure the copy can be executed.
            Process.Start("chmod", "+x " + explorer)!.WaitForExit();
            // -title sets the window title to the notification text; the trailing x is only the
            // message body.
            using var host = Process.Start(new ProcessStartInfo(explorer, "-title \"新通知 微信收款到账 30.00元\" x") { UseShellExecute = false })!;
            try
            {
                // PumpUntil returns false here only after its full ten seconds, so this step
                // always takes that long when the service stays quiet.
                Assert.False(PumpUntil(() => detected.IsSet), "notice detected while disabled");
                service.UpdateOptions(true, false, false, false, "none", false, "测试店", string.Empty, string.Empty);
                Assert.True(PumpUntil(() => detected.IsSet), "notice not detected once enabled");
                Assert.Equal("30.00", service.GetLatest().Amount);
            }
            finally
            {
                // Done in finally so the xmessage window and the service do not outlive a failed
                // assertion.
                host.Kill();
                service.Stop();
            }
        }

        [Fact]
        public void WindowMonitorServiceMatchesARuleToAWindowAndCapturesAJpegPreview()
        {
            var title = "收银窗口 " + Guid.NewGuid().ToString("N");
            using var form = new Form { Text = title, StartPosition = FormStartPosition.Manual, Left = 60, Top = 60, Width = 300, Height = 200 };
            form.Show();
            var hwnd = IntPtr.Zero;
            Assert.True(PumpUntil(() => (hwnd = FindVisibleWindow(title)) != IntPtr.Zero), "window not enumerated");
            NativeMethods.TryGetWindowBounds(hwnd, out var bounds);

            var service = new WindowMonitorService(new WindowTargetStore(Path.Combine(_directory, "window-targets.json")));
            // Every field is taken from the real window, its title, the test's process name, its
            // size and its centre, so the rule matches the form on all of them.
            service.SaveRule(new WindowMonitorRule
            {
                Id = "rule-1",
                Title = title,
                ProcessName = Process.GetCurrentProcess().ProcessName,
                Width = bounds.Width,
                Height = bounds.Height,
                CenterX = bounds.Left + bounds.Width / 2,
                CenterY = bounds.Top + bounds.Height / 2
            });

            Assert.True(service.TryGetBestMatch(out var rule, out var matched));
            Assert.Equal("rule-1", rule.Id);
            Assert.Equal(hwnd, matched);
            Assert.True(service.TryCapturePreview("rule-1", out var jpeg));
            // A JPEG stream starts with the start-of-image marker FF D8.
            Assert.True(jpeg.Length > 2 && jpeg[0] == 0xFF && jpeg[1] == 0xD8);
        }

        private List<string> ReadKeyLog()
        {
            // With no log file yet, an empty list is returned, so a writer that typed nothing
            // still compares.
            return File.Exists(_keyLog) ? File.ReadAllLines(_keyLog).ToList() : new List<string>();
        }

        private static IntPtr FindVisibleWindow(string title)
        {
            var found = IntPtr.Zero;
            // Returning false stops enumeration at the first visible window with that title;
            // returning true moves on to the next window.
            NativeMethods.EnumWindows((candidate, _) =>
            {
                if (NativeMethods.IsWindowVisible(candidate) && NativeMethods.GetWindowTitle(candidate) == title)
                {
                    found = candidate;
                    return false;
                }

                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>Runs the message loop until the condition holds, for at most ten seconds.</summary>
        internal static bool PumpUntil(Func<bool> condition)
        {
            // Polls every 20 ms for at most ten seconds; the condition is checked after DoEvents,
            // so a condition that is already true returns after one pass.
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
                if (condition())
                {
                    return true;
                }

                Thread.Sleep(20);
            }

            return false;
        }

        private sealed class HotKeyForm : Form
        {
            public List<int> HotKeyIds { get; } = new List<int>();

            protected override void WndProc(ref Message m)
            {
                // 0x0312 is WM_HOTKEY, whose wParam holds the id given to RegisterHotKey.
                if (m.Msg == 0x0312)
                {
                    HotKeyIds.Add(m.WParam.ToInt32());
                }

                // Every message, WM_HOTKEY included, still goes to the base handler so the form
                // keeps working normally.
                base.WndProc(ref m);
            }
        }
    }
}
