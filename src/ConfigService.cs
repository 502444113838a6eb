/*
 * Loads, repairs and saves the helper's settings as an indented UTF-8 JSON file at one fixed path.
 * Every value passes through CreateValidatedCopy, which builds a fresh AppConfig with each field
 * clamped or mapped into its allowed set, and Save always writes that copy rather than the object
 * it is given. LoadOrCreate falls back to defaults with a new token for a missing, null or
 * malformed file. It rewrites the file whenever validation changed anything, so after one load the
 * stored file holds only normalized values.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ScanReceiver
{
    public sealed class ConfigService
    {
        private readonly string _path;

        public ConfigService(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A missing file is not an error: defaults with a new token are written and returned at
        /// once, skipping the parse below.
        /// </summary>
        public AppConfig LoadOrCreate()
        {
            if (!File.Exists(_path))
            {
                var created = CreateDefault();
                Save(created);
                return created;
            }

            bool needsSave = false;
            AppConfig raw;
            // Only JsonException is caught; a read error such as a locked or unreadable file
            // propagates to the caller.
            try
            {
                var json = File.ReadAllText(_path, System.Text.Encoding.UTF8);
                var parsed = JsonConvert.DeserializeObject<AppConfig>(json);
                // A file whose content deserializes to null, such as the literal null, is treated
                // like malformed content.
                if (parsed is null)
                {
                    raw = CreateDefault();
                    needsSave = true;
                }
                else
                {
                    raw = parsed;
                }
            }
            catch (JsonException)
            {
                // Falling back to defaults generates a new token in place of the one in the
                // unreadable file.
                raw = CreateDefault();
                needsSave = true;
            }

            var normalized = CreateValidatedCopy(raw);
            // Any difference after validation forces a rewrite; for example, a file without
            // SignatureSaveDirectory loads it as empty, validation fills in the resolved default
            // path, and the file is saved with that path.
            needsSave = needsSave || !AreEquivalent(raw, normalized);
            if (needsSave)
            {
                Save(normalized);
            }

            return normalized;
        }

        /// <summary>
        /// The argument is left unchanged and only the validated copy reaches disk, so a blank
        /// token in the argument gets a new token in the file that the argument itself does not
        /// hold.
        /// </summary>
        public void Save(AppConfig config)
        {
            var normalized = CreateValidatedCopy(config);
            var directory = Path.GetDirectoryName(_path);
            // A bare file name has no directory part; the file is then written relative to the
            // current directory and no directory is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(normalized, Formatting.Indented);
            // UTF8Encoding(false) writes no byte order mark; LoadOrCreate reads the file back as
            // UTF-8.
            File.WriteAllText(_path, json, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// The property initializers of AppConfig supply every other default; only the token is
        /// generated, so each call gives a different token.
        /// </summary>
        public static AppConfig CreateDefault()
        {
            return new AppConfig
            {
                Token = CreateToken()
            };
        }

        /// <summary>
        /// Builds a new object rather than fixing the argument in place, so a property missing from
        /// this initializer drops back to its AppConfig default on every save and load.
        /// </summary>
        public static AppConfig CreateValidatedCopy(AppConfig config)
        {
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // A blank token is replaced here, which makes AreEquivalent report a change.
            // MemberConsumptionConfirmOnly is ORed with
            // SecondaryDisplayConfirmConsumptionWithoutTouch: false and true give true, and once
            // saved it stays true after the touch option is switched off.
            return new AppConfig
            {
                Port = NormalizePort(config.Port),
                Token = string.IsNullOrWhiteSpace(config.Token) ? CreateToken() : config.Token,
                InputMode = NormalizeInputMode(config.InputMode),
                AppendKey = NormalizeAppendKey(config.AppendKey),
                SuccessSound = config.SuccessSound,
                AutoStart = config.AutoStart,
                MinimizeToTray = config.MinimizeToTray,
                AutoConfigureNetworkEnvironment = config.AutoConfigureNetworkEnvironment,
                ShowScanResultsOnHome = config.ShowScanResultsOnHome,
                EnableCashierNoticePush = config.EnableCashierNoticePush,
                EnableMemberSignature = config.EnableMemberSignature,
                MemberConsumptionConfirmOnly = config.MemberConsumptionConfirmOnly || config.SecondaryDisplayConfirmConsumptionWithoutTouch,
                TakePhotoDuringSignature = config.TakePhotoDuringSignature,
                LogCashierNotice = config.LogCashierNotice,
                ShopName = NormalizeText(config.ShopName),
                CashierBlessings = NormalizeMultilineText(config.CashierBlessings),
                CashierLogoFileName = NormalizeText(config.CashierLogoFileName),
                CouponDisplayTimeoutSeconds = NormalizeCouponDisplayTimeoutSeconds(config.CouponDisplayTimeoutSeconds),
                CouponReopenHotkey = NormalizeKeyboardHotkey(config.CouponReopenHotkey),
                CancelSignatureHotkey = NormalizeKeyboardHotkey(config.CancelSignatureHotkey),
                SignatureSaveDirectory = NormalizeSignatureSaveDirectory(config.SignatureSaveDirectory),
                SignatureImageCompressionMode = NormalizeSignatureImageCompressionMode(config.SignatureImageCompressionMode),
                SecondaryDisplayEnabled = config.SecondaryDisplayEnabled,
                SecondaryDisplayDeviceName = NormalizeText(config.SecondaryDisplayDeviceName),
                SecondaryDisplayFullScreen = config.SecondaryDisplayFullScreen,
                SecondaryDisplayEnableKeyboard = config.SecondaryDisplayEnableKeyboard,
                SecondaryDisplayAudioDeviceName = NormalizeText(config.SecondaryDisplayAudioDeviceName),
                SecondaryDisplayMuteVideo = config.SecondaryDisplayMuteVideo,
                SecondaryDisplayVideoVolume = NormalizeVolume(config.SecondaryDisplayVideoVolume),
                SecondaryDisplayAdIntervalSeconds = NormalizeSecondaryAdIntervalSeconds(config.SecondaryDisplayAdIntervalSeconds),
                SecondaryDisplayAdFillScreen = config.SecondaryDisplayAdFillScreen,
                SecondaryDisplayKeypadMode = NormalizeSecondaryKeypadMode(config.SecondaryDisplayKeypadMode),
                SecondaryDisplayKeypadAutoHideSeconds = NormalizeSecondaryKeypadAutoHideSeconds(config.SecondaryDisplayKeypadAutoHideSeconds),
                SecondaryDisplayCameraDeviceName = NormalizeText(config.SecondaryDisplayCameraDeviceName),
                SecondaryDisplaySignatureWaitMinutes = NormalizeSecondarySignatureWaitMinutes(config.SecondaryDisplaySignatureWaitMinutes),
                SecondaryDisplaySignatureMode = NormalizeSecondarySignatureMode(config.SecondaryDisplaySignatureMode),
                SecondaryDisplayConfirmConsumptionWithoutTouch = config.SecondaryDisplayConfirmConsumptionWithoutTouch,
                RecordRetentionDays = NormalizeRecordRetentionDays(config.RecordRetentionDays),
                KeyboardHotkey = NormalizeKeyboardHotkey(config.KeyboardHotkey)
            };
        }

        /// <summary>
        /// Trims before parsing, so " 8080 " gives 8080. Null or non-numeric text fails with the
        /// first message, while a number such as 0 or 70000 fails with the range message; port
        /// stays 0 on failure.
        /// </summary>
        public static bool TryParsePort(string? value, out int port, out string? errorMessage)
        {
            port = 0;
            errorMessage = null;

            if (!int.TryParse(value?.Trim(), out var parsed))
            {
                errorMessage = "端口必须是 1 到 65535 之间的整数。";
                return false;
            }

            if (parsed < 1 || parsed > 65535)
            {
                errorMessage = "端口必须在 1 到 65535 之间。";
                return false;
            }

            port = parsed;
            return true;
        }

        /// <summary>
        /// Formats the 16 bytes of a new GUID as dash-separated hex pairs, removes the dashes and
        /// lower-cases the result, giving 32 hex characters.
        /// </summary>
        public static string CreateToken()
        {
            return BitConverter.ToString(Guid.NewGuid().ToByteArray()).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static int NormalizePort(int port)
        {
            // Invalid ports fall back to the same 18765 used as the AppConfig default.
            return port is >= 1 and <= 65535 ? port : 18765;
        }

        /// <summary>
        /// Compares every persisted property, strings ordinally and so case-sensitively; the result
        /// decides whether LoadOrCreate rewrites the file, so a property left out here never
        /// triggers a repair on its own.
        /// </summary>
        private static bool AreEquivalent(AppConfig left, AppConfig right)
        {
            return left.Port == right.Port
                && string.Equals(left.Token, right.Token, StringComparison.Ordinal)
                && string.Equals(left.InputMode, right.InputMode, StringComparison.Ordinal)
                && string.Equals(left.AppendKey, right.AppendKey, StringComparison.Ordinal)
                && left.SuccessSound == right.SuccessSound
                && left.AutoStart == right.AutoStart
                && left.MinimizeToTray == right.MinimizeToTray
                && left.AutoConfigureNetworkEnvironment == right.AutoConfigureNetworkEnvironment
                && left.ShowScanResultsOnHome == right.ShowScanResultsOnHome
                && left.EnableCashierNoticePush == right.EnableCashierNoticePush
                && left.EnableMemberSignature == right.EnableMemberSignature
                && left.MemberConsumptionConfirmOnly == right.MemberConsumptionConfirmOnly
                && left.TakePhotoDuringSignature == right.TakePhotoDuringSignature
                && left.LogCashierNotice == right.LogCashierNotice
                && string.Equals(left.ShopName, right.ShopName, StringComparison.Ordinal)
                && string.Equals(left.CashierBlessings, right.CashierBlessings, StringComparison.Ordinal)
                && string.Equals(left.CashierLogoFileName, right.CashierLogoFileName, StringComparison.Ordinal)
                && left.CouponDisplayTimeoutSeconds == right.CouponDisplayTimeoutSeconds
                && string.Equals(left.CouponReopenHotkey, right.CouponReopenHotkey, StringComparison.Ordinal)
                && string.Equals(left.CancelSignatureHotkey, right.CancelSignatureHotkey, StringComparison.Ordinal)
                && string.Equals(left.SignatureSaveDirectory, right.SignatureSaveDirectory, StringComparison.Ordinal)
                && string.Equals(left.SignatureImageCompressionMode, right.SignatureImageCompressionMode, StringComparison.Ordinal)
                && left.SecondaryDisplayEnabled == right.SecondaryDisplayEnabled
                && string.Equals(left.SecondaryDisplayDeviceName, right.SecondaryDisplayDeviceName, StringComparison.Ordinal)
                && left.SecondaryDisplayFullScreen == right.SecondaryDisplayFullScreen
                && left.SecondaryDisplayEnableKeyboard == right.SecondaryDisplayEnableKeyboard
                && string.Equals(left.SecondaryDisplayAudioDeviceName, right.SecondaryDisplayAudioDeviceName, StringComparison.Ordinal)
                && left.SecondaryDisplayMuteVideo == right.SecondaryDisplayMuteVideo
                && left.SecondaryDisplayVideoVolume == right.SecondaryDisplayVideoVolume
                && left.SecondaryDisplayAdIntervalSeconds == right.SecondaryDisplayAdIntervalSeconds
                && left.SecondaryDisplayAdFillScreen == right.SecondaryDisplayAdFillScreen
                && string.Equals(left.SecondaryDisplayKeypadMode, right.SecondaryDisplayKeypadMode, StringComparison.Ordinal)
                && left.SecondaryDisplayKeypadAutoHideSeconds == right.SecondaryDisplayKeypadAutoHideSeconds
                && string.Equals(left.SecondaryDisplayCameraDeviceName, right.SecondaryDisplayCameraDeviceName, StringComparison.Ordinal)
                && left.SecondaryDisplaySignatureWaitMinutes == right.SecondaryDisplaySignatureWaitMinutes
                && string.Equals(left.SecondaryDisplaySignatureMode, right.SecondaryDisplaySignatureMode, StringComparison.Ordinal)
                && left.SecondaryDisplayConfirmConsumptionWithoutTouch == right.SecondaryDisplayConfirmConsumptionWithoutTouch
                && left.RecordRetentionDays == right.RecordRetentionDays
                && string.Equals(left.KeyboardHotkey, right.KeyboardHotkey, StringComparison.Ordinal);
        }

        private static string NormalizeText(string? value)
        {
            // Null, empty or whitespace-only text becomes empty; any other text is trimmed at both
            // ends.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// An empty setting is replaced by the machine's default path, so the result depends on
        /// whether drive D: exists when validation runs.
        /// </summary>
        private static string NormalizeSignatureSaveDirectory(string? value)
        {
            var normalized = NormalizeText(value);
            return string.IsNullOrWhiteSpace(normalized) ? ResolveDefaultSignatureSaveDirectory() : normalized;
        }

        /// <summary>Return the default path on D:, falling back to C: only when D: is absent.</summary>
        public static string ResolveDefaultSignatureSaveDirectory()
        {
            return Directory.Exists(@"D:\")
                ? Path.Combine(@"D:\", "朗明行业管理软件", "会员消费签名文件")
                : Path.Combine(@"C:\", "朗明行业管理软件", "会员消费签名文件");
        }

        /// <summary>
        /// Line breaks of every style are unified, empty and whitespace-only lines dropped and each
        /// line trimmed, then the lines are joined with CRLF; for example " Hi \n\n Bye\r" becomes
        /// "Hi\r\nBye".
        /// </summary>
        private static string NormalizeMultilineText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var lines = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line));
            return string.Join("\r\n", lines);
        }

        private static string NormalizeInputMode(string? value)
        {
            return "scanner";
        }

        private static string NormalizeSignatureImageCompressionMode(string? value)
        {
            // Trimmed and compared case-insensitively, so " Standard " becomes "standard"; any
            // other value, including null, becomes "none".
            return NormalizeText(value).ToLowerInvariant() == "standard" ? "standard" : "none";
        }

        private static string NormalizeAppendKey(string? value)
        {
            // Trims and lower-cases; null or an unknown value such as "f1" becomes "enter", the
            // same as the AppConfig default.
            return value?.Trim().ToLowerInvariant() switch
            {
                "none" => "none",
                "tab" => "tab",
                "space" => "space",
                "enter" => "enter",
                _ => "enter"
            };
        }

        /// <summary>
        /// Empty input and text that GlobalHotKeyGesture cannot parse both become empty; a parsable
        /// hotkey is stored as the parsed gesture's ToDisplayString result rather than as it was
        /// entered.
        /// </summary>
        private static string NormalizeKeyboardHotkey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (!GlobalHotKeyGesture.TryParse(value, out var parsed, out _))
            {
                return string.Empty;
            }

            return parsed.ToDisplayString();
        }

        private static int NormalizeRecordRetentionDays(int value)
        {
            // Only the listed day counts survive; any other value, such as 14, becomes 3.
            return value switch
            {
                -1 => -1,
                0 => 0,
                1 => 1,
                3 => 3,
                7 => 7,
                15 => 15,
                30 => 30,
                _ => 3
            };
        }

        private static int NormalizeCouponDisplayTimeoutSeconds(int value)
        {
            return value switch
            {
                -1 => -1,
                30 => 30,
                60 => 60,
                120 => 120,
                _ => 30
            };
        }

        private static int NormalizeSecondarySignatureWaitMinutes(int value)
        {
            // Every negative value collapses to -1, so -5 and -1 are stored alike; 0 and values
            // above 5 become 2.
            if (value < 0)
            {
                return -1;
            }

            return value is >= 1 and <= 5 ? value : 2;
        }

        private static string NormalizeSecondarySignatureMode(string? value)
        {
            // Trimmed and case-insensitive; anything other than touchscreen or preview, including
            // empty text, becomes android.
            var normalized = NormalizeText(value).ToLowerInvariant();
            return normalized switch
            {
                "touchscreen" => "touchscreen",
                "preview" => "preview",
                _ => "android"
            };
        }

        private static int NormalizeVolume(int value)
        {
            // 0 lies outside the range and becomes 100.
            return value is < 1 or > 100 ? 100 : value;
        }

        private static int NormalizeSecondaryAdIntervalSeconds(int value)
        {
            // Values from 3 to 60 are kept; 2 or 61 become 5.
            return value is < 3 or > 60 ? 5 : value;
        }

        private static int NormalizeSecondaryKeypadAutoHideSeconds(int value)
        {
            // Values from 30 to 300 are kept; anything else becomes 60.
            return value is < 30 or > 300 ? 60 : value;
        }

        private static string NormalizeSecondaryKeypadMode(string? value)
        {
            // Returns the trimmed, lower-cased input when it names one of the five layouts, so "
            // Top-Right-Dock " is stored as "top-right-dock"; anything else becomes
            // "bottom-right-button".
            var normalized = NormalizeText(value).ToLowerInvariant();
            return normalized switch
            {
                "top-right-button" => normalized,
                "bottom-right-dock" => normalized,
                "top-right-dock" => normalized,
                "right-center-dock" => normalized,
                "bottom-right-button" => normalized,
                _ => "bottom-right-button"
            };
        }
    }
}
