/*
 * Holds every persisted setting as plain properties with their defaults; Newtonsoft.Json fills it
 * from the settings file, and ConfigService.CreateValidatedCopy rebuilds a checked copy field by
 * field. A property added here also needs a line in CreateValidatedCopy and in AreEquivalent, or
 * it returns to its default on every save.
 */
namespace ScanReceiver
{
    public sealed class AppConfig
    {
        /// <summary>
        /// Out-of-range values are reset by ConfigService to this same 18765.
        /// </summary>
        public int Port { get; set; } = 18765;

        /// <summary>
        /// Empty here; ConfigService replaces any blank token with a fresh 32-character hex token.
        /// </summary>
        public string Token { get; set; } = string.Empty;

        public string InputMode { get; set; } = "scanner";

        /// <summary>
        /// Accepted values are none, tab, space and enter; anything else becomes enter.
        /// </summary>
        public string AppendKey { get; set; } = "enter";

        public bool SuccessSound { get; set; } = true;

        public bool AutoStart { get; set; }

        public bool MinimizeToTray { get; set; } = true;

        public bool AutoConfigureNetworkEnvironment { get; set; } = true;

        public bool ShowScanResultsOnHome { get; set; } = true;

        public bool EnableCashierNoticePush { get; set; } = true;

        public bool EnableMemberSignature { get; set; }

        /// <summary>
        /// Validation forces this to true whenever SecondaryDisplayConfirmConsumptionWithoutTouch
        /// is true.
        /// </summary>
        public bool MemberConsumptionConfirmOnly { get; set; }

        public bool TakePhotoDuringSignature { get; set; } = true;

        public bool LogCashierNotice { get; set; } = true;

        public string ShopName { get; set; } = string.Empty;

        public string CashierBlessings { get; set; } = string.Empty;

        public string CashierLogoFileName { get; set; } = string.Empty;

        /// <summary>优惠提示自动关闭时间。范围仅支持 -1 永不关闭、30 秒、60 秒、120 秒；非法值规范化为 30 秒。</summary>
        public int CouponDisplayTimeoutSeconds { get; set; } = 30;

        /// <summary>顶层优惠提示在自动关闭后唤回的全局快捷键。</summary>
        public string CouponReopenHotkey { get; set; } = string.Empty;

        public string CancelSignatureHotkey { get; set; } = string.Empty;

        public string SignatureSaveDirectory { get; set; } = string.Empty;

        public string SignatureImageCompressionMode { get; set; } = "none";

        public bool SecondaryDisplayEnabled { get; set; }

        public string SecondaryDisplayDeviceName { get; set; } = string.Empty;

        public bool SecondaryDisplayFullScreen { get; set; } = true;

        public bool SecondaryDisplayEnableKeyboard { get; set; } = true;

        public string SecondaryDisplayAudioDeviceName { get; set; } = string.Empty;

        public bool SecondaryDisplayMuteVideo { get; set; }

        /// <summary>
        /// Kept within 1 to 100; 0 or any value outside becomes 100, not silence.
        /// </summary>
        public int SecondaryDisplayVideoVolume { get; set; } = 100;

        /// <summary>
        /// Kept within 3 to 60, else 5.
        /// </summary>
        public int SecondaryDisplayAdIntervalSeconds { get; set; } = 5;

        public bool SecondaryDisplayAdFillScreen { get; set; } = true;

        public string SecondaryDisplayKeypadMode { get; set; } = "bottom-right-button";

        /// <summary>
        /// Kept within 30 to 300, else 60.
        /// </summary>
        public int SecondaryDisplayKeypadAutoHideSeconds { get; set; } = 60;

        public string SecondaryDisplayCameraDeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Negative values become -1, 1 to 5 are kept, and 0 or anything above 5 becomes 2.
        /// </summary>
        public int SecondaryDisplaySignatureWaitMinutes { get; set; } = 2;

        public string SecondaryDisplaySignatureMode { get; set; } = "android";

        public bool SecondaryDisplayConfirmConsumptionWithoutTouch { get; set; }

        /// <summary>
        /// Allowed values are -1, 0, 1, 3, 7, 15 and 30; any other value becomes 3.
        /// </summary>
        public int RecordRetentionDays { get; set; } = 3;

        public string KeyboardHotkey { get; set; } = "Ctrl+Alt+K";
    }
}
