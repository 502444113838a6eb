/*
 * The coupon screen to show, as the handheld polls it from /api/coupon/notice and the second screen
 * receives it from CouponService.NoticePublished. Built by CouponService from a campaign; an empty
 * response (HasNotice false) means nothing to show. The asset paths are local files that the
 * server hands out through /api/coupon/asset. Plain data, serialized by Newtonsoft.Json with its
 * default (property-name) keys.
 */
namespace ScanReceiver.Models;

public sealed class CouponNoticeResponse
{
    public bool Success { get; set; }

    public bool HasNotice { get; set; }

    public string CampaignId { get; set; } = string.Empty;

    public string CampaignName { get; set; } = string.Empty;

    public string QrImageFileName { get; set; } = string.Empty;

    public int QrOffsetX { get; set; }

    public int QrOffsetY { get; set; }

    /// <summary>
    /// Full paths resolved when published; empty when the file was missing.
    /// </summary>
    public string QrImagePath { get; set; } = string.Empty;

    public string BackgroundImagePath { get; set; } = string.Empty;

    public string AudioPath { get; set; } = string.Empty;

    public string TopText { get; set; } = string.Empty;

    public string BottomText { get; set; } = string.Empty;

    public CouponTextLayer[] TextLayers { get; set; } = Array.Empty<CouponTextLayer>();

    public string BackgroundColor { get; set; } = string.Empty;

    public string TextColor { get; set; } = string.Empty;

    /// <summary>
    /// Auto-close time in seconds; -1 means the screen stays until closed.
    /// </summary>
    public int TimeoutSeconds { get; set; }

    /// <summary>
    /// The id the handheld acknowledges with (/api/coupon/ack?displayId=); rises with every
    /// publish and redisplay.
    /// </summary>
    public long DisplayId { get; set; }
}
