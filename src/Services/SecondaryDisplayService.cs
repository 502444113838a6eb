/*
 * Drives the customer-facing second screen. ApplyConfig opens one SecondaryDisplayForm on the
 * display named in the settings, rebuilds it when the second-screen settings or the display bounds
 * change, and closes it when the screen is turned off or the display is gone. While the window is
 * open a background thread polls the window monitor once a second for the matched cashier window's
 * projection and, unless signatures are left to the handheld, for a member-signature popup. Notices
 * and polls from any thread reach the window through BeginInvoke. The window asks this class to
 * type keypad keys through the current ApiRequestProcessor and to turn a finished signature into a
 * saved, logged receipt image, which also completes the cashier popup.
 */
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ScanReceiver.Models;

namespace ScanReceiver.Services;

public sealed class SecondaryDisplayService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long the camera delivers frames for the signature photo; the best of them is kept.
    /// </summary>
    private static readonly TimeSpan PhotoDuration = TimeSpan.FromSeconds(2);
    private readonly DisplayDeviceService _displayDeviceService;
    private readonly CameraCaptureService _cameraCaptureService;
    private readonly AudioOutputDeviceService _audioOutputDeviceService;
    private readonly SecondarySignatureImageComposer _signatureImageComposer;
    private readonly AdMediaService _adMediaService;
    private readonly SignatureImageService _signatureImageService;
    private readonly WindowMonitorService _windowMonitorService;
    private readonly ApiRequestProcessorProvider _processorProvider;
    private readonly Action<string> _signatureSaved;
    private readonly PersistencePaths _paths;
    /// <summary>
    /// Guards _pendingSignatureWork, which background saves replace and Dispose waits for.
    /// </summary>
    private readonly object _workSync = new();
    private Task _pendingSignatureWork = Task.CompletedTask;
    /// <summary>
    /// Settings the open window was built from, and their fingerprint (with the display bounds)
    /// that ApplyConfig compares; empty while no window is open.
    /// </summary>
    private AppConfig _settings = new();
    private string _settingsKey = string.Empty;
    /// <summary>
    /// Written on the UI thread only; read by the poll thread and by notice handlers on any thread.
    /// </summary>
    private volatile SecondaryDisplayForm? _form;
    private Thread? _pollThread;
    private ManualResetEvent? _pollStop;
    private bool _disposed;

    public SecondaryDisplayService(
        DisplayDeviceService displayDeviceService,
        CameraCaptureService cameraCaptureService,
        AudioOutputDeviceService audioOutputDeviceService,
        SecondarySignatureImageComposer signatureImageComposer,
        AdMediaService adMediaService,
        SignatureImageService signatureImageService,
        WindowMonitorService windowMonitorService,
        ApiRequestProcessorProvider processorProvider,
        Action<string> signatureSaved)
    {
        _displayDeviceService = displayDeviceService;
        _cameraCaptureService = cameraCaptureService;
        _audioOutputDeviceService = audioOutputDeviceService;
        _signatureImageComposer = signatureImageComposer;
        _adMediaService = adMediaService;
        _signatureImageService = signatureImageService;
        _windowMonitorService = windowMonitorService;
        _processorProvider = processorProvider;
        _signatureSaved = signatureSaved;
        // The same folders MainForm gives CouponService (layer images) and CashierNoticeService
        // (the logo).
        _paths = PersistencePaths.Resolve(AppDomain.CurrentDomain.BaseDirectory);
    }

    /// <summary>
    /// Called on the UI thread, often with unchanged settings; only a change of the second-screen
    /// settings, the token, the compression mode, the logo or the display's bounds rebuilds the
    /// window.
    /// </summary>
    public void ApplyConfig(AppConfig config)
    {
        if (_disposed)
        {
            return;
        }

        var display = config.SecondaryDisplayEnabled && !string.IsNullOrWhiteSpace(config.SecondaryDisplayDeviceName)
            ? _displayDeviceService.GetDisplays().FirstOrDefault(item =>
                string.Equals(item.DeviceName, config.SecondaryDisplayDeviceName, StringComparison.OrdinalIgnoreCase))
            : null;
        var key = display is null ? string.Empty : JsonConvert.SerializeObject(new
        {
            display.Bounds,
            config.SecondaryDisplayFullScreen,
            config.SecondaryDisplayEnableKeyboard,
            config.SecondaryDisplayAudioDeviceName,
            config.SecondaryDisplayMuteVideo,
            config.SecondaryDisplayVideoVolume,
            config.SecondaryDisplayAdIntervalSeconds,
            config.SecondaryDisplayAdFillScreen,
            config.SecondaryDisplayKeypadMode,
            config.SecondaryDisplayKeypadAutoHideSeconds,
            config.SecondaryDisplayCameraDeviceName,
            config.SecondaryDisplaySignatureWaitMinutes,
            config.SecondaryDisplaySignatureMode,
            config.SecondaryDisplayConfirmConsumptionWithoutTouch,
            config.Token,
            config.SignatureImageCompressionMode,
            config.CashierLogoFileName
        });
        if (key == _settingsKey)
        {
            return;
        }

        CloseWindow();
        if (display is null)
        {
            return;
        }

        // A copy, so later edits of the caller's object cannot reach the open window unnoticed.
        _settings = JsonConvert.DeserializeObject<AppConfig>(JsonConvert.SerializeObject(config))!;
        _settingsKey = key;
        // A sound card that is no longer listed falls back to LibVLC's default output.
        if (!_audioOutputDeviceService.GetDevices().Any(item =>
                string.Equals(item.DeviceName, _settings.SecondaryDisplayAudioDeviceName, StringComparison.OrdinalIgnoreCase)))
        {
            _settings.SecondaryDisplayAudioDeviceName = string.Empty;
        }

        // Not full screen: a window of 80 % of the display, centred on it.
        var bounds = config.SecondaryDisplayFullScreen
            ? display.Bounds
            : Rectangle.Inflate(display.Bounds, -display.Bounds.Width / 10, -display.Bounds.Height / 10);
        var logoPath = string.IsNullOrWhiteSpace(config.CashierLogoFileName)
            ? string.Empty
            : Path.Combine(_paths.CashierLogoPath, config.CashierLogoFileName);
        var form = new SecondaryDisplayForm(this, _settings, bounds, logoPath, _paths.CouponAssetDirectory);
        form.Show();
        _form = form;
        _pollStop = new ManualResetEvent(false);
        _pollThread = new Thread(() => PollLoop(_pollStop, _settings)) { IsBackground = true, Name = "second screen poll" };
        _pollThread.Start();
    }

    /// <summary>
    /// Raised by CashierNoticeService on its own thread. A signature request becomes the
    /// signature screen unless signatures are left to the handheld; anything else is the bill.
    /// </summary>
    public void HandleCashierNotice(CashierNoticeResponse notice)
    {
        if (notice is { HasNotice: true })
        {
            Post(form => form.ShowCashierNotice(notice));
        }
    }

    public void HandleCouponNotice(CouponNoticeResponse notice)
    {
        if (notice is { HasNotice: true })
        {
            Post(form => form.ShowCoupon(notice));
        }
    }

    public void ToggleKeypad()
    {
        Post(form => form.ToggleKeypad());
    }

    /// <summary>
    /// Drops the signature on screen without saving anything; the caller dismisses the cashier
    /// popup itself.
    /// </summary>
    public void CancelSignature()
    {
        Post(form => form.CancelSignature());
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CloseWindow();
        Task pending;
        lock (_workSync)
        {
            pending = _pendingSignatureWork;
        }

        // A save in progress holds the camera for a few seconds; it is let finish so the device
        // is stopped and the image is not lost.
        pending.Wait(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The ad items in manifest order; the window asks again before each item so imports and
    /// deletions show up at once.
    /// </summary>
    internal IReadOnlyList<AdMediaItem> GetAdItems() => _adMediaService.GetItems();

    internal bool TryGetAdPath(string id, out string path) => _adMediaService.TryGetFilePath(id, out path);

    /// <summary>
    /// Types one keypad key through the current processor, with the configured token as the
    /// handheld would send it. Nothing happens before MainForm has built a processor; input
    /// errors are already logged by the processor and are not shown on the customer screen.
    /// </summary>
    internal void SendKeypadInput(string action, string text)
    {
        var processor = _processorProvider.Current;
        if (processor is null)
        {
            return;
        }

        try
        {
            processor.HandleKeypadInput(new KeypadInputRequest { Token = _settings.Token, Action = action, Text = text });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Saves the receipt of a finished or abandoned touch-screen signature in the background:
    /// takes the photo if the notice asks for one and a camera is set, composes the image, saves
    /// it, reports its path and completes the cashier popup. Takes ownership of the signature.
    /// </summary>
    internal void SaveSignature(CashierNoticeResponse notice, Bitmap signature, bool abandoned)
    {
        var camera = _settings.SecondaryDisplayCameraDeviceName;
        var compressionMode = string.IsNullOrWhiteSpace(notice.SignatureImageCompressionMode)
            ? _settings.SignatureImageCompressionMode
            : notice.SignatureImageCompressionMode;
        lock (_workSync)
        {
            _pendingSignatureWork = _pendingSignatureWork.ContinueWith(_ =>
            {
                try
                {
                    using (signature)
                    using (var photo = notice.SignaturePhotoEnabled ? _cameraCaptureService.CaptureBestPhoto(camera, PhotoDuration) : null)
                    {
                        var bytes = _signatureImageComposer.Compose(notice, signature, photo, abandoned, compressionMode, out var fileName);
                        _signatureSaved(_signatureImageService.Save(fileName, bytes));
                    }

                    _windowMonitorService.CompleteActiveMemberSignature();
                }
                catch
                {
                    // A failed save leaves the popup for the cashier; there is nowhere to report
                    // it on the customer screen.
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Runs on the UI thread. Stops the poll thread before the window goes, so no poll result is
    /// posted to a closed window.
    /// </summary>
    private void CloseWindow()
    {
        _pollStop?.Set();
        _pollThread?.Join();
        _pollStop?.Dispose();
        _pollStop = null;
        _pollThread = null;
        var form = _form;
        _form = null;
        _settingsKey = string.Empty;
        form?.Dispose();
    }

    private void PollLoop(ManualResetEvent stop, AppConfig settings)
    {
        var watchSignatures = !string.Equals(settings.SecondaryDisplaySignatureMode, "android", StringComparison.OrdinalIgnoreCase);
        while (!stop.WaitOne(PollInterval))
        {
            try
            {
                var matched = _windowMonitorService.TryCaptureBestPreview(out var bytes, out _);
                Post(form => form.ShowProjection(matched ? bytes : null));
                if (watchSignatures)
                {
                    var notice = _windowMonitorService.GetActiveMemberSignatureNotice();
                    Post(form => form.ShowMonitorSignatureNotice(notice.HasNotice && notice.RequiresSignature ? notice : null));
                }
            }
            catch
            {
                // Window enumeration can fail while windows come and go; the next poll retries.
            }
        }
    }

    /// <summary>
    /// Queues the action on the window's thread; it is dropped when no window is open or the
    /// window is closing.
    /// </summary>
    private void Post(Action<SecondaryDisplayForm> action)
    {
        var form = _form;
        if (form is null || form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }

        try
        {
            form.BeginInvoke(new Action(() =>
            {
                if (!form.IsDisposed)
                {
                    action(form);
                }
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }
}
