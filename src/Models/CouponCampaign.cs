/*
 * One coupon campaign as CouponCampaignForm edits it and CouponService matches, publishes and
 * stores it (inside CouponConfigState, with Newtonsoft.Json). Plain data: callers copy it field by
 * field (CouponService.Clone, CouponCampaignForm.CloneCampaign), so a property added here also
 * needs a line in both.
 */
namespace ScanReceiver.Models;

public sealed class CouponCampaign
{
    /// <summary>
    /// 32 hex digits; a new campaign gets a fresh one. Compared case-insensitively.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Campaigns with a blank name are dropped when saved.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Threshold or exact amount a payment is compared with, per PaymentMatchMode.
    /// </summary>
    public decimal PaymentAmount { get; set; }

    /// <summary>
    /// "eq" for an exact amount; anything else ("gte") means at least PaymentAmount.
    /// </summary>
    public string PaymentMatchMode { get; set; } = "gte";

    /// <summary>
    /// "auto" (fires on a matching payment, subject to RandomRatio), "manual" (fires by
    /// ManualHotkey only) or "groupbuy" (fires on group-buy notices).
    /// </summary>
    public string DispatchMode { get; set; } = "auto";

    /// <summary>
    /// Percentage (1 to 100) of matching payments that publish an auto campaign.
    /// </summary>
    public int RandomRatio { get; set; } = 100;

    /// <summary>
    /// Hotkey text of a manual campaign, e.g. "Ctrl+Alt+1".
    /// </summary>
    public string ManualHotkey { get; set; } = string.Empty;

    /// <summary>
    /// Bare file names in the coupon asset folder.
    /// </summary>
    public string QrImageFileName { get; set; } = string.Empty;

    public int QrOffsetX { get; set; }

    public int QrOffsetY { get; set; }

    /// <summary>
    /// "daily", "weekly" (Weekdays) or "monthly" (MonthDays).
    /// </summary>
    public string ScheduleType { get; set; } = "daily";

    /// <summary>
    /// 1 (Monday) to 7 (Sunday).
    /// </summary>
    public int[] Weekdays { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Days of the month, 1 to 31.
    /// </summary>
    public int[] MonthDays { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Time-of-day ranges such as "09:00-11:30;14:00-17:00"; empty means all day.
    /// </summary>
    public string TimeRanges { get; set; } = string.Empty;

    /// <summary>
    /// Texts of the first two layers, kept for campaigns saved before layers existed.
    /// </summary>
    public string TopText { get; set; } = string.Empty;

    public string BottomText { get; set; } = string.Empty;

    public CouponTextLayer[] TextLayers { get; set; } = Array.Empty<CouponTextLayer>();

    public string BackgroundImageFileName { get; set; } = string.Empty;

    /// <summary>
    /// Colours as "#AARRGGBB", or empty.
    /// </summary>
    public string BackgroundColor { get; set; } = string.Empty;

    public string TextColor { get; set; } = string.Empty;

    /// <summary>
    /// A single sound file, used when AudioDirectoryName is empty or holds no audio.
    /// </summary>
    public string AudioFileName { get; set; } = string.Empty;

    /// <summary>
    /// Folder in the asset folder from which one sound is picked at random.
    /// </summary>
    public string AudioDirectoryName { get; set; } = string.Empty;
}
