/*
 * The settings rules: ConfigService repairs a stored config (ranges, the append key, the
 * hotkey spelling, the token, the confirm-only rule) and rewrites the file, a malformed file falls
 * back to defaults, auto-start is kept in the registry for the executable, and the settings dialog
 * shows its lowest controls above its footer and keeps the saved logo when another is uploaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    /// <summary>
    /// Each test gets its own temporary folder, which is deleted with its contents when the test
    /// instance is disposed.
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        [Fact]
        public void StoredConfigIsRepairedAndRewritten()
        {
            var path = Path.Combine(_directory, "config.json");
            // Every field here needs repair or tests a rule, and the asserts below show what each
            // becomes; for example, port 70000, which is above 65535, falls back to 18765.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                Port = 70000,
                Token = "",
                AppendKey = " TAB ",
                KeyboardHotkey = "alt+ctrl+k",
                CouponReopenHotkey = "not a key",
                RecordRetentionDays = 14,
                CouponDisplayTimeoutSeconds = 45,
                SecondaryDisplayConfirmConsumptionWithoutTouch = true,
                MemberConsumptionConfirmOnly = false,
            }));

            var config = new ConfigService(path).LoadOrCreate();

            Assert.Equal(18765, config.Port);
            // The empty token is replaced by 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", config.Token);
            // The surrounding spaces are trimmed and the key is lowercased: " TAB " becomes "tab".
            Assert.Equal("tab", config.AppendKey);
            // The modifiers are put in a fixed order and case: alt+ctrl+k becomes Ctrl+Alt+K.
            Assert.Equal("Ctrl+Alt+K", config.KeyboardHotkey);
            // An unparseable hotkey is cleared rather than replaced with a default.
            Assert.Equal(string.Empty, config.CouponReopenHotkey);
            // The stored values 14 and 45 are not kept, and these two asserts pin the values the
            // repair chooses instead.
            Assert.Equal(3, config.RecordRetentionDays);
            Assert.Equal(30, config.CouponDisplayTimeoutSeconds);
            // Confirming consumption without touch on the secondary display forces confirm-only
            // on, even though the file stored false.
            Assert.True(config.MemberConsumptionConfirmOnly);
            // Reading the file back shows the repaired config was written over it, with the newly
            // generated token.
            Assert.Equal(config.Token, JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path))!.Token);
        }

        [Fact]
        public void MalformedConfigFallsBackToDefaultsWithANewToken()
        {
            var path = Path.Combine(_directory, "config.json");
            // LoadOrCreate must not throw on this; it returns the defaults instead.
            File.WriteAllText(path, "{ not json");

            var config = new ConfigService(path).LoadOrCreate();

            Assert.Equal(18765, config.Port);
            Assert.Equal("enter", config.AppendKey);
            Assert.Matches("^[0-9a-f]{32}$", config.Token);
            // The defaults, including the new token, are also written over the malformed file.
            Assert.Equal(config.Token, JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path))!.Token);
        }

        [Fact]
        public void AutoStartIsRegisteredForTheExecutableAndRemoved()
        {
            var service = new StartupService();
            var exePath = Path.Combine(_directory, "ScanReceiver.exe");

            service.SetEnabled(true, exePath);
            Assert.True(service.IsEnabled(exePath));
            // A different executable path does not count, so IsEnabled compares the stored path
            // and does not just check that an entry exists.
            Assert.False(service.IsEnabled(Path.Combine(_directory, "Other.exe")));
            service.SetEnabled(false, exePath);
            // Disabling at the end also removes the registry entry this test created.
            Assert.False(service.IsEnabled(exePath));
        }

        [Fact]
        public void SettingsDialogEndsItsTabsAboveTheFooterAndKeepsTheSavedLogoOnUpload()
        {
            var logoDirectory = Path.Combine(_directory, "cashier-logo");
            Directory.CreateDirectory(logoDirectory);
            var savedLogo = Path.Combine(logoDirectory, "cashier-logo.png");
            File.WriteAllText(savedLogo, "saved");
            var newLogo = Path.Combine(_directory, "new.jpg");
            File.WriteAllText(newLogo, "new");
            // The logo folder already holds cashier-logo.png, which matches CashierLogoFileName,
            // so the form starts with a saved logo.
            using var form = new SettingsForm(new AppConfig { CashierLogoFileName = "cashier-logo.png" }, new SoundService(), new NetworkEnvironmentService(), new[] { "127.0.0.1" }, logoDirectory);
            form.Show();
            // DoEvents lets the shown form finish its layout before any control positions are
            // measured.
            Application.DoEvents();

            var footer = form.Controls.Find("settingsFooterPanel", true).Single();
            // The TabControl must end at or above the footer's top edge, or the footer would cover
            // the lowest controls.
            Assert.True(form.Controls.OfType<TabControl>().Single().Bottom <= footer.Top, "the footer covers the tabs");

            // A new logo sits beside the saved one until the settings are saved, and choosing the
            // saved one again leaves it where it is.
            var logoText = form.Controls.Find("logoPathTextBox", true).Single();
            var upload = (Button)form.Controls.Find("uploadLogoButton", true).Single();
            // The next file dialog the form opens is answered by choosing new.jpg, using the
            // helpers from CouponCampaignFormTests.
            CouponCampaignFormTests.AnswerNextDialog(form, dialog => CouponCampaignFormTests.ChooseFile(dialog, newLogo));
            upload.PerformClick();
            // The new file takes the cashier-logo name with its own .jpg extension, while the
            // saved .png keeps its "saved" content.
            Assert.Equal("cashier-logo.jpg", logoText.Text);
            Assert.Equal("saved", File.ReadAllText(savedLogo));
            CouponCampaignFormTests.AnswerNextDialog(form, dialog => CouponCampaignFormTests.ChooseFile(dialog, savedLogo));
            upload.PerformClick();
            // Choosing the saved file again just points back to cashier-logo.png, and its content
            // is left untouched.
            Assert.Equal("cashier-logo.png", logoText.Text);
            Assert.Equal("saved", File.ReadAllText(savedLogo));
        }
    }
}
