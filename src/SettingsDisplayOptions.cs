/*
 * Builds the fixed option lists for a settings screen, each pairing a stored key string (first
 * constructor argument) with the Chinese label the screen shows (second argument). Every factory
 * method creates a new array or list on each call, so callers never share an instance. The methods
 * hold no state and do not depend on each other, so they can be called in any order. Numeric
 * settings keep their numbers as strings, so whoever reads a saved key must parse it back and
 * handle the special "-1" entries.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ScanReceiver
{
    public static class SettingsDisplayOptions
    {
        public static IReadOnlyList<SettingsDisplayOption> CreateInputModeOptions()
        {
            // Only one input mode is offered, so the selection has a single fixed choice.
            return new[] { new SettingsDisplayOption("scanner", "模拟扫码平台") };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateAppendKeyOptions()
        {
            return new[]
            {
                new SettingsDisplayOption("enter", "回车"),
                new SettingsDisplayOption("tab", "Tab"),
                new SettingsDisplayOption("space", "空格"),
                new SettingsDisplayOption("none", "无"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateRecordRetentionOptions()
        {
            // Keys are day counts, such as "15" shown as half a month; "0" pairs with not saving
            // and "-1" with keeping forever, so code reading the key must treat -1 as a marker
            // rather than a negative duration.
            return new[]
            {
                new SettingsDisplayOption("0", "不保存"),
                new SettingsDisplayOption("1", "保存一天"),
                new SettingsDisplayOption("3", "保存三天"),
                new SettingsDisplayOption("7", "保存七天"),
                new SettingsDisplayOption("15", "保存半个月"),
                new SettingsDisplayOption("30", "保存一个月"),
                new SettingsDisplayOption("-1", "永久保存"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateCouponTimeoutOptions()
        {
            // Keys are seconds, as "120" labelled 2 minutes shows; "-1" pairs with closing
            // manually, not a time.
            return new[]
            {
                new SettingsDisplayOption("30", "30 秒"),
                new SettingsDisplayOption("60", "1 分钟"),
                new SettingsDisplayOption("120", "2 分钟"),
                new SettingsDisplayOption("-1", "手动关闭"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateSignatureImageCompressionOptions()
        {
            return new[]
            {
                new SettingsDisplayOption("none", "不压缩"),
                new SettingsDisplayOption("standard", "标准压缩"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateSecondarySignatureModeOptions()
        {
            return new[]
            {
                new SettingsDisplayOption("android", "安卓端处理"),
                new SettingsDisplayOption("touchscreen", "电脑触摸屏处理"),
                new SettingsDisplayOption("preview", "电脑端预览"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateSecondaryAdIntervalOptions()
        {
            var options = new List<SettingsDisplayOption>();
            // Both bounds are inclusive, giving 58 entries from 3 to 60; for example seconds = 3
            // yields key "3" and label "3 秒".
            for (var seconds = 3; seconds <= 60; seconds++)
            {
                options.Add(new SettingsDisplayOption(seconds.ToString(), seconds + " 秒"));
            }

            return options;
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateSecondaryKeypadModeOptions()
        {
            return new[]
            {
                new SettingsDisplayOption("bottom-right-button", "右下角键盘按钮"),
                new SettingsDisplayOption("top-right-button", "右上角键盘按钮"),
                new SettingsDisplayOption("bottom-right-dock", "右下角常驻键盘"),
                new SettingsDisplayOption("top-right-dock", "右上角常驻键盘"),
                new SettingsDisplayOption("right-center-dock", "右侧居中常驻键盘"),
            };
        }

        public static IReadOnlyList<SettingsDisplayOption> CreateSecondaryKeypadAutoHideOptions()
        {
            // Keys are seconds, running 30 then 60 to 300 in one-minute steps; unlike the coupon
            // list there is no "-1" manual entry.
            return new[]
            {
                new SettingsDisplayOption("30", "30 秒"),
                new SettingsDisplayOption("60", "1 分钟"),
                new SettingsDisplayOption("120", "2 分钟"),
                new SettingsDisplayOption("180", "3 分钟"),
                new SettingsDisplayOption("240", "4 分钟"),
                new SettingsDisplayOption("300", "5 分钟"),
            };
        }
    }
}
