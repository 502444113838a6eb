/*
 * The customer window on the second screen: borderless, never taking the focus from the cashier
 * software, created and called on the UI thread by SecondaryDisplayService. Its layers overlap and
 * keep one fixed stacking order, from bottom to top: the ad rotation (images painted filled or
 * fitted for the configured time, videos played to their end by LibVLC into a panel), the
 * projection of the matched cashier window, the bill card of the last notice, the coupon screen,
 * the member-signature screen, and the virtual keypad with its corner button. UpdateLayers works
 * out which of them are visible after every change of state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using ScanReceiver.Models;
using ScanReceiver.Services;

namespace ScanReceiver;

internal sealed class SecondaryDisplayForm : Form
{
    /// <summary>
    /// How long a payment, group-buy or member notice stays over the ads.
    /// </summary>
    private static readonly TimeSpan BillDuration = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Clicks on a window with this extended style do not activate it, so keypad keys are typed
    /// into the cashier software that still has the focus.
    /// </summary>
    private const int WsExNoActivate = 0x08000000;
    private const int FloatingMargin = 24;
    private readonly SecondaryDisplayService _owner;
    private readonly AppConfig _settings;
    private readonly string _logoPath;
    private readonly string _couponAssetDirectory;
    /// <summary>
    /// The two button modes open the keypad from a corner button and hide it when idle; the three
    /// dock modes show it from the start and never hide it by themselves.
    /// </summary>
    private readonly bool _keypadButtonMode;
    private readonly BufferedPanel _adImagePanel = new() { Dock = DockStyle.Fill, AccessibleName = "广告图片" };
    private readonly Panel _videoPanel = new() { Dock = DockStyle.Fill, BackColor = Color.Black, AccessibleName = "广告视频", Visible = false };
    private readonly PictureBox _projectionBox = new() { Dock = DockStyle.Fill, BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "收银窗口投屏" };
    private readonly BufferedPanel _billPanel = new() { AccessibleName = "支付账单" };
    private readonly CouponScreen _couponScreen = new() { Dock = DockStyle.Fill, AccessibleName = "优惠券" };
    private readonly SignatureScreen _signatureScreen = new() { Dock = DockStyle.Fill, AccessibleName = "会员消费签名" };
    private readonly KeypadPanel _keypad;
    private readonly Button _keypadButton = new()
    {
        Text = "键盘",
        Size = new Size(96, 96),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(80, 80, 80),
        ForeColor = Color.White,
        Font = new Font("Microsoft YaHei UI", 24, FontStyle.Bold, GraphicsUnit.Pixel),
        AccessibleName = "打开虚拟键盘",
        TabStop = false
    };
    private readonly System.Windows.Forms.Timer _adTimer = new();
    private readonly System.Windows.Forms.Timer _billTimer = new();
    private readonly System.Windows.Forms.Timer _couponTimer = new();
    private readonly System.Windows.Forms.Timer _keypadIdleTimer = new();
    private readonly System.Windows.Forms.Timer _signatureTimer = new();
    /// <summary>
    /// Created on the first video or coupon sound; a failure to load LibVLC leaves them null and
    /// such items are skipped.
    /// </summary>
    private LibVLC? _libVlc;
    private MediaPlayer? _videoPlayer;
    private MediaPlayer? _couponAudioPlayer;
    private Image? _adImage;
    private int _adIndex = -1;
    private CashierNoticeResponse? _billNotice;
    private Image? _billLogo;
    private bool _couponShown;
    private bool _keypadShown;
    private CashierNoticeResponse? _signatureNotice;
    private bool _signatureFromMonitor;
    /// <summary>
    /// The request last shown, so repeated polls of the same popup do not bring back a signature
    /// that was just saved or cancelled.
    /// </summary>
    private long? _lastSignatureNoticeId;

    public SecondaryDisplayForm(SecondaryDisplayService owner, AppConfig settings, Rectangle bounds, string logoPath, string couponAssetDirectory)
    {
        _owner = owner;
        _settings = settings;
        _logoPath = logoPath;
        _couponAssetDirectory = couponAssetDirectory;
        _keypadButtonMode = settings.SecondaryDisplayKeypadMode.EndsWith("-button", StringComparison.OrdinalIgnoreCase);
        _keypadShown = !_keypadButtonMode;
        _keypad = new KeypadPanel(_keypadButtonMode) { AccessibleName = "虚拟键盘" };
        Text = "顾客副屏";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        // The first control added is the top one.
        Controls.AddRange(new Control[] { _keypad, _keypadButton, _signatureScreen, _couponScreen, _billPanel, _projectionBox, _videoPanel, _adImagePanel });

        _adImagePanel.Paint += (_, e) => PaintAdImage(e.Graphics);
        _billPanel.Paint += (_, e) => PaintBill(e.Graphics);
        _couponScreen.CloseRequested += (_, _) => CloseCoupon();
        _signatureScreen.Confirmed += (_, _) => FinishSignature(false);
        _keypad.KeyPressed += (action, text) =>
        {
            _owner.SendKeypadInput(action, text);
            RestartKeypadIdleTimer();
        };
        _keypad.HideRequested += (_, _) => SetKeypadShown(false);
        _keypadButton.Click += (_, _) => SetKeypadShown(true);
        _adTimer.Interval = settings.SecondaryDisplayAdIntervalSeconds * 1000;
        _adTimer.Tick += (_, _) => ShowNextAd();
        _billTimer.Interval = (int)BillDuration.TotalMilliseconds;
        _billTimer.Tick += (_, _) =>
        {
            _billTimer.Stop();
            _billNotice = null;
            UpdateLayers();
        };
        _couponTimer.Tick += (_, _) => CloseCoupon();
        _keypadIdleTimer.Interval = settings.SecondaryDisplayKeypadAutoHideSeconds * 1000;
        _keypadIdleTimer.Tick += (_, _) => SetKeypadShown(false);
        _signatureTimer.Tick += (_, _) => FinishSignature(true);
        Resize += (_, _) => PlaceFloatingLayers();
        PlaceFloatingLayers();
        UpdateLayers();
    }

    /// <summary>
    /// The ad on screen: null while nothing could be shown.
    /// </summary>
    internal AdMediaItem? CurrentAd { get; private set; }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ExStyle |= WsExNoActivate;
            return parameters;
        }
    }

    /// <summary>
    /// A signature request becomes the signature screen unless signatures are left to the
    /// handheld; any other notice replaces the bill card, which hides again after BillDuration.
    /// </summary>
    public void ShowCashierNotice(CashierNoticeResponse notice)
    {
        if (notice.RequiresSignature && !IsSignatureMode("android"))
        {
            StartSignature(notice, false);
            return;
        }

        _billNotice = notice;
        _billLogo?.Dispose();
        _billLogo = null;
        if (notice.HasLogo && File.Exists(_logoPath))
        {
            try
            {
                _billLogo = SignatureImageService.LoadImage(_logoPath);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
            }
        }

        _billTimer.Stop();
        _billTimer.Start();
        _billPanel.Invalidate();
        UpdateLayers();
    }

    /// <summary>
    /// Replaces any coupon on screen; a positive TimeoutSeconds closes it, -1 keeps it until its
    /// close button is pressed.
    /// </summary>
    public void ShowCoupon(CouponNoticeResponse notice)
    {
        _couponScreen.ShowNotice(notice, _couponAssetDirectory);
        _couponShown = true;
        _couponTimer.Stop();
        if (notice.TimeoutSeconds > 0)
        {
            _couponTimer.Interval = notice.TimeoutSeconds * 1000;
            _couponTimer.Start();
        }

        PlayCouponAudio(notice.AudioPath);
        UpdateLayers();
    }

    /// <summary>
    /// Shows the JPEG of the matched cashier window, or hides the projection when given null.
    /// </summary>
    public void ShowProjection(byte[]? jpeg)
    {
        var old = _projectionBox.Image;
        if (jpeg is null && old is null)
        {
            return;
        }

        Image? image = null;
        if (jpeg is not null)
        {
            try
            {
                using var stream = new MemoryStream(jpeg);
                using var decoded = Image.FromStream(stream);
                image = new Bitmap(decoded);
            }
            catch (ArgumentException)
            {
            }
        }

        _projectionBox.Image = image;
        old?.Dispose();
        UpdateLayers();
    }

    /// <summary>
    /// The window monitor's current signature request, or null when its popup is gone; a
    /// preview that came from the monitor ends with the popup.
    /// </summary>
    public void ShowMonitorSignatureNotice(CashierNoticeResponse? notice)
    {
        if (notice is not null)
        {
            StartSignature(notice, true);
        }
        else if (_signatureFromMonitor && IsSignatureMode("preview"))
        {
            EndSignature();
        }
    }

    public void CancelSignature()
    {
        EndSignature();
    }

    public void ToggleKeypad()
    {
        if (_settings.SecondaryDisplayEnableKeyboard)
        {
            SetKeypadShown(!_keypadShown);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ShowNextAd();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var timer in new[] { _adTimer, _billTimer, _couponTimer, _keypadIdleTimer, _signatureTimer })
            {
                timer.Dispose();
            }

            // The players stop before their window goes away with the form. The fields are
            // cleared because WinForms may dispose a form twice, and a released player must not
            // be stopped again.
            StopVideo();
            _videoPlayer?.Dispose();
            _videoPlayer = null;
            _couponAudioPlayer?.Stop();
            _couponAudioPlayer?.Dispose();
            _couponAudioPlayer = null;
            _libVlc?.Dispose();
            _libVlc = null;
            _adImage?.Dispose();
            _adImage = null;
            _billLogo?.Dispose();
            _billLogo = null;
            _projectionBox.Image?.Dispose();
            _projectionBox.Image = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Visibility follows the state; the stacking order never changes. The keypad and its button
    /// give way to the signature screen.
    /// </summary>
    private void UpdateLayers()
    {
        var signing = _signatureNotice is not null;
        var keyboard = _settings.SecondaryDisplayEnableKeyboard && !signing;
        _projectionBox.Visible = _projectionBox.Image is not null;
        _billPanel.Visible = _billNotice is not null;
        _couponScreen.Visible = _couponShown;
        _signatureScreen.Visible = signing;
        _keypad.Visible = keyboard && _keypadShown;
        _keypadButton.Visible = keyboard && _keypadButtonMode && !_keypadShown;
    }

    private void PlaceFloatingLayers()
    {
        var area = ClientRectangle;
        _billPanel.Bounds = Rectangle.Inflate(area, -area.Width / 5, -area.Height / 5);
        var mode = _settings.SecondaryDisplayKeypadMode;
        var top = mode.StartsWith("top", StringComparison.OrdinalIgnoreCase);
        var keypadY = top
            ? FloatingMargin
            : mode.StartsWith("right-center", StringComparison.OrdinalIgnoreCase)
                ? (area.Height - _keypad.Height) / 2
                : area.Bottom - _keypad.Height - FloatingMargin;
        _keypad.Location = new Point(area.Right - _keypad.Width - FloatingMargin, keypadY);
        _keypadButton.Location = new Point(
            area.Right - _keypadButton.Width - FloatingMargin,
            top ? FloatingMargin : area.Bottom - _keypadButton.Height - FloatingMargin);
    }

    private void SetKeypadShown(bool shown)
    {
        _keypadShown = shown;
        RestartKeypadIdleTimer();
        UpdateLayers();
    }

    private void RestartKeypadIdleTimer()
    {
        _keypadIdleTimer.Stop();
        if (_keypadShown && _keypadButtonMode)
        {
            _keypadIdleTimer.Start();
        }
    }

    /// <summary>
    /// Moves to the next item of the current ad list. An image stays for the configured interval;
    /// a video runs until LibVLC reports its end or an error. An item that cannot be shown, or an
    /// empty list, waits one interval too before the list is read again.
    /// </summary>
    private void ShowNextAd()
    {
        _adTimer.Stop();
        StopVideo();
        CurrentAd = null;
        _adImage?.Dispose();
        _adImage = null;
        var items = _owner.GetAdItems();
        if (items.Count > 0)
        {
            _adIndex = (_adIndex + 1) % items.Count;
            var item = items[_adIndex];
            if (_owner.TryGetAdPath(item.Id, out var path) && (item.IsVideo ? TryPlayVideo(path) : TryLoadAdImage(path)))
            {
                CurrentAd = item;
            }
        }

        _videoPanel.Visible = CurrentAd is { IsVideo: true };
        if (!_videoPanel.Visible)
        {
            _adTimer.Start();
        }

        _adImagePanel.Invalidate();
    }

    private bool TryLoadAdImage(string path)
    {
        try
        {
            _adImage = SignatureImageService.LoadImage(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Missing files and formats GDI+ cannot decode (WebP) are skipped.
            return false;
        }
    }

    /// <summary>
    /// Filled: the image covers the screen and its overflow is cut off; fitted: it is shown whole
    /// on black. With nothing to show, a greeting stands in.
    /// </summary>
    private void PaintAdImage(Graphics graphics)
    {
        var area = _adImagePanel.ClientRectangle;
        graphics.Clear(Color.Black);
        if (_adImage is null)
        {
            using var font = new Font("Microsoft YaHei UI", 48, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString("欢迎光临", font, Brushes.White, area, format);
            return;
        }

        var widthScale = (float)area.Width / _adImage.Width;
        var heightScale = (float)area.Height / _adImage.Height;
        var scale = _settings.SecondaryDisplayAdFillScreen ? Math.Max(widthScale, heightScale) : Math.Min(widthScale, heightScale);
        var size = new SizeF(_adImage.Width * scale, _adImage.Height * scale);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(_adImage, new RectangleF((area.Width - size.Width) / 2, (area.Height - size.Height) / 2, size.Width, size.Height));
    }

    /// <summary>
    /// Plays a video file into the video panel. Filled, it is cropped to the panel's
    /// shape so it covers the panel; fitted, LibVLC shows it whole. Muted videos get no audio
    /// track at all; volume and sound card are set once playback has started.
    /// </summary>
    private bool TryPlayVideo(string path)
    {
        try
        {
            var libVlc = EnsureLibVlc();
            if (_videoPlayer is null)
            {
                _videoPlayer = new MediaPlayer(libVlc);
                AttachToPanel(_videoPlayer, _videoPanel);
                var player = _videoPlayer;
                player.EndReached += (_, _) => PostToSelf(ShowNextAd);
                player.EncounteredError += (_, _) => PostToSelf(ShowNextAd);
                player.Playing += (_, _) => PostToSelf(() =>
                {
                    if (!_settings.SecondaryDisplayMuteVideo)
                    {
                        ApplyAudioOutput(player, _settings.SecondaryDisplayVideoVolume);
                    }
                });
            }

            using var media = new Media(libVlc, path, FromType.FromPath);
            if (_settings.SecondaryDisplayMuteVideo)
            {
                media.AddOption(":no-audio");
            }

            // The form's size, since the hidden panel has not been laid out yet.
            _videoPlayer.CropGeometry = _settings.SecondaryDisplayAdFillScreen ? $"{ClientSize.Width}:{ClientSize.Height}" : null;
            _videoPanel.Visible = true;
            return _videoPlayer.Play(media);
        }
        catch
        {
            // LibVLC missing or unable to start: the video is skipped like an unreadable file.
            return false;
        }
    }

    private void StopVideo()
    {
        _videoPlayer?.Stop();
    }

    private void PlayCouponAudio(string path)
    {
        _couponAudioPlayer?.Stop();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            var libVlc = EnsureLibVlc();
            if (_couponAudioPlayer is null)
            {
                var player = new MediaPlayer(libVlc);
                player.Playing += (_, _) => PostToSelf(() => ApplyAudioOutput(player, 100));
                _couponAudioPlayer = player;
            }

            using var media = new Media(libVlc, path, FromType.FromPath, ":no-video");
            _couponAudioPlayer.Play(media);
        }
        catch
        {
            // Without LibVLC the coupon is shown silently.
        }
    }

    private void ApplyAudioOutput(MediaPlayer player, int volume)
    {
        if (!string.IsNullOrWhiteSpace(_settings.SecondaryDisplayAudioDeviceName))
        {
            player.SetOutputDevice(_settings.SecondaryDisplayAudioDeviceName);
        }

        player.Volume = volume;
    }

    private LibVLC EnsureLibVlc()
    {
        if (_libVlc is null)
        {
            Core.Initialize();
            _libVlc = new LibVLC("--no-video-title-show", "--quiet");
        }

        return _libVlc;
    }

    /// <summary>
    /// LibVLC draws into the panel's native window: an HWND on Windows, an X window id under
    /// Mono's X11 driver.
    /// </summary>
    private static void AttachToPanel(MediaPlayer player, Control panel)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            player.Hwnd = panel.Handle;
        }
        else
        {
            player.XWindow = (uint)panel.Handle.ToInt64();
        }
    }

    /// <summary>
    /// LibVLC raises its events on its own threads, where the player must not be called back;
    /// the work is queued on the UI thread instead and dropped once the window is closing.
    /// </summary>
    private void PostToSelf(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    action();
                }
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void CloseCoupon()
    {
        _couponTimer.Stop();
        _couponAudioPlayer?.Stop();
        _couponShown = false;
        _couponScreen.Clear();
        UpdateLayers();
    }

    /// <summary>
    /// A card with the logo and shop name, a heading by notice type, the amount (or product and
    /// quantity for group-buy), the channel, the blessing and the time.
    /// </summary>
    private void PaintBill(Graphics graphics)
    {
        var notice = _billNotice;
        if (notice is null)
        {
            return;
        }

        var area = _billPanel.ClientRectangle;
        graphics.Clear(Color.FromArgb(255, 250, 242));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        using var border = new Pen(Color.FromArgb(216, 200, 174), 4);
        graphics.DrawRectangle(border, 2, 2, area.Width - 4, area.Height - 4);
        var unit = Math.Max(12, area.Height / 16);
        var left = unit * 2;
        var y = unit;
        if (_billLogo is not null)
        {
            var logoSize = unit * 3;
            var scale = Math.Min((float)logoSize / _billLogo.Width, (float)logoSize / _billLogo.Height);
            graphics.DrawImage(_billLogo, left, y, _billLogo.Width * scale, _billLogo.Height * scale);
            left += logoSize + unit;
        }

        var isGroupBuy = string.Equals(notice.NoticeType, "groupbuy", StringComparison.OrdinalIgnoreCase);
        var heading = isGroupBuy ? "团购核销成功" : string.Equals(notice.NoticeType, "member", StringComparison.OrdinalIgnoreCase) ? "会员消费成功" : "支付成功";
        var main = isGroupBuy ? $"{notice.ProductName} x{notice.VerifyQuantity}" : $"¥ {notice.Amount}";
        using var dark = new SolidBrush(Color.FromArgb(30, 27, 22));
        using var muted = new SolidBrush(Color.FromArgb(111, 90, 73));
        using var accent = new SolidBrush(Color.FromArgb(196, 60, 30));
        DrawLine(graphics, notice.ShopName, unit * 1.4f, FontStyle.Bold, dark, left, ref y);
        left = unit * 2;
        y = Math.Max(y, unit * 5);
        DrawLine(graphics, heading, unit * 1.6f, FontStyle.Bold, dark, left, ref y);
        DrawLine(graphics, main, unit * 3f, FontStyle.Bold, accent, left, ref y);
        DrawLine(graphics, notice.Channel, unit * 1.2f, FontStyle.Regular, muted, left, ref y);
        DrawLine(graphics, notice.Blessing, unit * 1.2f, FontStyle.Regular, dark, left, ref y);
        DrawLine(graphics, notice.Timestamp, unit, FontStyle.Regular, muted, left, ref y);
    }

    /// <summary>
    /// Draws one line of text at y and moves y below it; blank text takes no space.
    /// </summary>
    private static void DrawLine(Graphics graphics, string text, float pixelSize, FontStyle style, Brush brush, float x, ref int y)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        using var font = new Font("Microsoft YaHei UI", pixelSize, style, GraphicsUnit.Pixel);
        graphics.DrawString(text, font, brush, x, y);
        y += (int)(pixelSize * 1.6f);
    }

    private bool IsSignatureMode(string mode)
    {
        return string.Equals(_settings.SecondaryDisplaySignatureMode, mode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows one request at a time: touch-screen mode takes a signature (or only a confirmation
    /// when the notice or the settings say so), preview mode shows the order without input. The
    /// wait limit, when set, abandons a touch-screen signature and ends a preview.
    /// </summary>
    private void StartSignature(CashierNoticeResponse notice, bool fromMonitor)
    {
        if (_signatureNotice is not null || notice.NoticeId == _lastSignatureNoticeId)
        {
            return;
        }

        _lastSignatureNoticeId = notice.NoticeId;
        _signatureNotice = notice;
        _signatureFromMonitor = fromMonitor;
        var minutes = _settings.SecondaryDisplaySignatureWaitMinutes;
        _signatureScreen.Begin(
            notice,
            IsSignatureMode("touchscreen"),
            notice.ConfirmConsumptionOnly || _settings.SecondaryDisplayConfirmConsumptionWithoutTouch,
            minutes);
        _signatureTimer.Stop();
        if (minutes > 0)
        {
            _signatureTimer.Interval = minutes * 60 * 1000;
            _signatureTimer.Start();
        }

        UpdateLayers();
    }

    /// <summary>
    /// Hands a confirmed or timed-out touch-screen signature to the service for saving; a preview
    /// only ends.
    /// </summary>
    private void FinishSignature(bool abandoned)
    {
        var notice = _signatureNotice;
        if (notice is null)
        {
            return;
        }

        var signature = IsSignatureMode("touchscreen") ? _signatureScreen.CreateSignatureImage() : null;
        EndSignature();
        if (signature is not null)
        {
            _owner.SaveSignature(notice, signature, abandoned);
        }
    }

    private void EndSignature()
    {
        _signatureTimer.Stop();
        _signatureNotice = null;
        _signatureFromMonitor = false;
        UpdateLayers();
    }
}
