/*
 * Renders a member consumption receipt onto one bitmap and encodes it in memory; nothing is
 * written to disk here. Compose draws a title, the lines from BuildOrderText, the signature and an
 * optional photo into fixed framed boxes, then the signing time. It returns the bytes with a file
 * name built from the current minute and a sanitized card number, using JPEG at quality 88 for
 * "standard" and PNG for any other mode.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ScanReceiver.Services;

public sealed class SecondarySignatureImageComposer
{
    public byte[] Compose(CashierNoticeResponse notice, Image signature, Image? photo, bool abandoned, string compressionMode, out string fileName)
    {
        // The canvas is always 900 wide and 1600 tall, the size the fixed boxes below are placed
        // for.
        var now = DateTime.Now;
        var width = 900;
        var height = 1600;
        using var bitmap = new Bitmap(width, height);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var titleFont = new Font("Microsoft YaHei UI", 24, FontStyle.Bold);
        using var textFont = new Font("Microsoft YaHei UI", 18, FontStyle.Regular);
        using var smallFont = new Font("Microsoft YaHei UI", 15, FontStyle.Regular);
        using var dark = new SolidBrush(Color.FromArgb(30, 27, 22));
        using var muted = new SolidBrush(Color.FromArgb(111, 90, 73));
        using var pen = new Pen(Color.FromArgb(216, 200, 174), 2);
        // The title depends on abandoned; the signature box is drawn either way.
        g.DrawString(abandoned ? "会员消费确认（放弃签名）" : "会员消费签名确认", titleFont, dark, 48, 34);
        var y = 96;
        // Blank lines are dropped and each line moves down 42 pixels from 96, so eight order lines
        // end at 390, above the signature box at 430.
        foreach (var line in BuildOrderText(notice).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            g.DrawString(line, textFont, dark, 48, y);
            y += 42;
        }

        var signatureRect = new RectangleF(48, 430, 804, 480);
        g.DrawRectangle(pen, Rectangle.Round(signatureRect));
        DrawImageFit(g, signature, signatureRect);
        if (photo is not null)
        {
            var photoRect = new RectangleF(48, 940, 804, 555);
            g.DrawRectangle(pen, Rectangle.Round(photoRect));
            DrawImageFit(g, photo, photoRect);
        }

        g.DrawString($"签名时间：{now:yyyy-MM-dd HH:mm:ss}", smallFont, muted, 48, height - 66);
        // A blank card number becomes "unknown", so the name never starts with a bare dash.
        var safeCard = SanitizeFilePart(string.IsNullOrWhiteSpace(notice.MemberCardNumber) ? "unknown" : notice.MemberCardNumber);
        var extension = string.Equals(compressionMode, "standard", StringComparison.OrdinalIgnoreCase) ? "jpg" : "png";
        // The name has minute precision, so two signings for one card within a minute get the same
        // name.
        fileName = $"{now:yyyyMMddHHmm}-{safeCard}.{extension}";
        using var stream = new MemoryStream();
        if (extension == "jpg")
        {
            SaveJpeg(bitmap, stream, 88);
        }
        else
        {
            bitmap.Save(stream, ImageFormat.Png);
        }

        return stream.ToArray();
    }

    public static string BuildOrderText(CashierNoticeResponse notice)
    {
        // Each field takes the first non-blank trimmed candidate; the paid amount falls back to
        // the consumption amount, which falls back to Amount and then 0.00.
        var amount = First(notice.ConsumptionAmount, notice.Amount, "0.00");
        return string.Join("\n", new[]
        {
            First(notice.ShopName, notice.Title, "会员消费订单"),
            "会员卡号：" + First(notice.MemberCardNumber, "未知"),
            "余额：" + First(notice.Balance, "未知") + " 元",
            "消费金额：" + amount + " 元",
            "优惠金额：" + First(notice.DiscountAmount, "未知") + " 元",
            "实付金额：" + First(notice.PaidAmount, amount) + " 元",
            "消费后余额：" + First(notice.PostBalance, "未知") + " 元",
            "消费时间：" + First(notice.Timestamp, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
        });
    }

    /// <summary>
    /// Returns an empty string, never null, when every candidate is null or whitespace.
    /// </summary>
    private static string First(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static void DrawImageFit(Graphics graphics, Image image, RectangleF target)
    {
        // An empty image or box is skipped, since it would make the scale below infinite or zero.
        if (image.Width <= 0 || image.Height <= 0 || target.Width <= 0 || target.Height <= 0)
        {
            return;
        }

        // The smaller ratio keeps the aspect; a 400x200 signature in the 804x480 box scales by
        // 2.01 to 804x402 and is centred 39 pixels down.
        var scale = Math.Min(target.Width / image.Width, target.Height / image.Height);
        var width = image.Width * scale;
        var height = image.Height * scale;
        var rect = new RectangleF(target.Left + (target.Width - width) / 2, target.Top + (target.Height - height) / 2, width, height);
        // The clip keeps drawing inside the box and is reset so later text is not cut off.
        graphics.SetClip(target);
        graphics.DrawImage(image, rect);
        graphics.ResetClip();
    }

    private static void SaveJpeg(Image image, Stream stream, long quality)
    {
        // Without a JPEG encoder, the default JPEG save is used and the quality setting is lost.
        var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), item => item.FormatID == ImageFormat.Jpeg.Guid);
        if (codec is null)
        {
            image.Save(stream, ImageFormat.Jpeg);
            return;
        }

        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        image.Save(stream, codec, parameters);
    }

    private static string SanitizeFilePart(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    }
}
