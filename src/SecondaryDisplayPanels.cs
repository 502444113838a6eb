/*
 * The panels of the second screen's customer window (SecondaryDisplayForm): the coupon screen,
 * painted as CouponVisualEditorForm lays a campaign out; the member-signature screen with its
 * signature pad; and the virtual keypad, whose keys are the handheld keypad's actions.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;

namespace ScanReceiver;

internal class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}

/// <summary>
/// Paints a coupon notice on the editor's canvas (720 x 1280, or 1280 x 720 when the layers were
/// designed on a landscape canvas), scaled to fit the panel and centred on the background colour:
/// colour, stretched background image, layers in order, then the QR image at its offset from the
/// default spot. A notice without layers shows its top and bottom texts where CouponCampaignForm
/// places them.
/// </summary>
internal sealed class CouponScreen : BufferedPanel
{
    private const int QrSize = 260;
    private readonly Button _closeButton = new() { Text = "关闭", Size = new Size(120, 56), AccessibleName = "关闭优惠券", TabStop = false };
    /// <summary>
    /// Decoded images by full path, failures included as null; released with each new notice.
    /// </summary>
    private readonly Dictionary<string, Image?> _images = new(StringComparer.OrdinalIgnoreCase);
    private CouponNoticeResponse? _notice;
    private CouponTextLayer[] _layers = Array.Empty<CouponTextLayer>();
    private string _assetDirectory = string.Empty;
    private Size _canvas = new(720, 1280);

    public CouponScreen()
    {
        _closeButton.Font = new Font("Microsoft YaHei UI", 20, FontStyle.Bold, GraphicsUnit.Pixel);
        _closeButton.BackColor = Color.WhiteSmoke;
        _closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        Controls.Add(_closeButton);
        Resize += (_, _) => _closeButton.Location = new Point(Width - _closeButton.Width - 24, 24);
    }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Layer images are looked up by bare file name in the coupon asset folder, as the editor
    /// does.
    /// </summary>
    public void ShowNotice(CouponNoticeResponse notice, string assetDirectory)
    {
        Clear();
        _notice = notice;
        _assetDirectory = assetDirectory;
        _layers = notice.TextLayers is { Length: > 0 } ? notice.TextLayers : BuildTopBottomLayers(notice);
        var designed = _layers.FirstOrDefault(layer => layer.DesignWidth > 0 && layer.DesignHeight > 0);
        _canvas = designed is not null && designed.DesignWidth > designed.DesignHeight ? new Size(1280, 720) : new Size(720, 1280);
        Invalidate();
    }

    public void Clear()
    {
        foreach (var image in _images.Values)
        {
            image?.Dispose();
        }

        _images.Clear();
        _notice = null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var notice = _notice;
        if (notice is null)
        {
            return;
        }

        var graphics = e.Graphics;
        graphics.Clear(CouponVisualEditorForm.ParseColorOrDefault(notice.BackgroundColor, Color.White));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        var scale = Math.Min((float)Width / _canvas.Width, (float)Height / _canvas.Height);
        graphics.TranslateTransform((Width - _canvas.Width * scale) / 2, (Height - _canvas.Height * scale) / 2);
        graphics.ScaleTransform(scale, scale);
        var canvas = new Rectangle(Point.Empty, _canvas);
        graphics.SetClip(canvas);
        if (LoadImage(notice.BackgroundImagePath) is { } background)
        {
            graphics.DrawImage(background, canvas);
        }

        foreach (var layer in _layers)
        {
            PaintLayer(graphics, layer);
        }

        if (LoadImage(notice.QrImagePath) is { } qr)
        {
            var x = Math.Max(0, (_canvas.Width - QrSize) / 2 + notice.QrOffsetX);
            var y = Math.Max(0, _canvas.Height - QrSize - 90 + notice.QrOffsetY);
            graphics.DrawImage(qr, new Rectangle(x, y, QrSize, QrSize));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Clear();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The editor's rules: hidden layers, missing images and blank texts draw nothing; images are
    /// at least 24 px; text uses its stored box when both sides are set, else its measured size.
    /// Rotation and letter spacing are drawn by the editor's own helpers.
    /// </summary>
    private void PaintLayer(Graphics graphics, CouponTextLayer layer)
    {
        if (!layer.Visible)
        {
            return;
        }

        Rectangle bounds;
        var state = graphics.Save();
        if (CouponVisualEditorForm.IsImageLayer(layer))
        {
            var fileName = Path.GetFileName(layer.ImageFileName ?? string.Empty);
            var image = string.IsNullOrWhiteSpace(fileName) ? null : LoadImage(Path.Combine(_assetDirectory, fileName));
            if (image is not null)
            {
                bounds = new Rectangle(layer.X, layer.Y, Math.Max(24, layer.Width), Math.Max(24, layer.Height));
                CouponVisualEditorForm.ApplyLayerTransform(graphics, bounds, layer.Rotation);
                graphics.DrawImage(image, bounds);
            }
        }
        else if (!string.IsNullOrWhiteSpace(layer.Text))
        {
            using var font = new Font("Microsoft YaHei UI", Math.Max(8, layer.FontSize), CouponVisualEditorForm.GetFontStyle(layer), GraphicsUnit.Pixel);
            using var brush = new SolidBrush(CouponVisualEditorForm.ParseColorOrDefault(layer.Color, Color.Black));
            if (layer.Width > 0 && layer.Height > 0)
            {
                bounds = new Rectangle(layer.X, layer.Y, Math.Max(32, layer.Width), Math.Max(24, layer.Height));
            }
            else
            {
                var size = graphics.MeasureString(layer.Text, font);
                bounds = Rectangle.Round(new RectangleF(layer.X, layer.Y, Math.Max(16, size.Width), Math.Max(16, size.Height)));
            }

            CouponVisualEditorForm.ApplyLayerTransform(graphics, bounds, layer.Rotation);
            CouponVisualEditorForm.DrawTextWithSpacing(graphics, layer.Text, font, brush, bounds, layer.LetterSpacing);
        }

        graphics.Restore(state);
    }

    /// <summary>
    /// The texts go where CouponCampaignForm turns them into layers: top at (32, 36) in 22 px,
    /// bottom at (32, 420) in 18 px, in the campaign's text colour when it has one.
    /// </summary>
    private static CouponTextLayer[] BuildTopBottomLayers(CouponNoticeResponse notice)
    {
        var layers = new List<CouponTextLayer>();
        var hasTextColor = CouponVisualEditorForm.ParseColorOrDefault(notice.TextColor, Color.Empty) != Color.Empty;
        if (!string.IsNullOrWhiteSpace(notice.TopText))
        {
            layers.Add(new CouponTextLayer { Text = notice.TopText, X = 32, Y = 36, FontSize = 22, Color = hasTextColor ? notice.TextColor : "#FF222222" });
        }

        if (!string.IsNullOrWhiteSpace(notice.BottomText))
        {
            layers.Add(new CouponTextLayer { Text = notice.BottomText, X = 32, Y = 420, FontSize = 18, Color = hasTextColor ? notice.TextColor : "#FF444444" });
        }

        return layers.ToArray();
    }

    private Image? LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (!_images.TryGetValue(path, out var image))
        {
            try
            {
                image = File.Exists(path) ? SignatureImageService.LoadImage(path) : null;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                image = null;
            }

            _images[path] = image;
        }

        return image;
    }
}

/// <summary>
/// The order of a member consumption with, in touch-screen mode, a signature pad and a confirm
/// button, or only the confirm button when consumption is confirmed without signing; in preview
/// mode it shows the order and takes no input.
/// </summary>
internal sealed class SignatureScreen : Panel
{
    private readonly Label _titleLabel = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _orderLabel = new() { AutoSize = false };
    private readonly Label _hintLabel = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(111, 90, 73) };
    private readonly SignaturePad _pad = new() { AccessibleName = "签名板" };
    private readonly Button _clearButton = new() { Text = "重新签名", AccessibleName = "重新签名", TabStop = false };
    private readonly Button _confirmButton = new() { AccessibleName = "确认", TabStop = false };
    private bool _confirmOnly;
    /// <summary>
    /// Whether the pad is shown; kept apart from the controls' Visible, which reads false while
    /// this screen itself is hidden.
    /// </summary>
    private bool _signing;

    public SignatureScreen()
    {
        BackColor = Color.FromArgb(255, 250, 242);
        _titleLabel.Font = new Font("Microsoft YaHei UI", 36, FontStyle.Bold, GraphicsUnit.Pixel);
        _orderLabel.Font = new Font("Microsoft YaHei UI", 24, FontStyle.Regular, GraphicsUnit.Pixel);
        _hintLabel.Font = new Font("Microsoft YaHei UI", 22, FontStyle.Regular, GraphicsUnit.Pixel);
        foreach (var button in new[] { _clearButton, _confirmButton })
        {
            button.Font = new Font("Microsoft YaHei UI", 26, FontStyle.Bold, GraphicsUnit.Pixel);
            button.Size = new Size(220, 72);
            button.BackColor = Color.White;
        }

        _clearButton.Click += (_, _) => _pad.Clear();
        _confirmButton.Click += (_, _) =>
        {
            if (!_confirmOnly && !_pad.HasInk)
            {
                _hintLabel.Text = "请先在签名框内签名，再点击确认。";
                return;
            }

            Confirmed?.Invoke(this, EventArgs.Empty);
        };
        Controls.AddRange(new Control[] { _titleLabel, _orderLabel, _hintLabel, _pad, _clearButton, _confirmButton });
        Resize += (_, _) => LayoutChildren();
    }

    public event EventHandler? Confirmed;

    public void Begin(CashierNoticeResponse notice, bool takesInput, bool confirmOnly, int waitMinutes)
    {
        _confirmOnly = confirmOnly;
        _pad.Clear();
        var signing = _signing = takesInput && !confirmOnly;
        _titleLabel.Text = signing ? "会员消费签名确认" : "会员消费确认";
        _orderLabel.Text = SecondarySignatureImageComposer.BuildOrderText(notice);
        _hintLabel.Text = !takesInput
            ? "请核对消费信息。"
            : (signing ? "请在右侧签名框内签名，然后点击“确认签名”。" : "请核对消费信息，无误后点击“确认消费”。")
                + (waitMinutes > 0 ? $" 请在 {waitMinutes} 分钟内完成。" : string.Empty);
        _confirmButton.Text = signing ? "确认签名" : "确认消费";
        _pad.Visible = signing;
        _clearButton.Visible = signing;
        _confirmButton.Visible = takesInput;
        LayoutChildren();
    }

    /// <summary>
    /// The drawn signature, or for a confirmation without signing a white box saying so; the
    /// caller owns the bitmap.
    /// </summary>
    public Bitmap CreateSignatureImage()
    {
        if (!_confirmOnly)
        {
            return _pad.Snapshot();
        }

        var bitmap = new Bitmap(804, 480);
        using var graphics = Graphics.FromImage(bitmap);
        using var font = new Font("Microsoft YaHei UI", 40, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.Clear(Color.White);
        graphics.DrawString("顾客已确认消费（免签名）", font, Brushes.Black, new RectangleF(0, 0, bitmap.Width, bitmap.Height), format);
        return bitmap;
    }

    /// <summary>
    /// Title across the top, the order on the left (across the whole width without a pad), the
    /// pad on the right, the hint and the buttons along the bottom.
    /// </summary>
    private void LayoutChildren()
    {
        const int margin = 40;
        var width = ClientSize.Width - margin * 2;
        var height = ClientSize.Height;
        _titleLabel.Bounds = new Rectangle(margin, margin, width, 64);
        var top = margin + 80;
        var bottom = height - margin - 72;
        var orderWidth = _signing ? width * 2 / 5 : width;
        _orderLabel.Bounds = new Rectangle(margin, top, orderWidth, Math.Max(0, bottom - top - 16));
        _pad.Bounds = new Rectangle(margin + orderWidth + 24, top, Math.Max(1, width - orderWidth - 24), Math.Max(1, bottom - top - 16));
        _confirmButton.Location = new Point(margin + width - _confirmButton.Width, bottom);
        _clearButton.Location = new Point(_confirmButton.Left - _clearButton.Width - 24, bottom);
        _hintLabel.Bounds = new Rectangle(margin, bottom, Math.Max(0, (_signing ? _clearButton.Left : _confirmButton.Left) - margin - 24), 72);
    }
}

/// <summary>
/// A white box that keeps what is drawn on it with the mouse or a finger as black strokes in a
/// bitmap of its own size; resizing clears it.
/// </summary>
internal sealed class SignaturePad : Control
{
    private Bitmap _ink = new(1, 1);
    private Point? _lastPoint;

    public SignaturePad()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        Clear();
    }

    public bool HasInk { get; private set; }

    public void Clear()
    {
        _ink.Dispose();
        _ink = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
        using (var graphics = Graphics.FromImage(_ink))
        {
            graphics.Clear(Color.White);
        }

        HasInk = false;
        Invalidate();
    }

    /// <summary>
    /// One stroke segment in pad coordinates; the mouse handlers draw through it.
    /// </summary>
    internal void DrawSegment(Point from, Point to)
    {
        using (var graphics = Graphics.FromImage(_ink))
        using (var pen = new Pen(Color.Black, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawLine(pen, from, to);
        }

        HasInk = true;
        Invalidate();
    }

    public Bitmap Snapshot() => new(_ink);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_ink.Width != Math.Max(1, Width) || _ink.Height != Math.Max(1, Height))
        {
            Clear();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            _lastPoint = e.Location;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_lastPoint is { } last)
        {
            DrawSegment(last, e.Location);
            _lastPoint = e.Location;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _lastPoint = null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.DrawImageUnscaled(_ink, 0, 0);
        using var pen = new Pen(Color.FromArgb(216, 200, 174), 2);
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
        if (!HasInk)
        {
            using var font = new Font("Microsoft YaHei UI", 28, FontStyle.Regular, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            e.Graphics.DrawString("请在此处签名", font, Brushes.LightGray, ClientRectangle, format);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ink.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Digits and the handheld keypad's actions: each key raises KeyPressed with the action and text
/// that ApiRequestProcessor.HandleKeypadInput takes. In the button modes a last key hides it.
/// </summary>
internal sealed class KeypadPanel : TableLayoutPanel
{
    public KeypadPanel(bool canHide)
    {
        ColumnCount = 4;
        RowCount = 4;
        Size = new Size(400, 400);
        Padding = new Padding(6);
        BackColor = Color.FromArgb(48, 48, 48);
        for (var i = 0; i < 4; i++)
        {
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        }

        var keys = new[]
        {
            ("1", "append", "1"), ("2", "append", "2"), ("3", "append", "3"), ("退格", "backspace", ""),
            ("4", "append", "4"), ("5", "append", "5"), ("6", "append", "6"), ("取消", "cancel", ""),
            ("7", "append", "7"), ("8", "append", "8"), ("9", "append", "9"), ("确认", "confirm", ""),
            ("00", "append", "00"), ("0", "append", "0"), (".", "append", "."), ("收起", "", "")
        };
        foreach (var (label, action, text) in keys)
        {
            if (action.Length == 0 && !canHide)
            {
                continue;
            }

            var button = new Button
            {
                Text = label,
                AccessibleName = "键盘 " + label,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 28, FontStyle.Bold, GraphicsUnit.Pixel),
                TabStop = false
            };
            button.Click += (_, _) =>
            {
                if (action.Length == 0)
                {
                    HideRequested?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    KeyPressed?.Invoke(action, text);
                }
            };
            Controls.Add(button);
        }
    }

    public event Action<string, string>? KeyPressed;

    public event EventHandler? HideRequested;
}
