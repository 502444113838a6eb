/*
 * One payment or member-consumption notice as the handheld polls it from /api/cashier/notice and as
 * the second screen, the coupon logic and the signature composer read it. CashierNoticeService
 * fills it from a notification window, WindowMonitorService from a member-consumption popup; an
 * empty response (HasNotice false) means there is nothing to show. Plain data, serialized by
 * Newtonsoft.Json with its default (property-name) keys.
 */
namespace ScanReceiver.Services;

public sealed class CashierNoticeResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// False for the empty answer a poll gets when no notice is pending.
    /// </summary>
    public bool HasNotice { get; set; }

    /// <summary>
    /// The id the handheld acknowledges with (/api/cashier/ack?noticeId=); a cashier notice gets
    /// the next number of a rising sequence, a member-signature notice a hash of its content key.
    /// </summary>
    public long NoticeId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Amount as text from the window, e.g. "35.00"; readers parse it themselves.
    /// </summary>
    public string Amount { get; set; } = string.Empty;

    /// <summary>
    /// Kind of notice, e.g. "groupbuy" or "member-signature"; other values are payment notices.
    /// </summary>
    public string NoticeType { get; set; } = string.Empty;

    /// <summary>
    /// Group-buy notices only: the redeemed product and its quantity as text.
    /// </summary>
    public string ProductName { get; set; } = string.Empty;

    public string VerifyQuantity { get; set; } = string.Empty;

    /// <summary>
    /// Payment channel label shown before "成功收款", e.g. "会员消费".
    /// </summary>
    public string Channel { get; set; } = string.Empty;

    /// <summary>
    /// Local time as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public string Timestamp { get; set; } = string.Empty;

    public string ShopName { get; set; } = string.Empty;

    public string Blessing { get; set; } = string.Empty;

    public bool HasLogo { get; set; }

    /// <summary>
    /// Changes when the shop logo file changes, so the handheld knows to fetch it again.
    /// </summary>
    public long LogoVersion { get; set; }

    public bool RequiresSignature { get; set; }

    public bool ConfirmConsumptionOnly { get; set; }

    public bool SignaturePhotoEnabled { get; set; }

    public string MemberCardNumber { get; set; } = string.Empty;

    public string ConsumptionAmount { get; set; } = string.Empty;

    public string Balance { get; set; } = string.Empty;

    public string DiscountAmount { get; set; } = string.Empty;

    public string PaidAmount { get; set; } = string.Empty;

    public string PostBalance { get; set; } = string.Empty;

    /// <summary>
    /// The configured signature image compression key ("none" or "standard").
    /// </summary>
    public string SignatureImageCompressionMode { get; set; } = string.Empty;
}
