/*
 * The whole coupon store file that CouponService reads and writes with Newtonsoft.Json: the
 * campaigns in matching order and the payment amounts that never produce a coupon.
 */
namespace ScanReceiver.Models;

public sealed class CouponConfigState
{
    public List<CouponCampaign> Campaigns { get; set; } = new List<CouponCampaign>();

    /// <summary>
    /// Normalized amount texts such as "20" or "12.5".
    /// </summary>
    public List<string> IgnoredPaymentAmounts { get; set; } = new List<string>();
}
