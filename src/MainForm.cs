/*
 * Runs the main window of a receiver that listens over HTTP, types received codes into the
 * foreground application, watches for cashier notices and drives a customer-facing second screen.
 * The constructor wires every service together once, and BuildRuntimePipeline creates the
 * replaceable trio of input writer, request processor and HTTP server, which is rebuilt when the
 * port or input mode changes or after a failed start. Startup runs after the window is first
 * shown: it optionally configures the network, starts the server and the cashier monitor, plays a
 * success or failure sound, then hides to the tray. Settings edits are saved first, applied next,
 * and rolled back (file, auto-start and runtime objects) if applying fails. Global hotkeys are
 * registered against the window handle and dispatched in WndProc, and closing hides to the tray
 * unless an exit was requested, in which case an asynchronous shutdown with a three-second
 * forced-exit fallback runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScanReceiver.Services;

namespace ScanReceiver;

public class MainForm : Form
{
    /// <summary>
    /// Windows posts this message to the registering window when a global hotkey fires, with the
    /// hotkey id in wParam.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Ids passed to RegisterHotKey; each must be unique for this window so WndProc can tell the
    /// gestures apart.
    /// </summary>
    private const int KeypadHotkeyId = 0x5151;
    private const int CouponHotkeyId = 0x5152;
    private const int CancelSignatureHotkeyId = 0x5153;
    /// <summary>
    /// Manual coupon hotkeys take consecutive ids upward from here, one per distinct gesture, so
    /// WndProc treats any id at or above this value as a manual coupon hotkey.
    /// </summary>
    private const int ManualCouponHotkeyStartId = 0x5200;
    /// <summary>
    /// Minimum client area enforced whenever the window is shown or loaded; it matches the designer
    /// size.
    /// </summary>
    private static readonly Size DefaultMainClientSize = new(780, 438);
    private readonly ConfigService _configService;
    private readonly LogService _logService;
    private readonly SoundService _soundService;
    private readonly NetworkInfoService _networkInfoService;
    private readonly PairingQrService _pairingQrService;
    private readonly StartupService _startupService;
    private readonly TrayService _trayService;
    private readonly NetworkEnvironmentService _networkEnvironmentService = new();
    private readonly WindowMonitorService _windowMonitorService;
    private readonly DisplayDeviceService _displayDeviceService;
    private readonly CameraCaptureService _cameraCaptureService;
    private readonly AudioOutputDeviceService _audioOutputDeviceService;
    private readonly SecondarySignatureImageComposer _secondarySignatureImageComposer;
    private readonly SecondaryDisplayService _secondaryDisplayService;
    private readonly AdMediaService _adMediaService;
    private readonly KeypadCommandService _keypadCommandService;
    private readonly SignatureCommandService _signatureCommandService;
    private readonly SignatureImageService _signatureImageService;
    private readonly CashierNoticeService _cashierNoticeService;
    private readonly CouponService _couponService;
    private readonly AppConfig _config;
    private readonly PersistencePaths _persistencePaths;
    private readonly System.Windows.Forms.Timer _recordsRefreshTimer;
    private readonly System.Windows.Forms.Timer _startupFailureSoundTimer;
    private readonly string _exePath;
    /// <summary>
    /// Last bounds seen while the window was in the normal state, used to put the window back where
    /// it was when it is restored from the tray.
    /// </summary>
    private Rectangle _lastNormalBounds;
    /// <summary>
    /// Owned by this form: it is disposed when replaced and when the form closes.
    /// </summary>
    private Bitmap? _pairingQrBitmap;
    /// <summary>
    /// These three are assigned in BuildRuntimePipeline, which the constructor calls, and are
    /// swapped out together when the runtime is rebuilt, so code must read the fields each time
    /// rather than keep a reference.
    /// </summary>
    private IInputWriter _writer = null!;
    private ApiRequestProcessor _processor = null!;
    private HttpServer _server = null!;
    /// <summary>
    /// Compact fingerprint of the recent-records list, used to skip rebuilding the list box when
    /// nothing visible has changed.
    /// </summary>
    private string _lastRecordsSignature = string.Empty;
    /// <summary>
    /// Guards CompleteStartupSequence so it runs only once.
    /// </summary>
    private bool _startupSequenceCompleted;
    /// <summary>
    /// True once the user or code has decided the process should really exit; while false, a user
    /// close only hides to the tray.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Makes BeginShutdownAndExit idempotent when Close is requested repeatedly.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Set on the UI thread after the cashier notice service has been disposed in the background;
    /// the next Close then proceeds instead of being cancelled.
    /// </summary>
    private bool _shutdownCleanupCompleted;
    /// <summary>
    /// Last parsed gestures, kept so they can be re-registered; the matching bool fields record
    /// whether RegisterHotKey actually succeeded, and only then is UnregisterHotKey called.
    /// </summary>
    private GlobalHotKeyGesture _keypadHotkey;
    private GlobalHotKeyGesture _couponReopenHotkey;
    private GlobalHotKeyGesture _cancelSignatureHotkey;
    private bool _keypadHotkeyRegistered;
    private bool _couponHotkeyRegistered;
    private bool _cancelSignatureHotkeyRegistered;
    /// <summary>
    /// At most one of the two startup sounds is ever played; each flag blocks the other path.
    /// </summary>
    private bool _startupSuccessSoundPlayed;
    private bool _startupFailureSoundPlayed;
    /// <summary>
    /// Current visibility of the recent-records list; F8 toggles it, and RefreshUi resets it from
    /// the config.
    /// </summary>
    private bool _scanResultsVisible;
    /// <summary>
    /// Maps each registered manual coupon hotkey id to the normalized gesture text used to look up
    /// campaigns when that id fires.
    /// </summary>
    private readonly Dictionary<int, string> _manualCouponHotkeys = new();
    private IContainer components = null!;
    private MenuStrip menuStrip1 = null!;
    private ToolStripMenuItem settingsMenuItem = null!;
    private ToolStripMenuItem windowMonitorMenuItem = null!;
    private ToolStripMenuItem adMediaMenuItem = null!;
    private ToolStripMenuItem couponMenuItem = null!;
    private Label statusLabel = null!;
    private Label addressLabel = null!;
    private TextBox tokenTextBox = null!;
    private TextBox portTextBox = null!;
    private ListBox recordsListBox = null!;
    private Button startButton = null!;
    private Button stopButton = null!;
    private Button testSoundButton = null!;
    private Button serviceConfigButton = null!;
    private PictureBox pairingQrPictureBox = null!;
    private Label pairingHintLabel = null!;
    private Label recentLabel = null!;
    private NotifyIcon trayNotifyIcon = null!;
    private GroupBox pairingGroupBox = null!;

    public MainForm()
    {
        InitializeComponent();
        // Uses the executable's own icon, keeping the designer icon if none can be extracted.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon;

        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // Every persistent file and folder below is resolved from the application base directory,
        // and the config is loaded first because later services take values from it.
        _persistencePaths = PersistencePaths.Resolve(baseDirectory);
        _configService = new ConfigService(_persistencePaths.ConfigPath);
        _config = _configService.LoadOrCreate();
        _logService = new LogService(
            _persistencePaths.LogPath,
            _config.RecordRetentionDays);
        _soundService = new SoundService();
        _networkInfoService = new NetworkInfoService();
        _pairingQrService = new PairingQrService();
        _startupService = new StartupService();
        _trayService = new TrayService(trayNotifyIcon);
        _windowMonitorService = new WindowMonitorService(new WindowTargetStore(_persistencePaths.WindowTargetsPath));
        _displayDeviceService = new DisplayDeviceService();
        _cameraCaptureService = new CameraCaptureService();
        _audioOutputDeviceService = new AudioOutputDeviceService();
        _secondarySignatureImageComposer = new SecondarySignatureImageComposer();
        _adMediaService = new AdMediaService(
            _persistencePaths.AdMediaDirectory,
            _persistencePaths.AdMediaManifestPath);
        _keypadCommandService = new KeypadCommandService();
        _signatureCommandService = new SignatureCommandService();
        _signatureImageService = new SignatureImageService(_persistencePaths.SignatureImageDirectory);
        _cashierNoticeService = new CashierNoticeService(_logService);
        _couponService = new CouponService(
            _persistencePaths.CouponStorePath,
            _persistencePaths.CouponAssetDirectory);
        // The processor is handed over through a lambda so that the second screen always reaches
        // the current processor, even after BuildRuntimePipeline replaces it.
        _secondaryDisplayService = new SecondaryDisplayService(
            _displayDeviceService,
            _cameraCaptureService,
            _audioOutputDeviceService,
            _secondarySignatureImageComposer,
            _adMediaService,
            _signatureImageService,
            _windowMonitorService,
            new ApiRequestProcessorProvider(() => _processor),
            path => _processor.LogSignatureImage(path));
        // Cashier notices fan out to the second screen and the coupon logic, and coupon notices
        // are shown on the second screen, so these handlers must exist before the monitor starts.
        _cashierNoticeService.NoticeDetected += HandleCashierNoticeDetected;
        _couponService.NoticePublished += (_, notice) =>
            _secondaryDisplayService.HandleCouponNotice(notice);
        // Pushes the loaded options into the services before anything is started.
        ApplyServiceOptions();
        _trayService.Initialize(
            HandleTrayShowRequested,
            HandleTrayStartRequested,
            HandleTrayStopRequested,
            HandleTrayExitRequested);
        _trayService.SetVisible(true);
        // Polls once per second while the server runs to refresh records and status and to restart
        // the cashier monitor if it has become unhealthy.
        _recordsRefreshTimer = new System.Windows.Forms.Timer
        {
            Interval = 1000
        };
        _recordsRefreshTimer.Tick += (_, _) => HandleRefreshTimerTick();
        // One-shot 30-second watchdog: if neither startup sound has played by then, the failure
        // sound is played.
        _startupFailureSoundTimer = new System.Windows.Forms.Timer
        {
            Interval = 30000
        };
        _startupFailureSoundTimer.Tick += (_, _) => HandleStartupFailureSoundTimerTick();
        _exePath = Application.ExecutablePath;
        _keypadHotkey = ParseHotKeyOrDefault(_config.KeyboardHotkey);
        _couponReopenHotkey = ParseHotKeyOrDefault(_config.CouponReopenHotkey);
        _cancelSignatureHotkey = ParseHotKeyOrDefault(_config.CancelSignatureHotkey);
        _scanResultsVisible = _config.ShowScanResultsOnHome;
        // Seeds the restore bounds with the designer bounds so restoring from the tray has a
        // usable size even if the window was never shown normally.
        _lastNormalBounds = Bounds;
        // Creates the server without starting it; listening begins in CompleteStartupSequence.
        BuildRuntimePipeline();
        // Runs after the pipeline exists because it may save the config.
        SyncAutoStartSetting();
        // Lets HandleMainFormKeyDown see F8 even when a child control has focus.
        KeyPreview = true;
        recordsListBox.DoubleClick += (_, _) => OpenSelectedSignatureRecord();
        recordsListBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                OpenSelectedSignatureRecord();
            }
        };

        Load += (_, _) =>
        {
            EnsureDefaultMainWindowSize();
            RefreshUi();
        };
        // BeginInvoke defers startup until the Shown event has finished, so the window is painted
        // before the network configuration, server start and message boxes run.
        Shown += (_, _) => BeginInvoke(new Action(CompleteStartupSequence));
        // RegisterHotKey is bound to a window handle, and WinForms can recreate the handle (for
        // example when ShowInTaskbar changes), so hotkeys are registered on every handle creation,
        // silently, and released on every handle destruction.
        HandleCreated += (_, _) => TryRegisterHotKeys(false);
        HandleDestroyed += (_, _) =>
        {
            UnregisterKeypadHotKey();
            UnregisterCouponHotKey();
            UnregisterCancelSignatureHotKey();
            UnregisterManualCouponHotKeys();
        };
        Resize += (_, _) => HandleResize();
        KeyDown += HandleMainFormKeyDown;
        // Three cases: a user close without exit permission only hides to the tray; an allowed
        // exit whose cleanup has not run is cancelled and handed to BeginShutdownAndExit, which
        // closes again later; otherwise (cleanup done, or a non-user close such as system
        // shutdown) the close proceeds after stopping the server.
        FormClosing += (_, e) =>
        {
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MinimizeToTrayFromClose();
            }
            else if (_allowExit && !_shutdownCleanupCompleted)
            {
                e.Cancel = true;
                BeginShutdownAndExit();
            }
            else
            {
                _trayService.SetVisible(false);
                StopServer();
            }
        };
        FormClosed += (_, _) =>
        {
            _recordsRefreshTimer.Dispose();
            _startupFailureSoundTimer.Dispose();
            ReplacePairingQrImage(null);
            // The shutdown path already disposes this service in the background; it is disposed
            // here only when that path did not run.
            if (!_shutdownCleanupCompleted)
            {
                _cashierNoticeService.Dispose();
            }
            _secondaryDisplayService.Dispose();
            _audioOutputDeviceService.Dispose();
        };
    }

    /// <summary>
    /// Startup order: optional network configuration, option refresh, start of the 30-second
    /// failure-sound watchdog, cashier monitor, HTTP server, success sound, then hiding to the tray
    /// only if both services are running.
    /// </summary>
    private void CompleteStartupSequence()
    {
        if (_startupSequenceCompleted)
        {
            return;
        }

        _startupSequenceCompleted = true;
        WriteRuntimeLog("startup-sequence", "begin");
        if (_config.AutoConfigureNetworkEnvironment)
        {
            // Silent mode: failures or a declined elevation prompt show no message during startup.
            TryConfigureNetworkEnvironment(_config, false);
        }

        ApplyServiceOptions();
        _startupFailureSoundTimer.Start();
        StartCashierNoticeServiceIfNeeded();
        StartServer();
        WriteRuntimeLog("startup-sequence", $"server={_server.IsRunning}|cashier={_cashierNoticeService.IsRunning}|healthy={_cashierNoticeService.IsHealthy}");
        TryPlayStartupSuccessSound();
        MinimizeToTrayAfterSuccessfulStartup();
    }

    /// <summary>
    /// Reloads everything shown on the main window from the in-memory config and regenerates the
    /// pairing QR code from the preferred host, port, token and machine name.
    /// </summary>
    private void RefreshUi()
    {
        tokenTextBox.Text = _config.Token;
        portTextBox.Text = _config.Port.ToString();

        var host = GetPreferredHost();
        addressLabel.Text = $"http://{host}:{_config.Port}";
        pairingHintLabel.Text = host == "127.0.0.1"
            ? "未检测到局域网地址，已回退到 127.0.0.1"
            : $"手机扫码后连接到 {host}:{_config.Port}";

        ReplacePairingQrImage(_pairingQrService.CreateBitmap(host, _config.Port, _config.Token, Environment.MachineName));
        _logService.SetRetentionDays(_config.RecordRetentionDays);
        _scanResultsVisible = _config.ShowScanResultsOnHome;
        ApplyScanResultsVisibility();
        UpdateStatusLabel();
        RefreshRecentRecords();
        ApplyServiceOptions();
    }

    /// <summary>
    /// Rebuilds the list only when the fingerprint changes; the fingerprint is the count plus the
    /// first record's time ticks, status and code, so with 5 records whose first is "ok" and "ABC"
    /// it reads "5:&lt;ticks&gt;:ok:ABC", and an empty list gives "0".
    /// </summary>
    private void RefreshRecentRecords()
    {
        IReadOnlyList<ScanRecord> recentRecords = _logService.Recent;
        string signature = recentRecords.Count == 0
            ? "0"
            : $"{recentRecords.Count}:{recentRecords[0].Time.Ticks}:{recentRecords[0].Status}:{recentRecords[0].Code}";
        if (signature == _lastRecordsSignature)
        {
            return;
        }

        // Snapshots the list before updating the control so the items added match the fingerprint
        // just computed.
        var items = recentRecords.ToArray();
        _lastRecordsSignature = signature;

        // BeginUpdate/EndUpdate suppress repainting during Clear and AddRange, and the finally
        // ensures drawing resumes even if adding fails.
        recordsListBox.BeginUpdate();
        try
        {
            recordsListBox.Items.Clear();
            recordsListBox.Items.AddRange(items.Select(record => new RecordListItem(record)).Cast<object>().ToArray());
        }
        finally
        {
            recordsListBox.EndUpdate();
        }
    }

    /// <summary>
    /// Stops itself once the server is no longer running; StartServer starts it again.
    /// </summary>
    private void HandleRefreshTimerTick()
    {
        EnsureMonitoringServicesRunning();
        RefreshRecentRecords();
        UpdateStatusLabel();

        if (!_server.IsRunning)
        {
            _recordsRefreshTimer.Stop();
        }
    }

    /// <summary>
    /// Double-click or Enter on a record opens its image, but only for "signature-saved" records,
    /// whose Code holds the saved image path, and only when that path has a supported image
    /// extension and still exists.
    /// </summary>
    private void OpenSelectedSignatureRecord()
    {
        if (recordsListBox.SelectedItem is not RecordListItem item)
        {
            return;
        }

        var record = item.Record;
        if (!string.Equals(record.Status, "signature-saved", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!SignatureImageService.IsSupportedImageFile(record.Code) || !File.Exists(record.Code))
        {
            return;
        }

        using var viewer = new SignatureImageViewerForm(record.Code);
        viewer.ShowDialog(this);
    }

    /// <summary>
    /// Fires once, 30 seconds after startup; if both services came up late it plays the success
    /// sound instead of the failure sound.
    /// </summary>
    private void HandleStartupFailureSoundTimerTick()
    {
        _startupFailureSoundTimer.Stop();
        if (_startupSuccessSoundPlayed || _startupFailureSoundPlayed)
        {
            return;
        }

        if (_server.IsRunning && _cashierNoticeService.IsRunning)
        {
            TryPlayStartupSuccessSound();
            return;
        }

        _startupFailureSoundPlayed = true;
        PlayStartupSound("服务启动失败.mp3");
    }

    /// <summary>
    /// Called after every start attempt; it plays the success sound only once both the server and
    /// the cashier monitor are running, and cancels the failure watchdog.
    /// </summary>
    private void TryPlayStartupSuccessSound()
    {
        if (_startupSuccessSoundPlayed || _startupFailureSoundPlayed)
        {
            return;
        }

        if (!_server.IsRunning || !_cashierNoticeService.IsRunning)
        {
            return;
        }

        _startupSuccessSoundPlayed = true;
        _startupFailureSoundTimer.Stop();
        PlayStartupSound("服务启动成功.mp3");
    }

    /// <summary>
    /// Sounds are looked up in the Assets folder next to the executable; if the exact file is
    /// missing, any name containing the success or failure word is mapped to the standard success
    /// or failure file there.
    /// </summary>
    private void PlayStartupSound(string fileName)
    {
        var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName);
        if (!File.Exists(filePath))
        {
            var assetDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            var normalizedFileName = fileName.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0
                ? "服务启动成功.mp3"
                : fileName.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "服务启动失败.mp3"
                    : fileName;
            filePath = Path.Combine(assetDirectory, normalizedFileName);
        }

        _soundService.PlayMp3File(filePath);
    }

    private void startButton_Click(object? sender, EventArgs e)
    {
        StartServer();
    }

    private void stopButton_Click(object? sender, EventArgs e)
    {
        StopServer();
    }

    private void testSoundButton_Click(object? sender, EventArgs e)
    {
        _soundService.PlayTest();
    }

    private void settingsMenuItem_Click(object? sender, EventArgs e)
    {
        OpenSettings();
    }

    private void windowMonitorMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new WindowMonitorForm(_windowMonitorService);
        form.ShowDialog(this);
    }

    private void adMediaMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new AdMediaForm(_adMediaService);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Campaigns edited in the dialog may change manual coupon hotkeys, so all hotkeys are
    /// re-registered after OK.
    /// </summary>
    private void couponMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new CouponCampaignForm(_couponService, _persistencePaths.CouponAssetDirectory);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            TryRegisterHotKeys(showError: true);
        }
    }

    private void serviceConfigButton_Click(object? sender, EventArgs e)
    {
        TryConfigureNetworkEnvironment(_config, true);
    }

    /// <summary>
    /// If the server already runs, this only makes sure the cashier monitor is up. Otherwise it
    /// starts the server, then the monitor and the refresh timer; any exception rebuilds the
    /// runtime, records the failure in the recent list and shows a translated reason.
    /// </summary>
    private void StartServer()
    {
        if (_server.IsRunning)
        {
            StartCashierNoticeServiceIfNeeded();
            UpdateStatusLabel();
            TryPlayStartupSuccessSound();
            return;
        }

        try
        {
            _server.Start();
            StartCashierNoticeServiceIfNeeded();
            _recordsRefreshTimer.Start();
            UpdateStatusLabel();
            TryPlayStartupSuccessSound();
        }
        catch (Exception exception)
        {
            ResetRuntimeAfterStartFailure();
            var startupFailureDescription = DescribeStartupFailure(exception);
            statusLabel.Text = "启动失败";
            _trayService.UpdateRunningState(false);
            RecordStartupFailure(_config.Port, exception);
            MessageBox.Show(
                this,
                $"无法启动接收服务。\r\n{startupFailureDescription}",
                "启动失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The timer is stopped first so a tick cannot restart the cashier monitor while services are
    /// being stopped.
    /// </summary>
    private void StopServer()
    {
        _recordsRefreshTimer.Stop();

        if (_server.IsRunning)
        {
            _server.Stop();
        }

        _cashierNoticeService.Stop();
        UpdateStatusLabel();
    }

    /// <summary>
    /// Options are pushed before every start so the monitor always runs with the current config; a
    /// healthy monitor is left alone, and one that is running but unhealthy is started again.
    /// </summary>
    private void StartCashierNoticeServiceIfNeeded()
    {
        ApplyServiceOptions();
        if (_cashierNoticeService.IsHealthy)
        {
            return;
        }

        WriteRuntimeLog("cashier-monitor-start", $"running={_cashierNoticeService.IsRunning}|healthy={_cashierNoticeService.IsHealthy}");
        _cashierNoticeService.Start();
        WriteRuntimeLog("cashier-monitor-started", $"running={_cashierNoticeService.IsRunning}|healthy={_cashierNoticeService.IsHealthy}");
    }

    /// <summary>
    /// Called from the timer tick, so failures are logged and recorded rather than thrown, which
    /// would otherwise surface on the UI thread every second.
    /// </summary>
    private void EnsureMonitoringServicesRunning()
    {
        if (!_server.IsRunning)
        {
            return;
        }

        try
        {
            StartCashierNoticeServiceIfNeeded();
        }
        catch (Exception exception)
        {
            WriteRuntimeLog("cashier-monitor-restart-failed", exception.GetType().Name + "|" + exception.Message);
            RecordStartupFailure(_config.Port, exception);
        }
    }

    /// <summary>
    /// Appends one tab-separated line (timestamp, status, message) to app-runtime.log under the
    /// local application data folder; CR and LF in the message are escaped so each entry stays on
    /// one line, and every error is swallowed.
    /// </summary>
    private static void WriteRuntimeLog(string status, string message)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScanReceiver",
                "logs",
                "app-runtime.log");
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{status}\t{(message ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n")}";
            // UTF8Encoding(false) writes no byte-order mark, so lines appended to an existing file
            // carry no stray marker.
            File.AppendAllLines(path, new[] { line }, new System.Text.UTF8Encoding(false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stopping the failed server is best-effort; any error is ignored because the objects are
    /// replaced next anyway.
    /// </summary>
    private void ResetRuntimeAfterStartFailure()
    {
        try
        {
            if (_server.IsRunning)
            {
                _server.Stop();
            }
        }
        catch
        {
        }

        // 启动失败时重建一套运行时对象，避免 HttpListener 已被释放后的 Stop 再次报错。
        BuildRuntimePipeline();
        UpdateStatusLabel();
    }

    /// <summary>
    /// The dialog edits a clone, so cancelling leaves the live config untouched; previousConfig is
    /// a second snapshot taken before applying, used for rollback.
    /// </summary>
    private void OpenSettings()
    {
        using var form = new SettingsForm(CloneConfig(_config), _soundService, _networkEnvironmentService, GetAvailableHosts(), _persistencePaths.CashierLogoPath);
        if (form.ShowDialog(this) != DialogResult.OK || form.ResultConfig is null)
        {
            return;
        }

        var previousConfig = CloneConfig(_config);

        try
        {
            ApplySavedSettings(previousConfig, form.ResultConfig);
            // RefreshUi runs on both success and failure so the window shows whichever config is
            // in effect after a possible rollback.
            RefreshUi();
        }
        catch (Exception exception)
        {
            RefreshUi();
            MessageBox.Show(
                this,
                $"无法保存设置。\r\n{exception.Message}",
                "保存失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Recreates the writer, processor and server from the current config; the new server is not
    /// started, so the tray is updated to its stopped state.
    /// </summary>
    private void BuildRuntimePipeline()
    {
        _writer = CreateWriter(_config.InputMode);
        _processor = new ApiRequestProcessor(_config, _writer, _logService, _soundService);
        // The server receives every shared service plus the new processor; only the processor and
        // writer are per-pipeline objects.
        _server = new HttpServer(
            BuildServerPrefixes(_config.Port),
            _processor,
            _windowMonitorService,
            _adMediaService,
            _keypadCommandService,
            _cashierNoticeService,
            _couponService,
            _signatureCommandService,
            _signatureImageService);
        _trayService.UpdateRunningState(_server.IsRunning);
    }

    /// <summary>
    /// Central place that pushes config values into the long-lived services; it is called at
    /// construction, startup, every start attempt, RefreshUi and settings changes, so services must
    /// accept repeated identical updates.
    /// </summary>
    private void ApplyServiceOptions()
    {
        // An empty logo name yields an empty path rather than the logo folder itself.
        var cashierLogoPath = string.IsNullOrWhiteSpace(_config.CashierLogoFileName)
            ? string.Empty
            : Path.Combine(_persistencePaths.CashierLogoPath, _config.CashierLogoFileName);
        _cashierNoticeService.UpdateOptions(
            _config.EnableCashierNoticePush,
            _config.EnableMemberSignature,
            _config.MemberConsumptionConfirmOnly,
            _config.TakePhotoDuringSignature,
            _config.SignatureImageCompressionMode,
            _config.LogCashierNotice,
            _config.ShopName,
            _config.CashierBlessings,
            cashierLogoPath);
        _couponService.UpdateDisplayTimeout(_config.CouponDisplayTimeoutSeconds);
        _signatureImageService.UpdateSaveDirectory(_config.SignatureSaveDirectory);
        _windowMonitorService.UpdateMemberSignatureOptions(
            _config.EnableMemberSignature,
            _config.MemberConsumptionConfirmOnly,
            _config.ShopName,
            _config.SignatureImageCompressionMode,
            _config.TakePhotoDuringSignature);
        _secondaryDisplayService.ApplyConfig(_config);
    }

    /// <summary>
    /// Handler for the cashier monitor: each notice goes first to the second screen, then to the
    /// coupon logic.
    /// </summary>
    private void HandleCashierNoticeDetected(object? sender, CashierNoticeResponse notice)
    {
        _secondaryDisplayService.HandleCashierNotice(notice);
        _couponService.HandleCashierNotice(notice);
    }

    private static IInputWriter CreateWriter(string inputMode)
    {
        return new ScanCodeInputWriter();
    }

    /// <summary>
    /// At launch the config follows the actual auto-start registration for this executable rather
    /// than the other way round; the change is saved and then copied into the live config, and
    /// errors are ignored.
    /// </summary>
    private void SyncAutoStartSetting()
    {
        try
        {
            var enabled = _startupService.IsEnabled(_exePath);
            if (_config.AutoStart != enabled)
            {
                var updatedConfig = CloneConfig(_config);
                updatedConfig.AutoStart = enabled;
                _configService.Save(updatedConfig);
                CopyConfigValues(updatedConfig, _config);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Normal-state bounds are recorded only while the window is visible, so a hidden window cannot
    /// overwrite them.
    /// </summary>
    private void HandleResize()
    {
        if (WindowState == FormWindowState.Normal && Visible)
        {
            _lastNormalBounds = Bounds;
        }

        HandleResizeToTray();
    }

    /// <summary>
    /// Minimizing hides to the tray only when MinimizeToTray is set; otherwise the window stays
    /// minimized on the taskbar.
    /// </summary>
    private void HandleResizeToTray()
    {
        if (WindowState != FormWindowState.Minimized || !_config.MinimizeToTray)
        {
            return;
        }

        CacheNormalBoundsBeforeHide();
        HideToTray();
    }

    private void HandleTrayShowRequested(object? sender, EventArgs e)
    {
        ShowClientWindowFromExternalLaunch();
    }

    /// <summary>
    /// Public so it can be called from outside this form. ShowInTaskbar is set before Show so the
    /// taskbar button comes back, the state is set to Normal before the saved bounds are applied,
    /// and the tray icon stays visible.
    /// </summary>
    public void ShowClientWindowFromExternalLaunch()
    {
        if (IsDisposed)
        {
            return;
        }

        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        RestoreMainWindowBounds();
        Activate();
        BringToFront();
        _trayService.SetVisible(true);
    }

    private void HandleTrayStartRequested(object? sender, EventArgs e)
    {
        StartServer();
    }

    private void HandleTrayStopRequested(object? sender, EventArgs e)
    {
        StopServer();
    }

    /// <summary>
    /// Marks the exit as allowed; the resulting FormClosing runs BeginShutdownAndExit.
    /// </summary>
    private void HandleTrayExitRequested(object? sender, EventArgs e)
    {
        _allowExit = true;
        Close();
    }

    /// <summary>
    /// Disables the window, hides the tray icon, releases hotkeys and stops the server
    /// synchronously, then disposes the cashier notice service on a background thread.
    /// </summary>
    private void BeginShutdownAndExit()
    {
        if (_exitRequested)
        {
            return;
        }

        _exitRequested = true;
        _allowExit = true;
        Enabled = false;
        _trayService.SetVisible(false);
        _recordsRefreshTimer.Stop();

        try
        {
            UnregisterKeypadHotKey();
            UnregisterCouponHotKey();
            UnregisterManualCouponHotKeys();
        }
        catch
        {
        }

        try
        {
            if (_server.IsRunning)
            {
                _server.Stop();
            }
        }
        catch
        {
        }

        // Fallback: if cleanup has not finished within 3 seconds, the process is ended with
        // Environment.Exit(0).
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
        {
            if (_shutdownCleanupCompleted)
            {
                return;
            }

            Environment.Exit(0);
        });

        // After disposal, control returns to the UI thread to set the cleanup flag and Close
        // again, which now takes the final branch of FormClosing; if marshalling fails,
        // Application.Exit is used instead.
        _ = Task.Run(() =>
        {
            try
            {
                _cashierNoticeService.Dispose();
            }
            catch
            {
            }
        }).ContinueWith(_ =>
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    _shutdownCleanupCompleted = true;
                    // Mono's Form ignores Close while the form is disabled.
                    Enabled = true;
                    Close();
                }));
            }
            catch
            {
                Application.Exit();
            }
        });
    }

    /// <summary>
    /// With tray mode off, a user close becomes a real exit.
    /// </summary>
    private void MinimizeToTrayFromClose()
    {
        if (!_config.MinimizeToTray)
        {
            _allowExit = true;
            Close();
            return;
        }

        CacheNormalBoundsBeforeHide();
        WindowState = FormWindowState.Minimized;
        HideToTray();
    }

    private void HideToTray()
    {
        ShowInTaskbar = false;
        _trayService.SetVisible(true);
        Hide();
    }

    /// <summary>
    /// Checked twice: once now and again when the posted call runs, since the state may change
    /// before the queued delegate executes.
    /// </summary>
    private void MinimizeToTrayAfterSuccessfulStartup()
    {
        if (!_config.MinimizeToTray || !_server.IsRunning || !_cashierNoticeService.IsRunning)
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            if (IsDisposed || !_config.MinimizeToTray || !_server.IsRunning || !_cashierNoticeService.IsRunning)
            {
                return;
            }

            CacheNormalBoundsBeforeHide();
            WindowState = FormWindowState.Minimized;
            HideToTray();
        }));
    }

    /// <summary>
    /// While minimized or maximized, Bounds does not describe the normal window, so RestoreBounds
    /// is used; a zero-sized result is ignored so an empty rectangle never replaces good bounds.
    /// </summary>
    private void CacheNormalBoundsBeforeHide()
    {
        var sourceBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (sourceBounds.Width > 0 && sourceBounds.Height > 0)
        {
            _lastNormalBounds = sourceBounds;
        }
    }

    private void RestoreMainWindowBounds()
    {
        if (_lastNormalBounds.Width > 0 && _lastNormalBounds.Height > 0)
        {
            Bounds = _lastNormalBounds;
        }

        EnsureDefaultMainWindowSize();
    }

    /// <summary>
    /// Example: a restored client area of 160×30 is smaller than 780×438, so it is reset to
    /// 780×438; an area at least as large in both dimensions is left alone.
    /// </summary>
    private void EnsureDefaultMainWindowSize()
    {
        // 隐藏启动后窗口会保留缩小状态的 Bounds；每次显示只补足默认可用区域。
        if (ClientSize.Width >= DefaultMainClientSize.Width
            && ClientSize.Height >= DefaultMainClientSize.Height)
        {
            return;
        }

        ClientSize = DefaultMainClientSize;
    }

    /// <summary>
    /// Three states: both services running, server only, or stopped. Start stays enabled until both
    /// run, so a partial start can be retried; Stop is enabled while either runs; the tray shows
    /// running only when both do.
    /// </summary>
    private void UpdateStatusLabel()
    {
        var running = _server.IsRunning && _cashierNoticeService.IsRunning;
        statusLabel.Text = running
            ? "正在监听"
            : _server.IsRunning
                ? "扫码监听中，收款监听未启动"
                : "已停止";
        startButton.Enabled = !running;
        stopButton.Enabled = _server.IsRunning || _cashierNoticeService.IsRunning;
        _trayService.UpdateRunningState(running);
    }

    private string GetPreferredHost()
    {
        return _networkInfoService.GetLanIPv4Addresses().FirstOrDefault() ?? "127.0.0.1";
    }

    /// <summary>
    /// Loopback always comes first in the list offered to settings and network configuration, and
    /// duplicates are removed case-insensitively.
    /// </summary>
    private IReadOnlyList<string> GetAvailableHosts()
    {
        return _networkInfoService.GetLanIPv4Addresses()
            .Prepend("127.0.0.1")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The new image is assigned before the old one is disposed, so the PictureBox never holds a
    /// disposed bitmap; passing null clears the box and disposes the current image.
    /// </summary>
    private void ReplacePairingQrImage(Bitmap? nextImage)
    {
        var currentImage = _pairingQrBitmap;
        _pairingQrBitmap = nextImage;
        pairingQrPictureBox.Image = nextImage;
        currentImage?.Dispose();
    }

    /// <summary>
    /// Decisions are taken from the old and new configs before anything changes; the new config is
    /// saved first, then auto-start, network setup and runtime are applied. Any failure restores
    /// the saved file and auto-start state and rethrows, combining both messages if the rollback
    /// itself fails.
    /// </summary>
    private void ApplySavedSettings(AppConfig previousConfig, AppConfig nextConfig)
    {
        var shouldRebuildRuntime = RequiresRuntimeRebuild(previousConfig, nextConfig);
        var (updatedAutoStart, previousAutoStartEnabled) = DetermineAutoStartUpdate(previousConfig, nextConfig, () => _startupService.IsEnabled(_exePath));

        _configService.Save(nextConfig);

        try
        {
            if (updatedAutoStart)
            {
                SetAutoStartState(nextConfig.AutoStart);
            }

            if (ShouldApplyNetworkEnvironment(previousConfig, nextConfig) && nextConfig.AutoConfigureNetworkEnvironment)
            {
                TryConfigureNetworkEnvironment(nextConfig, true);
            }

            ApplyConfigToRuntime(previousConfig, nextConfig, shouldRebuildRuntime);
        }
        catch (Exception exception)
        {
            var rollbackFailure = RestorePersistedSettings(previousConfig, updatedAutoStart, previousAutoStartEnabled);
            if (rollbackFailure is not null)
            {
                throw new InvalidOperationException($"{exception.Message}\r\n回滚设置失败：{rollbackFailure.Message}", exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Skips elevation when the port and host list are already configured; otherwise it launches
    /// the elevated configuration. Every error is caught, and messages appear only when
    /// showFeedback is true.
    /// </summary>
    private void TryConfigureNetworkEnvironment(AppConfig config, bool showFeedback)
    {
        try
        {
            var availableHosts = GetAvailableHosts();
            if (_networkEnvironmentService.IsConfigured(config.Port, availableHosts))
            {
                if (showFeedback)
                {
                    MessageBox.Show(this,
                        "网络和防火墙配置已满足要求，无需再次申请管理员权限。",
                        "网络环境",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return;
            }

            _networkEnvironmentService.ExecuteElevated(config.Port, availableHosts);
            if (showFeedback)
            {
                MessageBox.Show(this,
                    "已发起管理员网络环境配置命令。",
                    "网络环境",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            if (showFeedback)
            {
                MessageBox.Show(this,
                    "已取消管理员授权，网络环境未更新。",
                    "网络环境",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch (Exception exception)
        {
            if (showFeedback)
            {
                MessageBox.Show(this,
                    $"无法执行网络环境配置。\r\n{exception.Message}",
                    "网络环境",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Returns whether the startup registration must change and what it was before. Example: old
    /// false, new true, registration currently false gives (true, false), so it is enabled and
    /// rollback disables it; if the registration is already true the result is (false, true). When
    /// the config value did not change, the registration is not queried at all.
    /// </summary>
    private static (bool updatedAutoStart, bool previousAutoStartEnabled) DetermineAutoStartUpdate(
        AppConfig previousConfig,
        AppConfig nextConfig,
        Func<bool> getCurrentAutoStartState)
    {
        if (previousConfig.AutoStart == nextConfig.AutoStart)
        {
            return (false, previousConfig.AutoStart);
        }

        var currentAutoStartState = getCurrentAutoStartState();
        return (currentAutoStartState != nextConfig.AutoStart, currentAutoStartState);
    }

    /// <summary>
    /// Without a rebuild, new values are copied into the existing config instance, since _config is
    /// readonly, and then pushed to the services. With a rebuild, the old server is stopped, a new
    /// pipeline is built from the new config and started, and on failure the old objects and config
    /// are put back and the old server is restarted if it had been running.
    /// </summary>
    private void ApplyConfigToRuntime(AppConfig previousConfig, AppConfig nextConfig, bool shouldRebuildRuntime)
    {
        if (!shouldRebuildRuntime)
        {
            CopyConfigValues(nextConfig, _config);
            _logService.SetRetentionDays(_config.RecordRetentionDays);
            _scanResultsVisible = _config.ShowScanResultsOnHome;
            ApplyScanResultsVisibility();
            ApplyServiceOptions();
            TryRegisterHotKeys(showError: true);
            UpdateStatusLabel();
            return;
        }

        var wasRunning = _server.IsRunning;
        var previousWriter = _writer;
        var previousProcessor = _processor;
        var previousServer = _server;

        // The refresh timer is stopped so its tick cannot touch a server that is being swapped.
        _recordsRefreshTimer.Stop();
        if (wasRunning)
        {
            previousServer.Stop();
        }

        try
        {
            CopyConfigValues(nextConfig, _config);
            _logService.SetRetentionDays(_config.RecordRetentionDays);
            _scanResultsVisible = _config.ShowScanResultsOnHome;
            ApplyScanResultsVisibility();
            ApplyServiceOptions();
            BuildRuntimePipeline();

            // The new server is started if the old one was running, or at any time after startup
            // has finished, so a rebuild after startup always tries to leave the receiver
            // listening.
            if (wasRunning || _startupSequenceCompleted)
            {
                _server.Start();
                _recordsRefreshTimer.Start();
            }

            TryRegisterHotKeys(showError: true);
            UpdateStatusLabel();
        }
        catch (Exception exception)
        {
            // The half-started new server is stopped before the previous objects are put back.
            try
            {
                if (_server.IsRunning)
                {
                    _server.Stop();
                }
            }
            catch
            {
            }

            _writer = previousWriter;
            _processor = previousProcessor;
            _server = previousServer;
            CopyConfigValues(previousConfig, _config);
            ApplyServiceOptions();

            Exception? restoreFailure = null;
            if (wasRunning)
            {
                try
                {
                    previousServer.Start();
                    _recordsRefreshTimer.Start();
                }
                catch (Exception startException)
                {
                    restoreFailure = startException;
                }
            }

            UpdateStatusLabel();
            // The failure is recorded under the port that was attempted, not the restored one.
            RecordStartupFailure(nextConfig.Port, exception);
            var startupFailureDescription = DescribeStartupFailure(exception);
            if (restoreFailure is not null)
            {
                throw new InvalidOperationException(
                    $"{startupFailureDescription}\r\n恢复原有监听失败：{DescribeStartupFailure(restoreFailure)}",
                    exception);
            }

            throw new InvalidOperationException(startupFailureDescription, exception);
        }
    }

    /// <summary>
    /// Tries every rollback step even when an earlier one fails, and merges the messages into one
    /// exception; returns null when everything was restored.
    /// </summary>
    private Exception? RestorePersistedSettings(
        AppConfig previousConfig,
        bool shouldRestoreAutoStart,
        bool previousAutoStartEnabled)
    {
        Exception? rollbackFailure = null;

        if (shouldRestoreAutoStart)
        {
            try
            {
                SetAutoStartState(previousAutoStartEnabled);
            }
            catch (Exception exception)
            {
                rollbackFailure = exception;
            }
        }

        try
        {
            _configService.Save(previousConfig);
        }
        catch (Exception exception)
        {
            rollbackFailure = rollbackFailure is null
                ? exception
                : new InvalidOperationException(rollbackFailure.Message + "\r\n" + exception.Message, exception);
        }

        return rollbackFailure;
    }

    /// <summary>
    /// Reads the registration back after writing it and throws if it did not take effect, so
    /// callers can roll back.
    /// </summary>
    private void SetAutoStartState(bool enabled)
    {
        _startupService.SetEnabled(enabled, _exePath);
        if (_startupService.IsEnabled(_exePath) != enabled)
        {
            throw new InvalidOperationException("未能更新当前可执行文件的开机启动状态。");
        }
    }

    /// <summary>
    /// Adds a "startup-failed" entry to the recent list with the port, the translated reason and
    /// the raw exception; logging errors are swallowed so reporting a failure cannot raise another
    /// one.
    /// </summary>
    private void RecordStartupFailure(int port, Exception exception)
    {
        try
        {
            var message = DescribeStartupFailure(exception) + " | " + exception.GetType().Name + ": " + exception.Message;
            _logService.Add(new ScanRecord
            {
                Status = "startup-failed",
                Format = "system",
                DeviceName = Environment.MachineName,
                Code = $"port={port} {message}"
            });
            RefreshRecentRecords();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The "+" host makes HttpListener accept the port on every host name and address; this
    /// requires administrator rights or a URL ACL, which is what the network configuration step
    /// provides.
    /// </summary>
    private IEnumerable<string> BuildServerPrefixes(int port)
    {
        yield return $"http://+:{port}/";
    }

    /// <summary>
    /// Only the port and input mode need a new pipeline. Example: changing the port from 18765 to
    /// 18766 rebuilds, while changing only the token does not.
    /// </summary>
    private static bool RequiresRuntimeRebuild(AppConfig currentConfig, AppConfig nextConfig)
    {
        return currentConfig.Port != nextConfig.Port ||
               !string.Equals(currentConfig.InputMode, nextConfig.InputMode, StringComparison.Ordinal);
    }

    /// <summary>
    /// Network setup is re-run when the port changes or the auto-configure switch is toggled, and
    /// ApplySavedSettings runs it only when the new config has the switch enabled.
    /// </summary>
    private static bool ShouldApplyNetworkEnvironment(AppConfig currentConfig, AppConfig nextConfig)
    {
        return currentConfig.Port != nextConfig.Port ||
               currentConfig.AutoConfigureNetworkEnvironment != nextConfig.AutoConfigureNetworkEnvironment;
    }

    /// <summary>
    /// All hotkeys are unregistered first so the fixed ids can be registered again without
    /// conflicting with themselves. Registration proceeds in the order keypad, coupon reopen,
    /// cancel signature, manual coupons, and the &amp;&amp; chain stops at the first failure.
    /// </summary>
    private bool TryRegisterHotKeys(bool showError)
    {
        UnregisterKeypadHotKey();
        UnregisterCouponHotKey();
        UnregisterCancelSignatureHotKey();
        UnregisterManualCouponHotKeys();

        // Before a handle exists nothing can be registered, and the HandleCreated handler retries
        // later.
        if (!IsHandleCreated || string.IsNullOrWhiteSpace(_config.KeyboardHotkey))
        {
            return TryRegisterCouponHotKey(showError)
                && TryRegisterCancelSignatureHotKey(showError)
                && TryRegisterManualCouponHotKeys(showError);
        }

        _keypadHotkey = ParseHotKeyOrDefault(_config.KeyboardHotkey);
        if (_keypadHotkey.Key == Keys.None)
        {
            return TryRegisterCouponHotKey(showError)
                && TryRegisterCancelSignatureHotKey(showError)
                && TryRegisterManualCouponHotKeys(showError);
        }

        if (NativeMethods.RegisterHotKey(Handle, KeypadHotkeyId, _keypadHotkey.Modifiers, (uint)_keypadHotkey.Key))
        {
            _keypadHotkeyRegistered = true;
            return TryRegisterCouponHotKey(showError)
                && TryRegisterCancelSignatureHotKey(showError)
                && TryRegisterManualCouponHotKeys(showError);
        }

        if (showError)
        {
            MessageBox.Show(this, "密码键盘快捷键注册失败，可能已被其他程序占用。", "快捷键冲突", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return false;
    }

    /// <summary>
    /// An empty setting or a gesture without a key counts as success with nothing registered; only
    /// a refused registration returns false.
    /// </summary>
    private bool TryRegisterCouponHotKey(bool showError)
    {
        if (!IsHandleCreated || string.IsNullOrWhiteSpace(_config.CouponReopenHotkey))
        {
            return true;
        }

        _couponReopenHotkey = ParseHotKeyOrDefault(_config.CouponReopenHotkey);
        if (_couponReopenHotkey.Key == Keys.None)
        {
            return true;
        }

        if (NativeMethods.RegisterHotKey(Handle, CouponHotkeyId, _couponReopenHotkey.Modifiers, (uint)_couponReopenHotkey.Key))
        {
            _couponHotkeyRegistered = true;
            return true;
        }

        if (showError)
        {
            MessageBox.Show(this, "重新弹出领券页快捷键注册失败。", "快捷键冲突", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return false;
    }

    private bool TryRegisterCancelSignatureHotKey(bool showError)
    {
        if (!IsHandleCreated || string.IsNullOrWhiteSpace(_config.CancelSignatureHotkey))
        {
            return true;
        }

        _cancelSignatureHotkey = ParseHotKeyOrDefault(_config.CancelSignatureHotkey);
        if (_cancelSignatureHotkey.Key == Keys.None)
        {
            return true;
        }

        if (NativeMethods.RegisterHotKey(Handle, CancelSignatureHotkeyId, _cancelSignatureHotkey.Modifiers, (uint)_cancelSignatureHotkey.Key))
        {
            _cancelSignatureHotkeyRegistered = true;
            return true;
        }

        if (showError)
        {
            MessageBox.Show(this, "取消本次签名快捷键注册失败，可能已被其他程序占用。", "快捷键冲突", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return false;
    }

    /// <summary>
    /// Texts are trimmed and de-duplicated case-insensitively, so two manual campaigns sharing
    /// "Ctrl+F1" and "ctrl+f1" get a single registration at id 0x5200 and the next distinct gesture
    /// gets 0x5201. An id is recorded only after it registers successfully, so unregistering
    /// touches only real registrations.
    /// </summary>
    private bool TryRegisterManualCouponHotKeys(bool showError)
    {
        if (!IsHandleCreated)
        {
            return true;
        }

        var texts = _couponService.GetCampaigns()
            .Where(campaign => string.Equals(campaign.DispatchMode, "manual", StringComparison.OrdinalIgnoreCase) &&
                               !string.IsNullOrWhiteSpace(campaign.ManualHotkey))
            .Select(campaign => campaign.ManualHotkey.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var nextId = ManualCouponHotkeyStartId;
        foreach (var text in texts)
        {
            if (!GlobalHotKeyGesture.TryParse(text, out var gesture, out var message))
            {
                if (showError)
                {
                    MessageBox.Show(this, $"手动发券快捷键无效：{text}\r\n{message}", "快捷键无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Stops at the first invalid or refused gesture; gestures already registered stay
                // recorded and are released on the next call.
                return false;
            }

            if (gesture.Key == Keys.None)
            {
                continue;
            }

            if (!NativeMethods.RegisterHotKey(Handle, nextId, gesture.Modifiers, (uint)gesture.Key))
            {
                if (showError)
                {
                    MessageBox.Show(this, $"手动发券快捷键注册失败：{text}", "快捷键冲突", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                return false;
            }

            // The normalized display text, not the raw setting, is stored so that the lookup in
            // HandleManualCouponHotKey uses one canonical form.
            _manualCouponHotkeys[nextId] = gesture.ToDisplayString();
            nextId++;
        }

        return true;
    }

    private void UnregisterKeypadHotKey()
    {
        if (!_keypadHotkeyRegistered || !IsHandleCreated)
        {
            return;
        }

        NativeMethods.UnregisterHotKey(Handle, KeypadHotkeyId);
        _keypadHotkeyRegistered = false;
    }

    private void UnregisterCouponHotKey()
    {
        if (!_couponHotkeyRegistered || !IsHandleCreated)
        {
            return;
        }

        NativeMethods.UnregisterHotKey(Handle, CouponHotkeyId);
        _couponHotkeyRegistered = false;
    }

    private void UnregisterCancelSignatureHotKey()
    {
        if (!_cancelSignatureHotkeyRegistered || !IsHandleCreated)
        {
            return;
        }

        NativeMethods.UnregisterHotKey(Handle, CancelSignatureHotkeyId);
        _cancelSignatureHotkeyRegistered = false;
    }

    /// <summary>
    /// Keys are copied to an array before the loop so the dictionary can be cleared afterwards.
    /// </summary>
    private void UnregisterManualCouponHotKeys()
    {
        if (!IsHandleCreated || _manualCouponHotkeys.Count == 0)
        {
            return;
        }

        foreach (var id in _manualCouponHotkeys.Keys.ToArray())
        {
            NativeMethods.UnregisterHotKey(Handle, id);
        }

        _manualCouponHotkeys.Clear();
    }

    /// <summary>
    /// Returns the default gesture when parsing fails; callers treat a Key of Keys.None as "no
    /// hotkey".
    /// </summary>
    private static GlobalHotKeyGesture ParseHotKeyOrDefault(string? text)
    {
        return GlobalHotKeyGesture.TryParse(text, out var gesture, out _)
            ? gesture
            : default;
    }

    /// <summary>
    /// Both copy helpers must list every AppConfig property; a property left out here is lost when
    /// settings are edited and is not restored on rollback.
    /// </summary>
    private static AppConfig CloneConfig(AppConfig source)
    {
        return new AppConfig
        {
            Port = source.Port,
            Token = source.Token,
            InputMode = source.InputMode,
            AppendKey = source.AppendKey,
            SuccessSound = source.SuccessSound,
            AutoStart = source.AutoStart,
            MinimizeToTray = source.MinimizeToTray,
            AutoConfigureNetworkEnvironment = source.AutoConfigureNetworkEnvironment,
            ShowScanResultsOnHome = source.ShowScanResultsOnHome,
            EnableCashierNoticePush = source.EnableCashierNoticePush,
            EnableMemberSignature = source.EnableMemberSignature,
            MemberConsumptionConfirmOnly = source.MemberConsumptionConfirmOnly,
            TakePhotoDuringSignature = source.TakePhotoDuringSignature,
            LogCashierNotice = source.LogCashierNotice,
            ShopName = source.ShopName,
            CashierBlessings = source.CashierBlessings,
            CashierLogoFileName = source.CashierLogoFileName,
            CouponDisplayTimeoutSeconds = source.CouponDisplayTimeoutSeconds,
            CouponReopenHotkey = source.CouponReopenHotkey,
            CancelSignatureHotkey = source.CancelSignatureHotkey,
            SignatureSaveDirectory = source.SignatureSaveDirectory,
            SignatureImageCompressionMode = source.SignatureImageCompressionMode,
            SecondaryDisplayEnabled = source.SecondaryDisplayEnabled,
            SecondaryDisplayDeviceName = source.SecondaryDisplayDeviceName,
            SecondaryDisplayFullScreen = source.SecondaryDisplayFullScreen,
            SecondaryDisplayEnableKeyboard = source.SecondaryDisplayEnableKeyboard,
            SecondaryDisplayAudioDeviceName = source.SecondaryDisplayAudioDeviceName,
            SecondaryDisplayMuteVideo = source.SecondaryDisplayMuteVideo,
            SecondaryDisplayVideoVolume = source.SecondaryDisplayVideoVolume,
            SecondaryDisplayAdIntervalSeconds = source.SecondaryDisplayAdIntervalSeconds,
            SecondaryDisplayAdFillScreen = source.SecondaryDisplayAdFillScreen,
            SecondaryDisplayKeypadMode = source.SecondaryDisplayKeypadMode,
            SecondaryDisplayKeypadAutoHideSeconds = source.SecondaryDisplayKeypadAutoHideSeconds,
            SecondaryDisplayCameraDeviceName = source.SecondaryDisplayCameraDeviceName,
            SecondaryDisplaySignatureWaitMinutes = source.SecondaryDisplaySignatureWaitMinutes,
            SecondaryDisplaySignatureMode = source.SecondaryDisplaySignatureMode,
            SecondaryDisplayConfirmConsumptionWithoutTouch = source.SecondaryDisplayConfirmConsumptionWithoutTouch,
            RecordRetentionDays = source.RecordRetentionDays,
            KeyboardHotkey = source.KeyboardHotkey
        };
    }

    private static void CopyConfigValues(AppConfig source, AppConfig target)
    {
        target.Port = source.Port;
        target.Token = source.Token;
        target.InputMode = source.InputMode;
        target.AppendKey = source.AppendKey;
        target.SuccessSound = source.SuccessSound;
        target.AutoStart = source.AutoStart;
        target.MinimizeToTray = source.MinimizeToTray;
        target.AutoConfigureNetworkEnvironment = source.AutoConfigureNetworkEnvironment;
        target.ShowScanResultsOnHome = source.ShowScanResultsOnHome;
        target.EnableCashierNoticePush = source.EnableCashierNoticePush;
        target.EnableMemberSignature = source.EnableMemberSignature;
        target.MemberConsumptionConfirmOnly = source.MemberConsumptionConfirmOnly;
        target.TakePhotoDuringSignature = source.TakePhotoDuringSignature;
        target.LogCashierNotice = source.LogCashierNotice;
        target.ShopName = source.ShopName;
        target.CashierBlessings = source.CashierBlessings;
        target.CashierLogoFileName = source.CashierLogoFileName;
        target.CouponDisplayTimeoutSeconds = source.CouponDisplayTimeoutSeconds;
        target.CouponReopenHotkey = source.CouponReopenHotkey;
        target.CancelSignatureHotkey = source.CancelSignatureHotkey;
        target.SignatureSaveDirectory = source.SignatureSaveDirectory;
        target.SignatureImageCompressionMode = source.SignatureImageCompressionMode;
        target.SecondaryDisplayEnabled = source.SecondaryDisplayEnabled;
        target.SecondaryDisplayDeviceName = source.SecondaryDisplayDeviceName;
        target.SecondaryDisplayFullScreen = source.SecondaryDisplayFullScreen;
        target.SecondaryDisplayEnableKeyboard = source.SecondaryDisplayEnableKeyboard;
        target.SecondaryDisplayAudioDeviceName = source.SecondaryDisplayAudioDeviceName;
        target.SecondaryDisplayMuteVideo = source.SecondaryDisplayMuteVideo;
        target.SecondaryDisplayVideoVolume = source.SecondaryDisplayVideoVolume;
        target.SecondaryDisplayAdIntervalSeconds = source.SecondaryDisplayAdIntervalSeconds;
        target.SecondaryDisplayAdFillScreen = source.SecondaryDisplayAdFillScreen;
        target.SecondaryDisplayKeypadMode = source.SecondaryDisplayKeypadMode;
        target.SecondaryDisplayKeypadAutoHideSeconds = source.SecondaryDisplayKeypadAutoHideSeconds;
        target.SecondaryDisplayCameraDeviceName = source.SecondaryDisplayCameraDeviceName;
        target.SecondaryDisplaySignatureWaitMinutes = source.SecondaryDisplaySignatureWaitMinutes;
        target.SecondaryDisplaySignatureMode = source.SecondaryDisplaySignatureMode;
        target.SecondaryDisplayConfirmConsumptionWithoutTouch = source.SecondaryDisplayConfirmConsumptionWithoutTouch;
        target.RecordRetentionDays = source.RecordRetentionDays;
        target.KeyboardHotkey = source.KeyboardHotkey;
    }

    /// <summary>
    /// F8 with no modifiers toggles the recent-records list for this session only; RefreshUi resets
    /// it from ShowScanResultsOnHome.
    /// </summary>
    private void HandleMainFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.F8 || e.Modifiers != Keys.None)
        {
            return;
        }

        _scanResultsVisible = !_scanResultsVisible;
        ApplyScanResultsVisibility();
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    private void ApplyScanResultsVisibility()
    {
        recordsListBox.Visible = _scanResultsVisible;
        recentLabel.Visible = _scanResultsVisible;
    }

    /// <summary>
    /// Looks up the campaigns bound to the gesture that fired: none does nothing, exactly one is
    /// published at once, and several open a small modal chooser, publishing only when OK is
    /// pressed with a campaign selected.
    /// </summary>
    private void HandleManualCouponHotKey(int hotkeyId)
    {
        if (!_manualCouponHotkeys.TryGetValue(hotkeyId, out var gestureText))
        {
            return;
        }

        var campaigns = _couponService.GetManualCampaigns(gestureText);
        if (campaigns.Count == 0)
        {
            return;
        }

        if (campaigns.Count == 1)
        {
            _couponService.PublishManualCampaign(campaigns[0].Id);
            return;
        }

        using var form = new Form
        {
            Text = "选择发券活动",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(360, 300)
        };
        var hint = new Label
        {
            Left = 12,
            Top = 12,
            Width = 330,
            Text = $"快捷键 {gestureText} 对应多个活动，请选择一个后发券。"
        };
        // Binding to a copy of the list keeps the chooser independent of the service's collection;
        // DisplayMember shows each campaign's Name.
        var listBox = new ListBox
        {
            Left = 12,
            Top = 40,
            Width = 330,
            Height = 190,
            DisplayMember = nameof(ScanReceiver.Models.CouponCampaign.Name),
            AccessibleName = "活动列表",
            TabIndex = 0,
            DataSource = campaigns.ToList()
        };
        var okButton = new Button
        {
            Text = "确定",
            Left = 176,
            Top = 244,
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.OK,
            TabIndex = 1
        };
        var cancelButton = new Button
        {
            Text = "取消",
            Left = 262,
            Top = 244,
            Width = 80,
            Height = 28,
            DialogResult = DialogResult.Cancel,
            TabIndex = 2
        };
        form.Controls.Add(hint);
        form.Controls.Add(listBox);
        form.Controls.Add(okButton);
        form.Controls.Add(cancelButton);
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;
        if (form.ShowDialog(this) == DialogResult.OK && listBox.SelectedItem is ScanReceiver.Models.CouponCampaign campaign)
        {
            _couponService.PublishManualCampaign(campaign.Id);
        }
    }

    /// <summary>
    /// Dispatches WM_HOTKEY by the id in wParam and then always passes the message on to the base
    /// handler.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == KeypadHotkeyId)
        {
            _keypadCommandService.RequestOpen();
            _secondaryDisplayService.ToggleKeypad();
        }
        else if (m.Msg == WmHotkey && m.WParam.ToInt32() == CouponHotkeyId)
        {
            _couponService.RequestRedisplayLatest();
        }
        else if (m.Msg == WmHotkey && m.WParam.ToInt32() == CancelSignatureHotkeyId)
        {
            _signatureCommandService.RequestCancel();
            _cashierNoticeService.DiscardCurrentNotice();
            _windowMonitorService.CancelActiveMemberSignature();
            _secondaryDisplayService.CancelSignature();
        }
        else if (m.Msg == WmHotkey && m.WParam.ToInt32() >= ManualCouponHotkeyStartId)
        {
            HandleManualCouponHotKey(m.WParam.ToInt32());
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Unwraps InvalidOperationException layers, such as the ones added by ApplyConfigToRuntime, to
    /// reach the root cause, then maps it to a user message: HttpListenerException 5 (access
    /// denied) suggests admin rights or network configuration, 32 or 183 suggests the port is in
    /// use, argument or URI errors suggest an invalid port, and remaining cases are matched on
    /// message text before falling back to a generic hint.
    /// </summary>
    private static string DescribeStartupFailure(Exception ex)
    {
        var current = ex;
        while (current.InnerException is not null && current is InvalidOperationException)
        {
            current = current.InnerException;
        }

        if (current is System.Net.HttpListenerException httpEx)
        {
            if (httpEx.ErrorCode == 5)
            {
                return "系统拒绝监听当前地址。请尝试以管理员身份运行，或先在软件设置中执行网络环境配置（URL ACL 和防火墙）。";
            }

            if (httpEx.ErrorCode == 32 || httpEx.ErrorCode == 183)
            {
                return "该端口可能已被其他程序占用。请更换端口或先停止占用该端口的程序。";
            }
        }

        if (current is ArgumentException || current is System.UriFormatException)
        {
            return "端口无效，请在软件设置中填写 1 到 65535 之间的端口号。";
        }

        var message = current.Message ?? string.Empty;
        if (message.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "系统拒绝监听当前地址。请尝试以管理员身份运行，或先在软件设置中执行网络环境配置（URL ACL 和防火墙）。";
        }

        if (message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0 ||
            message.IndexOf("占用", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "该端口可能已被其他程序占用。请更换端口或先停止占用该端口的程序。";
        }

        return "启动接收服务失败，请检查端口配置、系统权限或防火墙状态后重试。";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// ListBox displays items through ToString, so each entry shows as "HH:mm:ss [status] code"
    /// while still carrying the full record for the double-click handler.
    /// </summary>
    private sealed class RecordListItem
    {
        public RecordListItem(ScanRecord record)
        {
            Record = record;
        }

        public ScanRecord Record { get; }

        public override string ToString()
        {
            return $"{Record.Time:HH:mm:ss} [{Record.Status}] {Record.Code}";
        }
    }

    /// <summary>
    /// Builds the fixed-size, non-maximizable layout: connection details and buttons on the left,
    /// the recent list below them, and the pairing QR code, hint and service configuration button
    /// grouped on the right. The tray icon starts hidden and is shown by TrayService from the
    /// constructor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        menuStrip1 = new MenuStrip();
        settingsMenuItem = new ToolStripMenuItem();
        windowMonitorMenuItem = new ToolStripMenuItem();
        adMediaMenuItem = new ToolStripMenuItem();
        couponMenuItem = new ToolStripMenuItem();
        statusLabel = new Label();
        addressLabel = new Label();
        tokenTextBox = new TextBox();
        portTextBox = new TextBox();
        recordsListBox = new ListBox();
        startButton = new Button();
        stopButton = new Button();
        testSoundButton = new Button();
        serviceConfigButton = new Button();
        pairingQrPictureBox = new PictureBox();
        pairingHintLabel = new Label();
        recentLabel = new Label();
        trayNotifyIcon = new NotifyIcon(components);
        pairingGroupBox = new GroupBox();
        var tokenLabel = new Label();
        var portLabel = new Label();
        var addressCaptionLabel = new Label();
        menuStrip1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pairingQrPictureBox).BeginInit();
        pairingGroupBox.SuspendLayout();
        SuspendLayout();
        // 
        // menuStrip1
        // 
        menuStrip1.Items.AddRange(new ToolStripItem[] { settingsMenuItem, windowMonitorMenuItem, adMediaMenuItem, couponMenuItem });
        menuStrip1.Location = new Point(0, 0);
        menuStrip1.Name = "menuStrip1";
        menuStrip1.Size = new Size(780, 25);
        menuStrip1.TabIndex = 0;
        menuStrip1.TabStop = true;
        menuStrip1.Text = "menuStrip1";
        menuStrip1.AccessibleName = "主菜单";
        // 
        // settingsMenuItem
        // 
        settingsMenuItem.Name = "settingsMenuItem";
        settingsMenuItem.Size = new Size(97, 21);
        settingsMenuItem.Text = "软件设置(&S)";
        settingsMenuItem.Click += settingsMenuItem_Click;
        // 
        // windowMonitorMenuItem
        // 
        windowMonitorMenuItem.Name = "windowMonitorMenuItem";
        windowMonitorMenuItem.Size = new Size(97, 21);
        windowMonitorMenuItem.Text = "窗口监控(&W)";
        windowMonitorMenuItem.Click += windowMonitorMenuItem_Click;
        // 
        // adMediaMenuItem
        // 
        adMediaMenuItem.Name = "adMediaMenuItem";
        adMediaMenuItem.Size = new Size(87, 21);
        adMediaMenuItem.Text = "广告管理(&A)";
        adMediaMenuItem.Click += adMediaMenuItem_Click;
        // 
        // couponMenuItem
        // 
        couponMenuItem.Name = "couponMenuItem";
        couponMenuItem.Size = new Size(95, 21);
        couponMenuItem.Text = "营销发券(&C)";
        couponMenuItem.Click += couponMenuItem_Click;
        // 
        // tokenLabel
        // 
        tokenLabel.AutoSize = true;
        tokenLabel.Location = new Point(20, 42);
        tokenLabel.Name = "tokenLabel";
        tokenLabel.Size = new Size(59, 12);
        tokenLabel.TabIndex = 1;
        tokenLabel.Text = "授权码：";
        // 
        // tokenTextBox
        // 
        tokenTextBox.Location = new Point(82, 38);
        tokenTextBox.Name = "tokenTextBox";
        tokenTextBox.ReadOnly = true;
        tokenTextBox.Size = new Size(346, 21);
        tokenTextBox.TabIndex = 2;
        // 
        // portLabel
        // 
        portLabel.AutoSize = true;
        portLabel.Location = new Point(20, 75);
        portLabel.Name = "portLabel";
        portLabel.Size = new Size(41, 12);
        portLabel.TabIndex = 3;
        portLabel.Text = "端口：";
        // 
        // portTextBox
        // 
        portTextBox.Location = new Point(82, 71);
        portTextBox.Name = "portTextBox";
        portTextBox.ReadOnly = true;
        portTextBox.Size = new Size(118, 21);
        portTextBox.TabIndex = 4;
        // 
        // statusLabel
        // 
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(220, 75);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(53, 12);
        statusLabel.TabIndex = 5;
        statusLabel.Text = "已停止";
        // 
        // addressCaptionLabel
        // 
        addressCaptionLabel.AutoSize = true;
        addressCaptionLabel.Location = new Point(20, 108);
        addressCaptionLabel.Name = "addressCaptionLabel";
        addressCaptionLabel.Size = new Size(65, 12);
        addressCaptionLabel.TabIndex = 6;
        addressCaptionLabel.Text = "本机地址：";
        // 
        // addressLabel
        // 
        addressLabel.AutoEllipsis = true;
        addressLabel.Location = new Point(91, 108);
        addressLabel.Name = "addressLabel";
        addressLabel.Size = new Size(337, 16);
        addressLabel.TabIndex = 7;
        addressLabel.Text = "http://127.0.0.1:18765";
        // 
        // startButton
        // 
        startButton.Location = new Point(22, 140);
        startButton.Name = "startButton";
        startButton.Size = new Size(104, 32);
        startButton.TabIndex = 8;
        startButton.Text = "开始接收(&R)";
        startButton.UseVisualStyleBackColor = true;
        startButton.Click += startButton_Click;
        // 
        // stopButton
        // 
        stopButton.Location = new Point(142, 140);
        stopButton.Name = "stopButton";
        stopButton.Size = new Size(104, 32);
        stopButton.TabIndex = 9;
        stopButton.Text = "停止接收(&T)";
        stopButton.UseVisualStyleBackColor = true;
        stopButton.Click += stopButton_Click;
        // 
        // testSoundButton
        // 
        testSoundButton.Location = new Point(262, 140);
        testSoundButton.Name = "testSoundButton";
        testSoundButton.Size = new Size(124, 32);
        testSoundButton.TabIndex = 10;
        testSoundButton.Text = "测试提示音(&P)";
        testSoundButton.UseVisualStyleBackColor = true;
        testSoundButton.Click += testSoundButton_Click;
        // 
        // recordsListBox
        // 
        recordsListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        recordsListBox.FormattingEnabled = true;
        recordsListBox.HorizontalScrollbar = true;
        recordsListBox.ItemHeight = 12;
        recordsListBox.Location = new Point(22, 212);
        recordsListBox.Name = "recordsListBox";
        recordsListBox.Size = new Size(406, 208);
        recordsListBox.TabIndex = 12;
        // 
        // recentLabel
        // 
        recentLabel.AutoSize = true;
        recentLabel.Location = new Point(20, 192);
        recentLabel.Name = "recentLabel";
        recentLabel.Size = new Size(77, 12);
        recentLabel.TabIndex = 11;
        recentLabel.Text = "最近记录：";
        // 
        // serviceConfigButton
        // 
        serviceConfigButton.Location = new Point(52, 300);
        serviceConfigButton.Name = "serviceConfigButton";
        serviceConfigButton.Size = new Size(200, 32);
        serviceConfigButton.TabIndex = 2;
        serviceConfigButton.Text = "一键执行服务配置";
        serviceConfigButton.UseVisualStyleBackColor = true;
        serviceConfigButton.Click += serviceConfigButton_Click;
        // 
        // pairingQrPictureBox
        // 
        pairingQrPictureBox.BorderStyle = BorderStyle.FixedSingle;
        pairingQrPictureBox.Location = new Point(72, 54);
        pairingQrPictureBox.Name = "pairingQrPictureBox";
        pairingQrPictureBox.Size = new Size(160, 160);
        pairingQrPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
        pairingQrPictureBox.TabIndex = 0;
        pairingQrPictureBox.TabStop = false;
        // 
        // pairingHintLabel
        // 
        pairingHintLabel.Location = new Point(18, 228);
        pairingHintLabel.Name = "pairingHintLabel";
        pairingHintLabel.Size = new Size(268, 56);
        pairingHintLabel.TabIndex = 1;
        pairingHintLabel.Text = "使用手机扫描二维码完成配对";
        pairingHintLabel.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // trayNotifyIcon
        // 
        trayNotifyIcon.Text = "朗明云互动屏";
        trayNotifyIcon.Visible = false;
        // 
        // pairingGroupBox
        // 
        pairingGroupBox.Controls.Add(serviceConfigButton);
        pairingGroupBox.Controls.Add(pairingHintLabel);
        pairingGroupBox.Controls.Add(pairingQrPictureBox);
        pairingGroupBox.Location = new Point(454, 38);
        pairingGroupBox.Name = "pairingGroupBox";
        pairingGroupBox.Size = new Size(304, 382);
        pairingGroupBox.TabIndex = 13;
        pairingGroupBox.TabStop = false;
        pairingGroupBox.Text = "配对二维码";
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(6F, 12F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = DefaultMainClientSize;
        Controls.Add(pairingGroupBox);
        Controls.Add(recordsListBox);
        Controls.Add(recentLabel);
        Controls.Add(testSoundButton);
        Controls.Add(stopButton);
        Controls.Add(startButton);
        Controls.Add(addressLabel);
        Controls.Add(addressCaptionLabel);
        Controls.Add(statusLabel);
        Controls.Add(portTextBox);
        Controls.Add(portLabel);
        Controls.Add(tokenTextBox);
        Controls.Add(tokenLabel);
        Controls.Add(menuStrip1);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MainMenuStrip = menuStrip1;
        MaximizeBox = false;
        MinimizeBox = true;
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "朗明云互动屏";
        menuStrip1.ResumeLayout(false);
        menuStrip1.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)pairingQrPictureBox).EndInit();
        pairingGroupBox.ResumeLayout(false);
        pairingGroupBox.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
