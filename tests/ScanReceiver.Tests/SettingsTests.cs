/*
 * The settings job's rules: ConfigService repairs a stored config (ranges, the append key, the
 * hotkey spelling, the token, the confirm-only rule) and rewrites the file, a malformed file falls
 * back to defaults, and auto-start is kept in the registry for the executable.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    public sealed class SettingsTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests() => Directory.CreateDirectory(_directory);

        public void Dispose() => Directory.Delete(_directory, true);

        [Fact]
        public void StoredConfigIsRepairedAndRewritten()
        {
            var path = Path.Combine(_directory, "config.json");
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
            Assert.Matches("^[0-9a-f]{32}$", config.Token);
            Assert.Equal("tab", config.AppendKey);
            Assert.Equal("Ctrl+Alt+K", config.KeyboardHotkey);
            Assert.Equal(string.Empty, config.CouponReopenHotkey);
            Assert.Equal(3, config.RecordRetentionDays);
            Assert.Equal(30, config.CouponDisplayTimeoutSeconds);
            Assert.True(config.MemberConsumptionConfirmOnly);
            Assert.Equal(config.Token, JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path))!.Token);
        }

        [Fact]
        public void MalformedConfigFallsBackToDefaultsWithANewToken()
        {
            var path = Path.Combine(_directory, "config.json");
            File.WriteAllText(path, "{ not json");

            var config = new ConfigService(path).LoadOrCreate();

            Assert.Equal(18765, config.Port);
            Assert.Equal("enter", config.AppendKey);
            Assert.Matches("^[0-9a-f]{32}$", config.Token);
            Assert.Equal(config.Token, JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path))!.Token);
        }

        [Fact]
        public void AutoStartIsRegisteredForTheExecutableAndRemoved()
        {
            var service = new StartupService();
            var exePath = Path.Combine(_directory, "ScanReceiver.exe");

            service.SetEnabled(true, exePath);
            Assert.True(service.IsEnabled(exePath));
            Assert.False(service.IsEnabled(Path.Combine(_directory, "Other.exe")));
            service.SetEnabled(false, exePath);
            Assert.False(service.IsEnabled(exePath));
        }
    }
}
