/*
 * Tests SecondaryDisplayService with the real services on a temporary data folder and the second
 * Xvfb screen: the window follows ApplyConfig and Dispose, imported image and video ads rotate,
 * a payment notice shows the bill, a coupon shows until its timeout, the keypad toggles and its
 * keys reach the processor, and a touch-screen signature is saved with the stand-in camera's
 * photo while a cancelled one is not. The tests pump the window's messages on their own thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
    /// Each test builds a SecondaryDisplayService on a fresh folder, wired to real services and to
    /// a callback that records the path of each saved signature. Tests drive the service through
    /// ApplyConfig, the notice handlers, ToggleKeypad and CancelSignature, then find the window's
    /// controls by their accessible names. The service marshals its work onto the window, so the
    /// tests check results through WaitFor, which pumps messages until a condition holds. Dispose
    /// releases the service, then the audio devices, then deletes the folder.
    /// </summary>
    public sealed class SecondaryDisplayTests : IDisposable
    {
        private const string Token = "pair-token";
        /// <summary>
        /// One second of 64x48 H.264 video in MP4, 10 frames.
        /// </summary>
        private static readonly byte[] Clip = Convert.FromBase64String(
            "AAAAGGZ0eXBpc29tAAAAAG1wNDFhdmMxAAADOG1vb3YAAABsbXZoZAAAAADnSlh950pYfQABX5AAARlAAAEAAAEAAAAAAAAAAAAA"
            + "AAABAAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIAAAKYdHJhawAA"
            + "AFx0a2hkAAAAAedKWH3nSlh9AAAAAQAAAAAAARlAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAA"
            + "AAAAQAAAAABAAAAAMAAAAAAAJGVkdHMAAAAcZWxzdAAAAAAAAAABAAFfkAAAAAAAAQAAAAACEG1kaWEAAAAgbWRoZAAAAADnSlh9"
            + "50pYfQABX5AAARlAAAAAAAAAAC1oZGxyAAAAAAAAAAB2aWRlAAAAAAAAAAAAAAAAVmlkZW9IYW5kbGVyAAAAAbttaW5mAAAAFHZt"
            + "aGQAAAABAAAAAAAAAAAAAAAkZGluZgAAABxkcmVmAAAAAAAAAAEAAAAMdXJsIAAAAAEAAAF7c3RibAAAAJtzdHNkAAAAAAAAAAEA"
            + "AACLYXZjMQAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAABAADAASAAAAEgAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"
            + "AAAAAAAAABj//wAAADVhdmNDAWQACv/hABhnZAAKrNlEewEQAAADABAAAAMBSPEiWWABAAZo6+PLIsD9+PgAAAAAIHN0dHMAAAAA"
            + "AAAAAgAAAAEAAAAAAAAACAAAIygAAABQY3R0cwAAAAAAAAAIAAAAAQAAAAAAAAABAABpeAAAAAEAACMoAAAAAQAAjKAAAAACAAAj"
            + "KAAAAAEAAEZQAAAAAQAAaXgAAAABAAAjKAAAABxzdHNjAAAAAAAAAAEAAAABAAAACQAAAAEAAAA4c3RzegAAAAAAAAAAAAAACQAA"
            + "AwMAAAApAAAADAAAADgAAAANAAAADAAAACcAAAA2AAAADAAAABRzdGNvAAAAAAAAAAEAAANgAAAALHVkdGEAAAAkqWVuYwAYAAB2"
            + "bGMgMy4wLjI0IHN0cmVhbSBvdXRwdXQAAAAId2lkZQAAA/ptZGF0AAACrgYF//+q3EXpvebZSLeWLNgg2SPu73gyNjQgLSBjb3Jl"
            + "IDE2NCByMzA5NSBiYWVlNDAwIC0gSC4yNjQvTVBFRy00IEFWQyBjb2RlYyAtIENvcHlsZWZ0IDIwMDMtMjAyMiAtIGh0dHA6Ly93"
            + "d3cudmlkZW9sYW4ub3JnL3gyNjQuaHRtbCAtIG9wdGlvbnM6IGNhYmFjPTEgcmVmPTMgZGVibG9jaz0xOjA6MCBhbmFseXNlPTB4"
            + "MzoweDEzIG1lPWhleCBzdWJtZT03IHBzeT0xIHBzeV9yZD0xLjAwOjAuMDAgbWl4ZWRfcmVmPTEgbWVfcmFuZ2U9MTYgY2hyb21h"
            + "X21lPTEgdHJlbGxpcz0xIDh4OGRjdD0xIGNxbT0wIGRlYWR6b25lPTIxLDExIGZhc3RfcHNraXA9MSBjaHJvbWFfcXBfb2Zmc2V0"
            + "PS0yIHRocmVhZHM9MSBsb29rYWhlYWRfdGhyZWFkcz0xIHNsaWNlZF90aHJlYWRzPTAgbnI9MCBkZWNpbWF0ZT0xIGludGVybGFj"
            + "ZWQ9MCBibHVyYXlfY29tcGF0PTAgY29uc3RyYWluZWRfaW50cmE9MCBiZnJhbWVzPTMgYl9weXJhbWlkPTIgYl9hZGFwdD0xIGJf"
            + "Ymlhcz0wIGRpcmVjdD0xIHdlaWdodGI9MSBvcGVuX2dvcD0wIHdlaWdodHA9MiBrZXlpbnQ9MjUwIGtleWludF9taW49MTAgc2Nl"
            + "bmVjdXQ9NDAgaW50cmFfcmVmcmVzaD0wIHJjX2xvb2thaGVhZD00MCByYz1jcmYgbWJ0cmVlPTEgY3JmPTIzLjAgcWNvbXA9MC42"
            + "MCBxcG1pbj0xMCBxcG1heD01MSBxcHN0ZXA9NCBpcF9yYXRpbz0xLjQwIGFxPTE6MS4wMACAAAAATWWIhABX/nGCBq0PBSCQT/+1"
            + "9h1SGJHfQLxb44GWnrErXHk4Fbcp+1ZlU29xmrbNXPtMV0h4tIC2dxdKaajiRc4p42zuOHkd0b5TynifAAAAJUGaImOeB2CkD8MA"
            + "/FRXy1R1817VL/r6+l0lqMt9XLj2uhui7EAAAAAIAZ5BeQp/ecEAAAA0QZpFSeEIQyCDwG8CKB+CQH4XAbwIAIz/xn0yy9sDVxfy"
            + "nUwiKMcDBUtfGx7YAQ4p8MA5QAAAAAlBnmNqU8Ifa0EAAAAIAZ6EakJfc0EAAAAjQZqGS6hCEFohzwPQyB+MB+UD0KAIz8njKZ3+"
            + "v56BVOR4aH0AAAAyQZqoS+EIQpSGPB0GIH4YB+LB0FgFESx30I2DHtxaI3H0TsBQSZgbhEUEQwIEk6FesXEAAAAIAZ7HakJfc0A=");

        /// <summary>
        /// The GUID makes the folder unique to this instance, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "second-screen-" + Guid.NewGuid().ToString("N"));
        private readonly LogService _log;
        private readonly AdMediaService _ads;
        private readonly SignatureImageService _signatureImages;
        private readonly AudioOutputDeviceService _audioOutputs = new();
        /// <summary>
        /// The save callback adds to this list under a lock, so a save that finishes off the test
        /// thread is still recorded.
        /// </summary>
        private readonly List<string> _savedSignatures = new();
        private readonly SecondaryDisplayService _service;
        /// <summary>
        /// First throws when no non-primary display exists, so the whole class needs a second
        /// screen.
        /// </summary>
        private readonly DisplayDeviceInfo _display;

        public SecondaryDisplayTests()
        {
            Directory.CreateDirectory(_directory);
            _log = new LogService(Path.Combine(_directory, "logs", "scan.log"), 30);
            // The keypad's keys are logged through this processor, so the keypad test can find
            // them in _log.
            var processor = new ApiRequestProcessor(new AppConfig { Token = Token }, new ScanCodeInputWriter(), _log, new SoundService());
            _ads = new AdMediaService(Path.Combine(_directory, "ads"), Path.Combine(_directory, "ads.json"));
            _signatureImages = new SignatureImageService(Path.Combine(_directory, "member-signatures"));
            var displays = new DisplayDeviceService();
            _display = displays.GetDisplays().First(item => !item.Primary);
            // The callback passed last receives the path of each signature the service saves.
            _service = new SecondaryDisplayService(
                displays,
                new CameraCaptureService(),
                _audioOutputs,
                new SecondarySignatureImageComposer(),
                _ads,
                _signatureImages,
                new WindowMonitorService(new WindowTargetStore(Path.Combine(_directory, "window-targets.json"))),
                new ApiRequestProcessorProvider(() => processor),
                path =>
                {
                    lock (_savedSignatures)
                    {
                        _savedSignatures.Add(path);
                    }
                });
        }

        public void Dispose()
        {
            // Dispose closes the window, and it runs before the folder holding its ads and
            // signatures is deleted.
            _service.Dispose();
            _audioOutputs.Dispose();
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void WindowOpensOnTheChosenDisplayOnlyWhileEnabledAndCloses()
        {
            // With the default full-screen setting, the window covers the chosen display exactly
            // and has no border.
            _service.ApplyConfig(Config());
            var form = Assert.Single(OpenWindows());
            Assert.Equal(_display.Bounds, form.Bounds);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);

            // An identical config, even in a new object, keeps the same window.
            _service.ApplyConfig(Config());
            // The window must be the same object as before, not merely a window in the same place.
            Assert.Same(form, Assert.Single(OpenWindows()));

            var windowed = Config();
            windowed.SecondaryDisplayFullScreen = false;
            // Leaving full screen disposes the old window and opens a new one that fits inside the
            // display and is narrower than it.
            _service.ApplyConfig(windowed);
            Assert.True(form.IsDisposed);
            var smaller = Assert.Single(OpenWindows()).Bounds;
            Assert.True(_display.Bounds.Contains(smaller) && smaller.Width < _display.Bounds.Width);

            var disabled = Config();
            disabled.SecondaryDisplayEnabled = false;
            // With the display disabled, no window stays open.
            _service.ApplyConfig(disabled);
            Assert.Empty(OpenWindows());

            _service.ApplyConfig(Config());
            Assert.Single(OpenWindows());
            // The fixture's own Dispose calls this method a second time after the test ends.
            _service.Dispose();
            Assert.Empty(OpenWindows());
        }

        [Fact]
        public void ImportedImageAndVideoAdsRotate()
        {
            var image = Path.Combine(_directory, "poster.png");
            // A real 64x48 PNG is written, so the ad service can load the image.
            using (var bitmap = new Bitmap(64, 48))
            {
                bitmap.Save(image, ImageFormat.Png);
            }

            var video = Path.Combine(_directory, "clip.mp4");
            File.WriteAllBytes(video, Clip);
            // The image is imported before the video, and the rotation shows them in that order.
            _ads.ImportFiles(new[] { image, video });
            var config = Config();
            // At 3 seconds per image, the poster gives way to the clip after about 3 s, and the
            // clip's end after about 1 s brings the poster back; each step falls inside WaitFor's
            // 10 s limit.
            config.SecondaryDisplayAdIntervalSeconds = 3;
            _service.ApplyConfig(config);
            var form = Assert.Single(OpenWindows());

            // The image stays for the interval, the video plays to its end, then the list starts over.
            WaitFor(() => form.CurrentAd?.FileName == "poster.png");
            WaitFor(() => form.CurrentAd?.FileName == "clip.mp4");
            // The control named 广告视频 is shown while the clip plays.
            Assert.True(Find(form, "广告视频").Visible);
            WaitFor(() => form.CurrentAd?.FileName == "poster.png");
        }

        [Fact]
        public void PaymentNoticeShowsTheBillAndSignatureRequestsToo()
        {
            _service.ApplyConfig(Config());
            var bill = Find(Assert.Single(OpenWindows()), "支付账单");
            // No notice has been sent yet, so the bill panel is still hidden.
            Assert.False(bill.Visible);

            // With signatures left to the handheld, a member notice is only a bill.
            _service.HandleCashierNotice(new CashierNoticeResponse { HasNotice = true, NoticeId = 1, NoticeType = "member", Amount = "35.00", RequiresSignature = true });
            // The notice reaches the window through the message queue, so the test waits instead
            // of checking at once.
            WaitFor(() => bill.Visible);
            // Config() leaves SecondaryDisplaySignatureMode unset, so even though this notice asks
            // for a signature, the signature screen stays hidden.
            Assert.False(Find(OpenWindows().Single(), "会员消费签名").Visible);
        }

        [Fact]
        public void CouponShowsUntilItsTimeout()
        {
            var qr = Path.Combine(_directory, "qr.png");
            using (var bitmap = new Bitmap(32, 32))
            {
                bitmap.Save(qr, ImageFormat.Png);
            }

            _service.ApplyConfig(Config());
            var coupon = Find(Assert.Single(OpenWindows()), "优惠券");
            // The notice has a one-second timeout, so the coupon should appear and then hide again
            // well inside WaitFor's 10 s limit.
            _service.HandleCouponNotice(new CouponNoticeResponse
            {
                HasNotice = true,
                QrImagePath = qr,
                BackgroundColor = "#FFFFE0C0",
                TextLayers = new[] { new CouponTextLayer { Text = "满 100 减 10", X = 40, Y = 60, FontSize = 48 } },
                TimeoutSeconds = 1
            });
            WaitFor(() => coupon.Visible);
            WaitFor(() => !coupon.Visible);
        }

        [Fact]
        public void KeypadTogglesAndItsKeysReachTheProcessor()
        {
            _service.ApplyConfig(Config());
            var form = Assert.Single(OpenWindows());
            var keypad = Find(form, "虚拟键盘");
            // The keypad starts hidden, with only the button that opens it showing.
            Assert.False(keypad.Visible);
            Assert.True(Find(form, "打开虚拟键盘").Visible);

            _service.ToggleKeypad();
            WaitFor(() => keypad.Visible);
            ((Button)Find(keypad, "键盘 7")).PerformClick();
            ((Button)Find(keypad, "键盘 确认")).PerformClick();
            // Pressing the "7" key is logged as "[append] 7" with status "received", and pressing
            // confirm is logged as "[confirm]".
            Assert.Contains(_log.Recent, record => record.Code == "[append] 7" && record.Status == "received");
            Assert.Contains(_log.Recent, record => record.Code == "[confirm]");

            _service.ToggleKeypad();
            WaitFor(() => !keypad.Visible);
        }

        [Fact]
        public void TouchScreenSignatureIsSavedWithThePhotoAndACancelledOneIsNot()
        {
            var config = Config();
            config.SecondaryDisplaySignatureMode = "touchscreen";
            // Single requires the machine to report exactly one camera, and that camera's name is
            // put in the config.
            config.SecondaryDisplayCameraDeviceName = new CameraCaptureService().GetCameras().Single().DeviceName;
            _service.ApplyConfig(config);
            var form = Assert.Single(OpenWindows());
            var screen = Find(form, "会员消费签名");
            // The member notice has id 7 and card number 8001.
            _service.HandleCashierNotice(Member(7));
            WaitFor(() => screen.Visible);

            // Confirming an empty pad only asks for a signature.
            var confirm = (Button)Find(screen, "确认");
            confirm.PerformClick();
            // The pad is still blank, so confirming leaves the screen open.
            Assert.True(screen.Visible);
            ((SignaturePad)Find(screen, "签名板")).DrawSegment(new Point(20, 20), new Point(200, 120));
            confirm.PerformClick();
            // The screen closes at once, but the file is saved later, so the test waits for the
            // callback.
            Assert.False(screen.Visible);
            WaitFor(() => _savedSignatures.Count == 1);

            var path = _savedSignatures.Single();
            Assert.Equal(Path.Combine(_directory, "member-signatures"), Path.GetDirectoryName(path));
            // The saved file name ends in the member card number, 8001.
            Assert.EndsWith("-8001.png", path);
            using (var receipt = new Bitmap(path))
            {
                // The composed image is 900 by 1600 pixels.
                Assert.Equal(new Size(900, 1600), receipt.Size);
                // The photo box starts at y 940; the stand-in camera's frames are coloured.
                var pixel = receipt.GetPixel(450, 1200);
                // The pixel's red, green and blue values must not all be equal, which a grey or
                // blank fill would give.
                Assert.False(pixel.R == pixel.G && pixel.G == pixel.B);
            }

            _service.HandleCashierNotice(Member(8));
            WaitFor(() => screen.Visible);
            // Cancelling closes the screen without calling the save callback.
            _service.CancelSignature();
            WaitFor(() => !screen.Visible);
            // The short sleep gives any late save time to land before the test checks that only
            // the first signature was recorded.
            Thread.Sleep(200);
            Assert.Single(_savedSignatures);
        }

        private AppConfig Config()
        {
            // Every test starts from this config: the service enabled on the second display with
            // the pairing token; tests change copies of it.
            return new AppConfig
            {
                Token = Token,
                SecondaryDisplayEnabled = true,
                SecondaryDisplayDeviceName = _display.DeviceName
            };
        }

        private static CashierNoticeResponse Member(long id)
        {
            // The notice asks for a signature together with a photo, and gives the card number
            // that appears in the saved file name.
            return new CashierNoticeResponse
            {
                HasNotice = true,
                NoticeId = id,
                NoticeType = "member",
                RequiresSignature = true,
                SignaturePhotoEnabled = true,
                MemberCardNumber = "8001",
                ConsumptionAmount = "35.00",
                PostBalance = "65.00"
            };
        }

        private static SecondaryDisplayForm[] OpenWindows()
        {
            // Application.OpenForms holds the app's open forms; only the SecondaryDisplayForm
            // instances are kept.
            return Application.OpenForms.OfType<SecondaryDisplayForm>().ToArray();
        }

        /// <summary>The first control below root with that accessible name; also used by CouponCampaignFormTests.</summary>
        internal static Control? Find(Control root, string accessibleName)
        {
            // The search is depth-first: each child is checked before its descendants, and the
            // first match is returned, or null when nothing matches.
            foreach (Control child in root.Controls)
            {
                if (child.AccessibleName == accessibleName)
                {
                    return child;
                }

                var found = Find(child, accessibleName);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Pumps this thread's window messages, where the service's BeginInvoke calls and the
        /// window's timers run, until the condition holds or ten seconds pass.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            // The condition is checked every 20 ms or so, for at most 10 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the second screen");
                // DoEvents runs this thread's pending BeginInvoke calls and timer ticks, which is
                // what lets the condition change.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
