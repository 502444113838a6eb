/*
 * Shows a modal settings dialog that loads a copy of an AppConfig into its controls and lets staff
 * edit it. When saved, it builds a new AppConfig from the controls and exposes the validated
 * result through ResultConfig. The constructor runs in a fixed order: it first builds the designer
 * controls, then rearranges them and adds the payment-notice, signature and second-screen
 * controls, then fills every ComboBox, and only then loads values, because selection needs the
 * lists to be bound already. Hotkey boxes capture key presses and test each gesture by registering
 * it for a moment. Logo uploads copy the image into the cashier logo directory, and the config
 * keeps only the file name.
 */
using ScanReceiver.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ScanReceiver
{
    /// <summary>
    /// The dialog reads the starting settings from _initialConfig and never changes them. It
    /// reports its outcome through DialogResult and ResultConfig, so the caller should read
    /// ResultConfig only after DialogResult.OK.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Bit flags that HotkeyTextBox_KeyDown ORs together for the held modifier keys. For
        /// example, Ctrl+Shift gives 2 | 4 = 6. Each value must stay a distinct power of two so the
        /// combined value can be taken apart again.
        /// </summary>
        private const uint ModifierAlt = 1u;
        private const uint ModifierControl = 2u;
        private const uint ModifierShift = 4u;

        /// <summary>
        /// A private copy made by CloneConfig, so edits in the dialog never touch the caller's
        /// object. Saving compares hotkeys against it and carries Token over from it unchanged.
        /// </summary>
        private readonly AppConfig _initialConfig;
        private readonly SoundService _soundService;
        private readonly NetworkEnvironmentService _networkEnvironmentService;
        /// <summary>
        /// Host names with blanks removed and duplicates removed regardless of case. For example,
        /// "PC1", "pc1" and " " become just "PC1". These feed both the command preview and the
        /// network configuration calls.
        /// </summary>
        private readonly IReadOnlyList<string> _hosts;
        /// <summary>
        /// The folder that uploaded logos are copied into and scanned for cashier-logo.* files. The
        /// config stores only a file name inside this folder.
        /// </summary>
        private readonly string _cashierLogoDirectory;
        private IContainer components;
        private TextBox tokenTextBox;
        private TextBox portTextBox;
        private ComboBox inputModeComboBox;
        private ComboBox appendKeyComboBox;
        private ComboBox recordRetentionComboBox;
        private CheckBox successSoundCheckBox;
        private CheckBox autoStartCheckBox;
        private CheckBox minimizeToTrayCheckBox;
        private CheckBox autoConfigureNetworkCheckBox;
        private CheckBox showScanResultsCheckBox;
        private TextBox keyboardHotkeyTextBox;
        private TextBox commandTextBox;
        private Button testSoundButton;
        private Button configureNetworkButton;
        private Button saveButton;
        private Button cancelButton;
        /// <summary>
        /// The controls from here down are created by field initializers rather than
        /// InitializeComponent. Their placement, text and parent are assigned at run time by
        /// BuildSettingsLayout and AddSecondaryDisplayTab.
        /// </summary>
        private readonly CheckBox _enableCashierNoticeCheckBox = new CheckBox();
        private readonly CheckBox _enableMemberSignatureCheckBox = new CheckBox();
        private readonly CheckBox _memberConsumptionConfirmOnlyCheckBox = new CheckBox();
        private readonly CheckBox _takePhotoDuringSignatureCheckBox = new CheckBox();
        private readonly CheckBox _logCashierNoticeCheckBox = new CheckBox();
        private readonly TextBox _shopNameTextBox = new TextBox();
        private readonly TextBox _blessingsTextBox = new TextBox();
        private readonly TextBox _logoPathTextBox = new TextBox();
        private readonly ComboBox _couponTimeoutComboBox = new ComboBox();
        private readonly TextBox _couponReopenHotkeyTextBox = new TextBox();
        private readonly TextBox _cancelSignatureHotkeyTextBox = new TextBox();
        private readonly TextBox _signatureSaveDirectoryTextBox = new TextBox();
        private readonly ComboBox _signatureImageCompressionComboBox = new ComboBox();
        private readonly Button _browseSignatureSaveDirectoryButton = new Button();
        private readonly Button _uploadLogoButton = new Button();
        /// <summary>
        /// _contentPanel scrolls the long first-tab layout, and _footerPanel keeps Save and Cancel
        /// visible outside the scroll area. _tabs holds the first-tab content and the second-screen
        /// tab.
        /// </summary>
        private readonly Panel _contentPanel = new Panel();
        private readonly Panel _footerPanel = new Panel();
        private readonly TabControl _tabs = new TabControl();
        private readonly TabPage _baseSettingsTab = new TabPage("基础功能设置");
        private readonly TabPage _secondaryDisplayTab = new TabPage("电脑副屛幕设置");
        private readonly CheckBox _secondaryDisplayEnabledCheckBox = new CheckBox();
        private readonly ComboBox _secondaryDisplayComboBox = new ComboBox();
        private readonly CheckBox _secondaryDisplayFullScreenCheckBox = new CheckBox();
        private readonly CheckBox _secondaryDisplayKeyboardCheckBox = new CheckBox();
        private readonly ComboBox _secondaryDisplayAudioComboBox = new ComboBox();
        private readonly CheckBox _secondaryDisplayMuteVideoCheckBox = new CheckBox();
        private readonly NumericUpDown _secondaryDisplayVideoVolumeNumber = new NumericUpDown();
        private readonly ComboBox _secondaryDisplayAdIntervalComboBox = new ComboBox();
        private readonly CheckBox _secondaryDisplayAdFillScreenCheckBox = new CheckBox();
        private readonly ComboBox _secondaryDisplayKeypadModeComboBox = new ComboBox();
        private readonly ComboBox _secondaryDisplayKeypadAutoHideComboBox = new ComboBox();
        private readonly ComboBox _secondaryDisplayCameraComboBox = new ComboBox();
        private readonly ComboBox _secondarySignatureWaitComboBox = new ComboBox();
        private readonly ComboBox _secondarySignatureModeComboBox = new ComboBox();
        private readonly CheckBox _secondaryConfirmConsumptionWithoutTouchCheckBox = new CheckBox();

        /// <summary>
        /// Every step here depends on the one before it. InitializeComponent creates the designer
        /// fields that BuildSettingsLayout moves. BindOptions fills the lists that LoadConfig
        /// selects from. _hosts must be set before LoadConfig because LoadConfig ends by building
        /// the command preview from it.
        /// </summary>
        public SettingsForm(AppConfig config, SoundService soundService, NetworkEnvironmentService networkEnvironmentService, IEnumerable<string> hosts, string cashierLogoDirectory)
        {
            InitializeComponent();

            // The dialog works on a copy, so a cancelled dialog leaves the caller's config
            // untouched.
            _initialConfig = CloneConfig(config);
            _soundService = soundService;
            _networkEnvironmentService = networkEnvironmentService;
            _cashierLogoDirectory = cashierLogoDirectory;
            // A null hosts sequence is treated as empty, so the command preview is still built
            // from the port alone.
            _hosts = (hosts ?? Enumerable.Empty<string>())
                .Where(host => !string.IsNullOrWhiteSpace(host))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // This rearranges the designer layout and builds the extra controls and tabs. Controls
            // created here, such as the volume NumericUpDown with its 1–100 range, must exist
            // before LoadConfig assigns their values.
            BuildSettingsLayout();
            BindOptions();
            // The handlers below are attached only after loading. Filling the text boxes therefore
            // does not trigger preview refreshes or hotkey capture, and LoadConfig refreshes the
            // preview itself once at the end.
            LoadConfig(_initialConfig);
            // Each edit of the port text rebuilds the command preview, so an invalid port shows
            // the error text right away.
            portTextBox.TextChanged += (_, __) => RefreshCommandPreview();
            // All three hotkey boxes share one handler, which captures a key press as a gesture
            // instead of letting characters be typed.
            keyboardHotkeyTextBox.KeyDown += HotkeyTextBox_KeyDown;
            _couponReopenHotkeyTextBox.KeyDown += HotkeyTextBox_KeyDown;
            _cancelSignatureHotkeyTextBox.KeyDown += HotkeyTextBox_KeyDown;
            // When the form appears, the first tab is selected and the TabControl gets focus,
            // whatever control the tab order would otherwise pick.
            Shown += (_, __) =>
            {
                _tabs.SelectedIndex = 0;
                _tabs.Focus();
            };
        }

        /// <summary>
        /// Stays null until saveButton_Click succeeds. After that it holds the copy returned by
        /// ConfigService.CreateValidatedCopy, not the object built from the controls.
        /// </summary>
        public AppConfig ResultConfig { get; private set; }

        /// <summary>
        /// Binds each option ComboBox to a BindingList of SettingsDisplayOption, showing
        /// DisplayText and keeping Value as the stored string. DisplayMember and ValueMember are
        /// set before DataSource so the items appear with the right text once bound. SelectOption
        /// and GetSelectedValue depend on the items being SettingsDisplayOption instances.
        /// </summary>
        private void BindOptions()
        {
            inputModeComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            inputModeComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            inputModeComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateInputModeOptions().ToList());

            appendKeyComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            appendKeyComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            appendKeyComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateAppendKeyOptions().ToList());

            recordRetentionComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            recordRetentionComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            recordRetentionComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateRecordRetentionOptions().ToList());

            _couponTimeoutComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _couponTimeoutComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _couponTimeoutComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateCouponTimeoutOptions().ToList());

            _signatureImageCompressionComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _signatureImageCompressionComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _signatureImageCompressionComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateSignatureImageCompressionOptions().ToList());

            _secondarySignatureModeComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _secondarySignatureModeComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _secondarySignatureModeComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateSecondarySignatureModeOptions().ToList());

            _secondaryDisplayAdIntervalComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _secondaryDisplayAdIntervalComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _secondaryDisplayAdIntervalComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateSecondaryAdIntervalOptions().ToList());

            _secondaryDisplayKeypadModeComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _secondaryDisplayKeypadModeComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _secondaryDisplayKeypadModeComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateSecondaryKeypadModeOptions().ToList());

            _secondaryDisplayKeypadAutoHideComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _secondaryDisplayKeypadAutoHideComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            _secondaryDisplayKeypadAutoHideComboBox.DataSource = new BindingList<SettingsDisplayOption>(SettingsDisplayOptions.CreateSecondaryKeypadAutoHideOptions().ToList());

            // The device lists and the signature-wait list are bound separately because they come
            // from device queries or a fixed inline list rather than SettingsDisplayOptions.
            BindSecondaryDisplayOptions();
        }

        /// <summary>
        /// Copies every config field into its control. Numeric settings are turned into strings so
        /// SelectOption can match them against the options' string Value. Any value with no
        /// matching option falls back to the list's first entry.
        /// </summary>
        private void LoadConfig(AppConfig config)
        {
            tokenTextBox.Text = config.Token;
            portTextBox.Text = config.Port.ToString();
            keyboardHotkeyTextBox.Text = config.KeyboardHotkey;
            successSoundCheckBox.Checked = config.SuccessSound;
            autoStartCheckBox.Checked = config.AutoStart;
            minimizeToTrayCheckBox.Checked = config.MinimizeToTray;
            autoConfigureNetworkCheckBox.Checked = config.AutoConfigureNetworkEnvironment;
            showScanResultsCheckBox.Checked = config.ShowScanResultsOnHome;
            _enableCashierNoticeCheckBox.Checked = config.EnableCashierNoticePush;
            _enableMemberSignatureCheckBox.Checked = config.EnableMemberSignature;
            // One checkbox stands for two settings. It is ticked if either flag is set, and
            // saveButton_Click later writes its state into both MemberConsumptionConfirmOnly and
            // SecondaryDisplayConfirmConsumptionWithoutTouch.
            _memberConsumptionConfirmOnlyCheckBox.Checked = config.MemberConsumptionConfirmOnly || config.SecondaryDisplayConfirmConsumptionWithoutTouch;
            _takePhotoDuringSignatureCheckBox.Checked = config.TakePhotoDuringSignature;
            _logCashierNoticeCheckBox.Checked = config.LogCashierNotice;
            _shopNameTextBox.Text = config.ShopName;
            _blessingsTextBox.Text = config.CashierBlessings;
            // When no logo name is stored, the text box may still show a cashier-logo.* file found
            // on disk. Saving then writes that file name into the config.
            _logoPathTextBox.Text = ResolveLogoDisplayText(config.CashierLogoFileName);
            // An integer setting is matched as text. For example, a timeout of 30 must match an
            // option whose Value is exactly "30". Any other value selects the first option.
            SelectOption(_couponTimeoutComboBox, config.CouponDisplayTimeoutSeconds.ToString());
            _couponReopenHotkeyTextBox.Text = config.CouponReopenHotkey;
            _cancelSignatureHotkeyTextBox.Text = config.CancelSignatureHotkey;
            _signatureSaveDirectoryTextBox.Text = config.SignatureSaveDirectory;
            SelectOption(_signatureImageCompressionComboBox, config.SignatureImageCompressionMode);
            _secondaryDisplayEnabledCheckBox.Checked = config.SecondaryDisplayEnabled;
            // Device names are matched without regard to case. A device that is no longer present
            // falls back to the first list entry, which is the placeholder when no extended screen
            // exists.
            SelectSecondaryDisplay(config.SecondaryDisplayDeviceName);
            _secondaryDisplayFullScreenCheckBox.Checked = config.SecondaryDisplayFullScreen;
            _secondaryDisplayKeyboardCheckBox.Checked = config.SecondaryDisplayEnableKeyboard;
            SelectSecondaryAudio(config.SecondaryDisplayAudioDeviceName);
            _secondaryDisplayMuteVideoCheckBox.Checked = config.SecondaryDisplayMuteVideo;
            // The value is clamped into 1–100, the range set on this NumericUpDown in
            // AddSecondaryDisplayTab, because assigning a value outside that range throws. For
            // example, a stored 0 becomes 1 and a stored 150 becomes 100.
            _secondaryDisplayVideoVolumeNumber.Value = Math.Max(1, Math.Min(100, config.SecondaryDisplayVideoVolume));
            SelectOption(_secondaryDisplayAdIntervalComboBox, config.SecondaryDisplayAdIntervalSeconds.ToString());
            _secondaryDisplayAdFillScreenCheckBox.Checked = config.SecondaryDisplayAdFillScreen;
            SelectOption(_secondaryDisplayKeypadModeComboBox, config.SecondaryDisplayKeypadMode);
            SelectOption(_secondaryDisplayKeypadAutoHideComboBox, config.SecondaryDisplayKeypadAutoHideSeconds.ToString());
            SelectSecondaryCamera(config.SecondaryDisplayCameraDeviceName);
            SelectSecondarySignatureWait(config.SecondaryDisplaySignatureWaitMinutes);
            SelectOption(_secondarySignatureModeComboBox, config.SecondaryDisplaySignatureMode);
            _secondaryConfirmConsumptionWithoutTouchCheckBox.Checked = config.SecondaryDisplayConfirmConsumptionWithoutTouch;
            // Loaded for display only. saveButton_Click always writes "scanner" for InputMode
            // whatever is selected here.
            SelectOption(inputModeComboBox, config.InputMode);
            SelectOption(appendKeyComboBox, config.AppendKey);
            SelectOption(recordRetentionComboBox, config.RecordRetentionDays.ToString());
            // Called explicitly because the TextChanged handler is attached only after loading.
            RefreshCommandPreview();
        }

        /// <summary>
        /// Scans the bound items for an exact, case-sensitive match on Value and selects it. If
        /// nothing matches, it selects index 0. An empty list is left with no selection, which the
        /// GetSelected helpers turn into their fallback values.
        /// </summary>
        private void SelectOption(ComboBox comboBox, string value)
        {
            foreach (SettingsDisplayOption item in comboBox.Items.OfType<SettingsDisplayOption>())
            {
                if (string.Equals(item.Value, value, StringComparison.Ordinal))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Queries the display, audio and camera services once, when the dialog is built. Devices
        /// added while the dialog is open do not appear until it is opened again.
        /// </summary>
        private void BindSecondaryDisplayOptions()
        {
            var displayService = new DisplayDeviceService();
            var displays = displayService.GetDisplays().ToList();
            // If every display is primary, the real list is replaced by one placeholder with an
            // empty device name, empty bounds and Primary set to true. The save check rejects that
            // entry, so the second screen cannot be turned on without an extended screen. When a
            // secondary display exists, the primary display stays in the list too.
            if (!displays.Any(item => !item.Primary))
            {
                displays = new List<DisplayDeviceInfo>
                {
                    new DisplayDeviceInfo
                    {
                        DeviceName = string.Empty,
                        DisplayName = "无可用的扩展屏，暂不支持副屏功能",
                        Bounds = Rectangle.Empty,
                        PhysicalBounds = Rectangle.Empty,
                        Primary = true
                    }
                };
            }

            _secondaryDisplayComboBox.DisplayMember = nameof(DisplayDeviceInfo.DisplayName);
            _secondaryDisplayComboBox.ValueMember = nameof(DisplayDeviceInfo.DeviceName);
            _secondaryDisplayComboBox.DataSource = new BindingList<DisplayDeviceInfo>(displays);

            var audioService = new AudioOutputDeviceService();
            var audioDevices = audioService.GetDevices().ToList();
            _secondaryDisplayAudioComboBox.DisplayMember = nameof(AudioOutputDeviceInfo.DisplayName);
            _secondaryDisplayAudioComboBox.ValueMember = nameof(AudioOutputDeviceInfo.DeviceName);
            _secondaryDisplayAudioComboBox.DataSource = new BindingList<AudioOutputDeviceInfo>(audioDevices);

            var cameraService = new CameraCaptureService();
            // An entry with an empty device name is always first and stands for using no camera.
            // SelectSecondaryCamera falls back to index 0, so an unknown or empty stored camera
            // name selects this entry.
            var cameras = new List<CameraDeviceInfo>
            {
                new CameraDeviceInfo { DeviceName = string.Empty, DisplayName = "不使用摄像头" }
            };
            cameras.AddRange(cameraService.GetCameras());
            _secondaryDisplayCameraComboBox.DisplayMember = nameof(CameraDeviceInfo.DisplayName);
            _secondaryDisplayCameraComboBox.ValueMember = nameof(CameraDeviceInfo.DeviceName);
            _secondaryDisplayCameraComboBox.DataSource = new BindingList<CameraDeviceInfo>(cameras);

            _secondarySignatureWaitComboBox.DisplayMember = nameof(SettingsDisplayOption.DisplayText);
            _secondarySignatureWaitComboBox.ValueMember = nameof(SettingsDisplayOption.Value);
            // The values are wait times in minutes, and "-1" means the signature window never
            // closes on its own. Only -1 and 1 to 5 can be chosen here.
            _secondarySignatureWaitComboBox.DataSource = new BindingList<SettingsDisplayOption>(new[]
            {
                new SettingsDisplayOption("-1", "不自动关闭"),
                new SettingsDisplayOption("1", "1 分钟"),
                new SettingsDisplayOption("2", "2 分钟"),
                new SettingsDisplayOption("3", "3 分钟"),
                new SettingsDisplayOption("4", "4 分钟"),
                new SettingsDisplayOption("5", "5 分钟")
            }.ToList());
        }

        /// <summary>
        /// Selects the display whose device name matches without regard to case, or the first entry
        /// if none matches. For example, a stored name for an unplugged monitor falls back to index
        /// 0.
        /// </summary>
        private void SelectSecondaryDisplay(string deviceName)
        {
            foreach (DisplayDeviceInfo item in _secondaryDisplayComboBox.Items.OfType<DisplayDeviceInfo>())
            {
                if (string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _secondaryDisplayComboBox.SelectedItem = item;
                    return;
                }
            }

            if (_secondaryDisplayComboBox.Items.Count > 0)
            {
                _secondaryDisplayComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works the same way as SelectSecondaryDisplay, but for cameras, where index 0 is always
        /// the no-camera entry.
        /// </summary>
        private void SelectSecondaryCamera(string deviceName)
        {
            foreach (CameraDeviceInfo item in _secondaryDisplayCameraComboBox.Items.OfType<CameraDeviceInfo>())
            {
                if (string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _secondaryDisplayCameraComboBox.SelectedItem = item;
                    return;
                }
            }

            if (_secondaryDisplayCameraComboBox.Items.Count > 0)
            {
                _secondaryDisplayCameraComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works the same way as SelectSecondaryDisplay, but for audio devices. Because the audio
        /// list has no placeholder, an empty device list leaves nothing selected and saving writes
        /// an empty device name.
        /// </summary>
        private void SelectSecondaryAudio(string deviceName)
        {
            foreach (AudioOutputDeviceInfo item in _secondaryDisplayAudioComboBox.Items.OfType<AudioOutputDeviceInfo>())
            {
                if (string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    _secondaryDisplayAudioComboBox.SelectedItem = item;
                    return;
                }
            }

            if (_secondaryDisplayAudioComboBox.Items.Count > 0)
            {
                _secondaryDisplayAudioComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Every negative value is treated as "never close". For example, -5 selects "-1". A
        /// positive value outside 1–5, such as 7, has no match and falls back to index 0, which is
        /// also "-1".
        /// </summary>
        private void SelectSecondarySignatureWait(int minutes)
        {
            SelectOption(_secondarySignatureWaitComboBox, minutes < 0 ? "-1" : minutes.ToString());
        }

        /// <summary>
        /// Returns an empty string when nothing is selected. The placeholder entry also gives an
        /// empty string.
        /// </summary>
        private string GetSelectedDisplayDeviceName()
        {
            return (_secondaryDisplayComboBox.SelectedItem as DisplayDeviceInfo)?.DeviceName ?? string.Empty;
        }

        private string GetSelectedCameraDeviceName()
        {
            return (_secondaryDisplayCameraComboBox.SelectedItem as CameraDeviceInfo)?.DeviceName ?? string.Empty;
        }

        private string GetSelectedAudioDeviceName()
        {
            return (_secondaryDisplayAudioComboBox.SelectedItem as AudioOutputDeviceInfo)?.DeviceName ?? string.Empty;
        }

        /// <summary>
        /// If nothing is selected or the Value does not parse, the result is 2 minutes rather than
        /// the first option's -1.
        /// </summary>
        private int GetSelectedSecondarySignatureWait()
        {
            return _secondarySignatureWaitComboBox.SelectedItem is SettingsDisplayOption option &&
                int.TryParse(option.Value, out int minutes)
                    ? minutes
                    : 2;
        }

        /// <summary>
        /// Parses the selected option's Value as an int. An empty selection or a non-numeric Value
        /// returns the fallback given by the caller, for example 5 for the ad interval and 60 for
        /// keypad auto-hide.
        /// </summary>
        private static int GetSelectedIntValue(ComboBox comboBox, int fallback)
        {
            return comboBox.SelectedItem is SettingsDisplayOption option &&
                int.TryParse(option.Value, out int value)
                    ? value
                    : fallback;
        }

        /// <summary>
        /// Shows the command text that the network service builds for the current port and hosts.
        /// If ConfigService.TryParsePort rejects the text, for example when it is empty or not a
        /// number, the box shows a fixed message instead and no command is built.
        /// </summary>
        private void RefreshCommandPreview()
        {
            if (ConfigService.TryParsePort(portTextBox.Text, out int port, out _))
            {
                commandTextBox.Text = _networkEnvironmentService.BuildCommandText(port, _hosts);
            }
            else
            {
                commandTextBox.Text = "端口无效，无法生成网络环境命令。";
            }
        }

        private void testSoundButton_Click(object sender, EventArgs e)
        {
            _soundService.PlayTest();
        }

        /// <summary>
        /// The port is checked first, and elevation is requested only when IsConfigured reports the
        /// port and hosts as not yet set up. Any exception, including an invalid port raised by
        /// EnsureValidPort, ends up in one warning box that shows the exception message.
        /// </summary>
        private void configureNetworkButton_Click(object sender, EventArgs e)
        {
            try
            {
                EnsureValidPort(out int port);
                if (_networkEnvironmentService.IsConfigured(port, _hosts))
                {
                    MessageBox.Show(this, "网络和防火墙配置已满足要求，无需再次申请管理员权限。", "网络环境", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                _networkEnvironmentService.ExecuteElevated(port, _hosts);
                MessageBox.Show(this, "已发起管理员网络环境配置命令。", "网络环境", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法执行网络环境配置。\r\n" + ex.Message, "网络环境", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks input in order: the port, then each changed hotkey, then whether a second screen
        /// is available. The first failure throws, so its message is shown and the dialog stays
        /// open with nothing saved.
        /// </summary>
        private void saveButton_Click(object sender, EventArgs e)
        {
            try
            {
                EnsureValidPort(out int port);
                string keyboardHotkey = keyboardHotkeyTextBox.Text.Trim();
                // A hotkey equal to the loaded value is not tested again, so an unchanged hotkey
                // never blocks saving. A changed one must register for a moment under this form's
                // handle, and the failure text from TryRegisterTemporary becomes the error
                // message.
                if (!string.Equals(keyboardHotkey, _initialConfig.KeyboardHotkey, StringComparison.Ordinal) &&
                    !GlobalHotKeyGesture.TryRegisterTemporary(Handle, keyboardHotkey, out string keyboardFailure))
                {
                    throw new InvalidOperationException(keyboardFailure);
                }

                string couponHotkey = _couponReopenHotkeyTextBox.Text.Trim();
                if (!string.Equals(couponHotkey, _initialConfig.CouponReopenHotkey, StringComparison.Ordinal) &&
                    !GlobalHotKeyGesture.TryRegisterTemporary(Handle, couponHotkey, out string couponFailure))
                {
                    throw new InvalidOperationException(couponFailure);
                }

                string cancelSignatureHotkey = _cancelSignatureHotkeyTextBox.Text.Trim();
                if (!string.Equals(cancelSignatureHotkey, _initialConfig.CancelSignatureHotkey, StringComparison.Ordinal) &&
                    !GlobalHotKeyGesture.TryRegisterTemporary(Handle, cancelSignatureHotkey, out string cancelSignatureFailure))
                {
                    throw new InvalidOperationException(cancelSignatureFailure);
                }

                // This only applies when the second screen is enabled. The chosen entry must be a
                // non-primary display with non-empty bounds. The placeholder created when no
                // extended screen exists fails both tests.
                if (_secondaryDisplayEnabledCheckBox.Checked)
                {
                    var selectedDisplay = _secondaryDisplayComboBox.SelectedItem as DisplayDeviceInfo;
                    if (selectedDisplay == null || selectedDisplay.Primary || selectedDisplay.Bounds.IsEmpty)
                    {
                        throw new InvalidOperationException("当前没有可用的扩展屏，暂不支持开启电脑副屏幕功能。请先在 Windows 显示设置中连接并启用扩展屏。");
                    }
                }

                // Builds the new config from the controls. Token comes from _initialConfig and
                // InputMode is always "scanner". Blessing text and logo name are normalized, and
                // each list value falls back to a fixed default when nothing is selected. The
                // single confirm-only checkbox sets both confirm-only fields.
                var config = new AppConfig
                {
                    Port = port,
                    Token = _initialConfig.Token,
                    InputMode = "scanner",
                    AppendKey = GetSelectedValue(appendKeyComboBox, "enter"),
                    SuccessSound = successSoundCheckBox.Checked,
                    AutoStart = autoStartCheckBox.Checked,
                    MinimizeToTray = minimizeToTrayCheckBox.Checked,
                    AutoConfigureNetworkEnvironment = autoConfigureNetworkCheckBox.Checked,
                    ShowScanResultsOnHome = showScanResultsCheckBox.Checked,
                    EnableCashierNoticePush = _enableCashierNoticeCheckBox.Checked,
                    EnableMemberSignature = _enableMemberSignatureCheckBox.Checked,
                    MemberConsumptionConfirmOnly = _memberConsumptionConfirmOnlyCheckBox.Checked,
                    TakePhotoDuringSignature = _takePhotoDuringSignatureCheckBox.Checked,
                    LogCashierNotice = _logCashierNoticeCheckBox.Checked,
                    ShopName = _shopNameTextBox.Text.Trim(),
                    CashierBlessings = NormalizeBlessingsText(_blessingsTextBox.Text),
                    CashierLogoFileName = NormalizeLogoFileName(_logoPathTextBox.Text),
                    CouponDisplayTimeoutSeconds = ParseCouponTimeout(),
                    CouponReopenHotkey = couponHotkey,
                    CancelSignatureHotkey = cancelSignatureHotkey,
                    SignatureSaveDirectory = _signatureSaveDirectoryTextBox.Text.Trim(),
                    SignatureImageCompressionMode = GetSelectedValue(_signatureImageCompressionComboBox, "none"),
                    SecondaryDisplayEnabled = _secondaryDisplayEnabledCheckBox.Checked,
                    SecondaryDisplayDeviceName = GetSelectedDisplayDeviceName(),
                    SecondaryDisplayFullScreen = _secondaryDisplayFullScreenCheckBox.Checked,
                    SecondaryDisplayEnableKeyboard = _secondaryDisplayKeyboardCheckBox.Checked,
                    SecondaryDisplayAudioDeviceName = GetSelectedAudioDeviceName(),
                    SecondaryDisplayMuteVideo = _secondaryDisplayMuteVideoCheckBox.Checked,
                    SecondaryDisplayVideoVolume = (int)_secondaryDisplayVideoVolumeNumber.Value,
                    SecondaryDisplayAdIntervalSeconds = GetSelectedIntValue(_secondaryDisplayAdIntervalComboBox, 5),
                    SecondaryDisplayAdFillScreen = _secondaryDisplayAdFillScreenCheckBox.Checked,
                    SecondaryDisplayKeypadMode = GetSelectedValue(_secondaryDisplayKeypadModeComboBox, "bottom-right-button"),
                    SecondaryDisplayKeypadAutoHideSeconds = GetSelectedIntValue(_secondaryDisplayKeypadAutoHideComboBox, 60),
                    SecondaryDisplayCameraDeviceName = GetSelectedCameraDeviceName(),
                    SecondaryDisplaySignatureWaitMinutes = GetSelectedSecondarySignatureWait(),
                    SecondaryDisplaySignatureMode = GetSelectedValue(_secondarySignatureModeComboBox, "android"),
                    SecondaryDisplayConfirmConsumptionWithoutTouch = _memberConsumptionConfirmOnlyCheckBox.Checked,
                    RecordRetentionDays = ParseSelectedRetentionDays(),
                    KeyboardHotkey = keyboardHotkey
                };

                // ResultConfig receives the copy returned by ConfigService.CreateValidatedCopy. An
                // exception thrown there is caught below like any other input error.
                ResultConfig = ConfigService.CreateValidatedCopy(config);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "保存设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Closes without setting ResultConfig, so the caller keeps its original config.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Turns a TryParsePort failure into an exception carrying the parser's error text, so
        /// callers can handle invalid ports in their existing catch blocks.
        /// </summary>
        private void EnsureValidPort(out int port)
        {
            if (!ConfigService.TryParsePort(portTextBox.Text, out port, out string error))
            {
                throw new InvalidOperationException(error);
            }
        }

        /// <summary>
        /// Replaces typing in a hotkey box with gesture capture. Backspace, Delete and Escape clear
        /// the box, and a press of only a modifier key is ignored while the user is still holding
        /// it. Any other key is combined with the held modifiers into a GlobalHotKeyGesture. The
        /// gesture is tested by a brief registration and written to the box only if that
        /// registration succeeds.
        /// </summary>
        private void HotkeyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
            {
                return;
            }

            // Suppressing the key press keeps the pressed character out of the box, so the box
            // only ever holds a whole gesture string or nothing.
            e.Handled = true;
            e.SuppressKeyPress = true;

            if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Escape)
            {
                textBox.Clear();
                return;
            }

            // While only Ctrl, Shift, Alt or Win is down, nothing is recorded yet. The handler
            // waits for the key that completes the gesture.
            if (IsModifierKey(e.KeyCode))
            {
                return;
            }

            uint modifiers = 0;
            if (e.Control)
            {
                modifiers |= ModifierControl;
            }

            if (e.Alt)
            {
                modifiers |= ModifierAlt;
            }

            if (e.Shift)
            {
                modifiers |= ModifierShift;
            }

            // Masking with Keys.KeyCode leaves only the key itself, without modifier bits. For
            // example, Ctrl+Shift+K gives modifiers 6 and key K.
            Keys key = e.KeyCode & Keys.KeyCode;
            var gesture = new GlobalHotKeyGesture(modifiers, key);
            string text = gesture.ToDisplayString();
            // If the test registration fails, a warning is shown and the box keeps its previous
            // text.
            if (!GlobalHotKeyGesture.TryRegisterTemporary(Handle, text, out string failure))
            {
                MessageBox.Show(this, failure, "快捷键不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            textBox.Text = text;
            // The caret is moved to the end of the new text.
            textBox.SelectionStart = textBox.TextLength;
        }

        /// <summary>
        /// Keys.Menu is the Alt key. The Win keys count as modifiers here, but no Win flag is ever
        /// added to the modifiers, so they cannot be part of a gesture.
        /// </summary>
        private static bool IsModifierKey(Keys key)
        {
            return key == Keys.ControlKey ||
                key == Keys.ShiftKey ||
                key == Keys.Menu ||
                key == Keys.LWin ||
                key == Keys.RWin;
        }

        /// <summary>
        /// Returns the selected option's Value string, or the given fallback when nothing is
        /// selected.
        /// </summary>
        private static string GetSelectedValue(ComboBox comboBox, string fallback)
        {
            return (comboBox.SelectedItem as SettingsDisplayOption)?.Value ?? fallback;
        }

        /// <summary>
        /// Falls back to 3 days when nothing is selected or the Value does not parse.
        /// </summary>
        private int ParseSelectedRetentionDays()
        {
            if (recordRetentionComboBox.SelectedItem is SettingsDisplayOption option &&
                int.TryParse(option.Value, out int retentionDays))
            {
                return retentionDays;
            }

            return 3;
        }

        /// <summary>
        /// Falls back to 30 seconds when nothing is selected or the Value does not parse.
        /// </summary>
        private int ParseCouponTimeout()
        {
            if (_couponTimeoutComboBox.SelectedItem is SettingsDisplayOption option &&
                int.TryParse(option.Value, out int timeout))
            {
                return timeout;
            }

            return 30;
        }

        /// <summary>
        /// Copies fields one by one into a new AppConfig. A field added to AppConfig must also be
        /// added here, or the dialog's copy will hold its default value instead.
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

        /// <summary>
        /// Builds the first tab. It moves the designer controls to new coordinates, creates labels
        /// and inputs for notices, signatures and hotkeys, and adds them to the form. It then sets
        /// accessible names and tab order, sizes the client area, and finally moves everything into
        /// the scrolling panel. That move must come last, because it reads each control's Bottom
        /// from these coordinates.
        /// </summary>
        private void BuildSettingsLayout()
        {
            MinimumSize = new Size(760, 620);
            AutoScroll = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;

            tokenTextBox.Location = new Point(170, 18);
            tokenTextBox.Size = new Size(360, 23);

            portTextBox.Location = new Point(170, 50);
            portTextBox.Size = new Size(220, 23);

            inputModeComboBox.Location = new Point(170, 92);
            inputModeComboBox.Size = new Size(220, 23);

            appendKeyComboBox.Location = new Point(170, 124);
            appendKeyComboBox.Size = new Size(220, 23);

            testSoundButton.Location = new Point(410, 90);
            testSoundButton.Size = new Size(126, 27);

            successSoundCheckBox.Location = new Point(24, 162);
            autoStartCheckBox.Location = new Point(170, 162);
            minimizeToTrayCheckBox.Location = new Point(316, 162);
            autoConfigureNetworkCheckBox.Location = new Point(24, 190);
            showScanResultsCheckBox.Location = new Point(316, 190);
            // The designer labels are locals in InitializeComponent, not fields, so they are found
            // and moved by their Name.
            MoveControl("tokenLabel", 24, 22);
            MoveControl("portLabel", 24, 54);
            MoveControl("inputModeLabel", 24, 96);
            MoveControl("appendKeyLabel", 24, 128);
            _enableCashierNoticeCheckBox.AutoSize = true;
            _enableCashierNoticeCheckBox.Location = new Point(24, 232);
            _enableCashierNoticeCheckBox.Name = "enableCashierNoticeCheckBox";
            _enableCashierNoticeCheckBox.TabIndex = 13;
            _enableCashierNoticeCheckBox.Text = "启用支付消息推送";
            _enableCashierNoticeCheckBox.UseVisualStyleBackColor = true;
            _enableCashierNoticeCheckBox.AccessibleName = "启用支付消息推送";
            _logCashierNoticeCheckBox.AutoSize = true;
            _logCashierNoticeCheckBox.Location = new Point(316, 232);
            _logCashierNoticeCheckBox.Name = "logCashierNoticeCheckBox";
            _logCashierNoticeCheckBox.TabIndex = 14;
            _logCashierNoticeCheckBox.Text = "将支付消息写入本地日志";
            _logCashierNoticeCheckBox.UseVisualStyleBackColor = true;
            _logCashierNoticeCheckBox.AccessibleName = "将支付消息写入本地日志";
            Label shopNameLabel = CreateRuntimeLabel("shopNameLabel", "店铺名称：", 24, 264, 15);
            _enableMemberSignatureCheckBox.AutoSize = true;
            _enableMemberSignatureCheckBox.Location = new Point(560, 232);
            _enableMemberSignatureCheckBox.Name = "enableMemberSignatureCheckBox";
            _enableMemberSignatureCheckBox.Text = "启用会员消费签名功能";
            _enableMemberSignatureCheckBox.UseVisualStyleBackColor = true;
            _enableMemberSignatureCheckBox.AccessibleName = "启用会员消费签名功能";
            _memberConsumptionConfirmOnlyCheckBox.AutoSize = true;
            _memberConsumptionConfirmOnlyCheckBox.Location = new Point(560, 260);
            _memberConsumptionConfirmOnlyCheckBox.Name = "memberConsumptionConfirmOnlyCheckBox";
            _memberConsumptionConfirmOnlyCheckBox.Text = "消费无需签名，直接确认";
            _memberConsumptionConfirmOnlyCheckBox.UseVisualStyleBackColor = true;
            _memberConsumptionConfirmOnlyCheckBox.AccessibleName = "消费无需签名，直接确认";
            _takePhotoDuringSignatureCheckBox.AutoSize = true;
            _takePhotoDuringSignatureCheckBox.Location = new Point(560, 288);
            _takePhotoDuringSignatureCheckBox.Name = "takePhotoDuringSignatureCheckBox";
            _takePhotoDuringSignatureCheckBox.Text = "签名时拍照";
            _takePhotoDuringSignatureCheckBox.UseVisualStyleBackColor = true;
            _takePhotoDuringSignatureCheckBox.AccessibleName = "签名时拍照";
            _shopNameTextBox.Location = new Point(170, 260);
            _shopNameTextBox.Name = "shopNameTextBox";
            _shopNameTextBox.Size = new Size(360, 23);
            _shopNameTextBox.TabIndex = 16;
            _shopNameTextBox.AccessibleName = "店铺名称";
            Label blessingsLabel = CreateRuntimeLabel("blessingsLabel", "支付展示文字：", 24, 296, 17);
            _blessingsTextBox.Location = new Point(170, 292);
            _blessingsTextBox.Multiline = true;
            _blessingsTextBox.Name = "blessingsTextBox";
            _blessingsTextBox.ScrollBars = ScrollBars.Vertical;
            _blessingsTextBox.Size = new Size(360, 86);
            _blessingsTextBox.TabIndex = 18;
            _blessingsTextBox.AccessibleName = "支付展示文字";
            Label logoLabel = CreateRuntimeLabel("logoLabel", "支付 Logo：", 24, 394, 19);
            _logoPathTextBox.Location = new Point(170, 390);
            _logoPathTextBox.Name = "logoPathTextBox";
            _logoPathTextBox.ReadOnly = true;
            _logoPathTextBox.Size = new Size(360, 23);
            _logoPathTextBox.TabIndex = 20;
            _logoPathTextBox.AccessibleName = "支付 Logo";
            _uploadLogoButton.Location = new Point(560, 388);
            _uploadLogoButton.Name = "uploadLogoButton";
            _uploadLogoButton.Size = new Size(126, 27);
            _uploadLogoButton.TabIndex = 21;
            _uploadLogoButton.Text = "上传 Logo";
            _uploadLogoButton.UseVisualStyleBackColor = true;
            _uploadLogoButton.AccessibleName = "上传 Logo";
            _uploadLogoButton.Click += uploadLogoButton_Click;
            Label couponTimeoutLabel = CreateRuntimeLabel("couponTimeoutLabel", "领券页显示时长：", 24, 438, 22);
            _couponTimeoutComboBox.Location = new Point(170, 434);
            _couponTimeoutComboBox.Name = "couponTimeoutComboBox";
            _couponTimeoutComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _couponTimeoutComboBox.Size = new Size(220, 23);
            _couponTimeoutComboBox.TabIndex = 23;
            _couponTimeoutComboBox.AccessibleName = "领券页显示时长";
            Label couponHotkeyLabel = CreateRuntimeLabel("couponHotkeyLabel", "重新弹出领券页快捷键：", 24, 470, 24);
            _couponReopenHotkeyTextBox.Name = "couponReopenHotkeyTextBox";
            _couponReopenHotkeyTextBox.Location = new Point(170, 466);
            _couponReopenHotkeyTextBox.Size = new Size(220, 23);
            _couponReopenHotkeyTextBox.TabIndex = 25;
            _couponReopenHotkeyTextBox.AccessibleName = "重新弹出领券页快捷键";
            Label cancelSignatureHotkeyLabel = CreateRuntimeLabel("cancelSignatureHotkeyLabel", "取消本次签名快捷键：", 24, 508, 26);
            _cancelSignatureHotkeyTextBox.Name = "cancelSignatureHotkeyTextBox";
            _cancelSignatureHotkeyTextBox.Location = new Point(170, 504);
            _cancelSignatureHotkeyTextBox.Size = new Size(220, 23);
            _cancelSignatureHotkeyTextBox.AccessibleName = "取消本次签名快捷键";
            Label signatureSaveDirectoryLabel = CreateRuntimeLabel("signatureSaveDirectoryLabel", "签名文件保存位置：", 24, 540, 27);
            _signatureSaveDirectoryTextBox.Name = "signatureSaveDirectoryTextBox";
            _signatureSaveDirectoryTextBox.Location = new Point(170, 536);
            _signatureSaveDirectoryTextBox.Size = new Size(360, 23);
            _signatureSaveDirectoryTextBox.AccessibleName = "签名文件保存位置";
            _browseSignatureSaveDirectoryButton.Name = "browseSignatureSaveDirectoryButton";
            _browseSignatureSaveDirectoryButton.Location = new Point(560, 534);
            _browseSignatureSaveDirectoryButton.Size = new Size(126, 27);
            _browseSignatureSaveDirectoryButton.Text = "选择文件夹";
            _browseSignatureSaveDirectoryButton.UseVisualStyleBackColor = true;
            _browseSignatureSaveDirectoryButton.AccessibleName = "选择签名文件保存位置";
            _browseSignatureSaveDirectoryButton.Click += browseSignatureSaveDirectoryButton_Click;
            Label signatureCompressionLabel = CreateRuntimeLabel("signatureCompressionLabel", "签名图片压缩方式：", 24, 572, 28);
            _signatureImageCompressionComboBox.Name = "signatureImageCompressionComboBox";
            _signatureImageCompressionComboBox.Location = new Point(170, 568);
            _signatureImageCompressionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _signatureImageCompressionComboBox.Size = new Size(220, 23);
            _signatureImageCompressionComboBox.AccessibleName = "签名图片压缩方式";

            keyboardHotkeyTextBox.Location = new Point(170, 600);
            keyboardHotkeyTextBox.Size = new Size(220, 23);
            recordRetentionComboBox.Location = new Point(170, 632);
            recordRetentionComboBox.Size = new Size(220, 23);

            commandTextBox.Location = new Point(24, 688);
            commandTextBox.Size = new Size(662, 92);

            configureNetworkButton.Location = new Point(530, 788);
            configureNetworkButton.Size = new Size(156, 30);

            saveButton.Location = new Point(430, 834);
            saveButton.Size = new Size(120, 32);
            cancelButton.Location = new Point(566, 834);
            cancelButton.Size = new Size(120, 32);
            MoveControl("keyboardHotkeyLabel", 24, 604);
            MoveControl("recordRetentionLabel", 24, 636);
            MoveControl("commandLabel", 24, 666);

            Controls.Add(_enableCashierNoticeCheckBox);
            Controls.Add(_logCashierNoticeCheckBox);
            Controls.Add(_enableMemberSignatureCheckBox);
            Controls.Add(_memberConsumptionConfirmOnlyCheckBox);
            Controls.Add(_takePhotoDuringSignatureCheckBox);
            Controls.Add(shopNameLabel);
            Controls.Add(_shopNameTextBox);
            Controls.Add(blessingsLabel);
            Controls.Add(_blessingsTextBox);
            Controls.Add(logoLabel);
            Controls.Add(_logoPathTextBox);
            Controls.Add(_uploadLogoButton);
            Controls.Add(couponTimeoutLabel);
            Controls.Add(_couponTimeoutComboBox);
            Controls.Add(couponHotkeyLabel);
            Controls.Add(_couponReopenHotkeyTextBox);
            Controls.Add(cancelSignatureHotkeyLabel);
            Controls.Add(_cancelSignatureHotkeyTextBox);
            Controls.Add(signatureSaveDirectoryLabel);
            Controls.Add(_signatureSaveDirectoryTextBox);
            Controls.Add(_browseSignatureSaveDirectoryButton);
            Controls.Add(signatureCompressionLabel);
            Controls.Add(_signatureImageCompressionComboBox);
            ConfigureAccessibility();
            ApplySettingsTabOrder();
            // The client height is the work-area height minus 100, clamped between 620 and 760.
            // For example, a 1040-pixel work area gives 940, capped to 760, while a 600-pixel work
            // area gives 500, raised to 620.
            int maxHeight = Math.Max(620, Screen.FromControl(this).WorkingArea.Height - 100);
            ClientSize = new Size(720, Math.Min(760, maxHeight));
            WrapSettingsContentInScrollablePanel();
        }

        /// <summary>
        /// Moves every form control except Save and Cancel into a scrolling panel on the first tab,
        /// and puts the two buttons in a footer docked at the bottom. The scroll height is the
        /// lowest control Bottom plus 16, but at least 852. With the layout above, the network
        /// button ends at 818, giving 834, so 852 is used.
        /// </summary>
        private void WrapSettingsContentInScrollablePanel()
        {
            const int footerHeight = 58;
            int contentMinHeight = Math.Max(852, Controls.Cast<Control>()
                .Where(control => control != saveButton && control != cancelButton)
                .Select(control => control.Bottom)
                .DefaultIfEmpty(0)
                .Max() + 16);

            // The control list is copied with ToArray before moving, because removing controls
            // while enumerating Controls would change the collection being enumerated.
            foreach (Control control in Controls.Cast<Control>().Where(control => control != saveButton && control != cancelButton).ToArray())
            {
                Controls.Remove(control);
                _contentPanel.Controls.Add(control);
            }

            Controls.Remove(saveButton);
            Controls.Remove(cancelButton);

            _footerPanel.Name = "settingsFooterPanel";
            _footerPanel.Dock = DockStyle.Bottom;
            _footerPanel.Height = footerHeight;
            _footerPanel.TabStop = false;
            _footerPanel.BackColor = SystemColors.Control;

            _contentPanel.Name = "settingsContentPanel";
            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.AutoScroll = true;
            _contentPanel.AutoScrollMinSize = new Size(700, contentMinHeight);
            _contentPanel.TabStop = false;

            saveButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The buttons are placed relative to the current client width. At 720 this puts Save
            // at 430 and Cancel at 566.
            saveButton.Location = new Point(ClientSize.Width - 290, 13);
            cancelButton.Location = new Point(ClientSize.Width - 154, 13);
            // Keeps both buttons aligned to the right as the footer resizes. They never move left
            // of 12 and 140, so a very narrow footer still shows them in order.
            _footerPanel.Resize += (_, __) =>
            {
                saveButton.Left = Math.Max(12, _footerPanel.ClientSize.Width - 290);
                cancelButton.Left = Math.Max(140, _footerPanel.ClientSize.Width - 154);
            };
            _footerPanel.Controls.Add(saveButton);
            _footerPanel.Controls.Add(cancelButton);
            _baseSettingsTab.Controls.Add(_contentPanel);
            AddSecondaryDisplayTab();

            _tabs.Dock = DockStyle.Fill;
            _tabs.TabStop = true;
            _tabs.TabIndex = 0;
            _tabs.Controls.Add(_baseSettingsTab);
            _tabs.Controls.Add(_secondaryDisplayTab);
            Controls.Add(_tabs);
            Controls.Add(_footerPanel);
            // Docking runs from the back of the z-order, so the footer goes behind the tabs and
            // takes its strip first, and the tabs fill what is left above it.
            _footerPanel.BringToFront();
            _tabs.BringToFront();
            _contentPanel.BringToFront();
        }

        /// <summary>
        /// Builds the second-screen tab as a two-column table: a fixed 170-pixel label column and a
        /// column that takes the remaining width. The tab is cleared first so that running this
        /// again does not add the controls twice.
        /// </summary>
        private void AddSecondaryDisplayTab()
        {
            _secondaryDisplayTab.Controls.Clear();
            _secondaryDisplayTab.Padding = new Padding(18);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 8,
                Padding = new Padding(6)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _secondaryDisplayTab.Controls.Add(layout);

            _secondaryDisplayEnabledCheckBox.Text = "启用电脑副屏幕";
            _secondaryDisplayEnabledCheckBox.AccessibleName = "启用电脑副屏幕";
            _secondaryDisplayFullScreenCheckBox.Text = "副屏全屏显示";
            _secondaryDisplayFullScreenCheckBox.AccessibleName = "副屏全屏显示";
            _secondaryDisplayKeyboardCheckBox.Text = "启用副屏虚拟键盘";
            _secondaryDisplayKeyboardCheckBox.AccessibleName = "启用副屏虚拟键盘";
            _secondaryDisplayComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayComboBox.AccessibleName = "副屏幕选择";
            _secondaryDisplayAudioComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayAudioComboBox.AccessibleName = "副屏默认播放声卡";
            _secondaryDisplayMuteVideoCheckBox.Text = "广告视频静音播放";
            _secondaryDisplayMuteVideoCheckBox.AccessibleName = "广告视频静音播放";
            // The range is set before LoadConfig runs, and LoadConfig clamps the stored volume to
            // these same limits.
            _secondaryDisplayVideoVolumeNumber.Minimum = 1;
            _secondaryDisplayVideoVolumeNumber.Maximum = 100;
            _secondaryDisplayVideoVolumeNumber.Value = 100;
            _secondaryDisplayVideoVolumeNumber.AccessibleName = "广告视频音量";
            _secondaryDisplayAdIntervalComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayAdIntervalComboBox.AccessibleName = "广告图片更换时间";
            _secondaryDisplayAdFillScreenCheckBox.Text = "广告轮播自动铺满全屏";
            _secondaryDisplayAdFillScreenCheckBox.AccessibleName = "广告轮播自动铺满全屏";
            _secondaryDisplayKeypadModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayKeypadModeComboBox.AccessibleName = "键盘常驻位置";
            _secondaryDisplayKeypadAutoHideComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayKeypadAutoHideComboBox.AccessibleName = "键盘自动收起时间";
            _secondaryDisplayCameraComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondaryDisplayCameraComboBox.AccessibleName = "签名拍照摄像头";
            _secondarySignatureWaitComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondarySignatureWaitComboBox.AccessibleName = "消费签名等待时间";
            _secondarySignatureModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _secondarySignatureModeComboBox.AccessibleName = "签名处理方式";

            AddSecondaryRow(layout, "启用状态：", _secondaryDisplayEnabledCheckBox, 0);
            AddSecondaryRow(layout, "副屏幕：", _secondaryDisplayComboBox, 1);
            AddSecondaryRow(layout, "显示方式：", _secondaryDisplayFullScreenCheckBox, 2);
            AddSecondaryRow(layout, "虚拟键盘：", _secondaryDisplayKeyboardCheckBox, 3);
            AddSecondaryRow(layout, "默认播放声卡：", _secondaryDisplayAudioComboBox, 4);
            AddSecondaryRow(layout, "视频静音：", _secondaryDisplayMuteVideoCheckBox, 5);
            AddSecondaryRow(layout, "视频音量：", _secondaryDisplayVideoVolumeNumber, 6);
            AddSecondaryRow(layout, "广告图片更换时间：", _secondaryDisplayAdIntervalComboBox, 7);
            AddSecondaryRow(layout, "广告显示：", _secondaryDisplayAdFillScreenCheckBox, 8);
            AddSecondaryRow(layout, "键盘常驻位置：", _secondaryDisplayKeypadModeComboBox, 9);
            AddSecondaryRow(layout, "键盘自动收起时间：", _secondaryDisplayKeypadAutoHideComboBox, 10);
            AddSecondaryRow(layout, "拍照摄像头：", _secondaryDisplayCameraComboBox, 11);
            AddSecondaryRow(layout, "签名等待时间：", _secondarySignatureWaitComboBox, 12);
            AddSecondaryRow(layout, "签名处理方式：", _secondarySignatureModeComboBox, 13);

            var noteLabel = new Label
            {
                AutoSize = true,
                Text = "扫码仍由 Windows 系统或安卓端处理。副屏负责广告、支付账单、发券、虚拟键盘和会员消费签名。键盘自动收起只对键盘按钮模式生效。",
                Dock = DockStyle.Top,
                Padding = new Padding(0, 18, 0, 0)
            };
            // The note goes in the row after the last setting and spans both columns.
            layout.Controls.Add(noteLabel, 0, 14);
            layout.SetColumnSpan(noteLabel, 2);
        }

        /// <summary>
        /// Adds a label and its control in the given row. The row number also becomes the control's
        /// TabIndex, so tabbing on this tab follows the rows from top to bottom. ComboBoxes get a
        /// starting width of 420 before the left-and-right anchor stretches them to the column.
        /// </summary>
        private static void AddSecondaryRow(TableLayoutPanel layout, string labelText, Control control, int row)
        {
            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 8)
            };
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.Margin = new Padding(0, 6, 0, 6);
            control.TabIndex = row;
            if (control is ComboBox)
            {
                control.Width = 420;
            }

            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Sets screen-reader names for the designer controls and repeats those of the runtime
        /// controls. It also replaces the tray checkbox's visible text, not just its accessible
        /// name.
        /// </summary>
        private void ConfigureAccessibility()
        {
            tokenTextBox.AccessibleName = "授权码";
            portTextBox.AccessibleName = "端口";
            inputModeComboBox.AccessibleName = "输入方式";
            testSoundButton.AccessibleName = "测试提示音";
            appendKeyComboBox.AccessibleName = "追加按键";
            successSoundCheckBox.AccessibleName = "成功提示音";
            autoStartCheckBox.AccessibleName = "开机自动启动";
            // This sets the visible caption and overrides the designer text.
            minimizeToTrayCheckBox.Text = "启动成功后最小化到右下角托盘";
            minimizeToTrayCheckBox.AccessibleName = "启动成功后最小化到右下角托盘";
            autoConfigureNetworkCheckBox.AccessibleName = "端口变更时自动执行网络和防火墙配置";
            showScanResultsCheckBox.AccessibleName = "首页显示扫码结果";
            _enableCashierNoticeCheckBox.AccessibleName = "启用支付消息推送";
            _logCashierNoticeCheckBox.AccessibleName = "将支付消息写入本地日志";
            _memberConsumptionConfirmOnlyCheckBox.AccessibleName = "消费无需签名，直接确认";
            _takePhotoDuringSignatureCheckBox.AccessibleName = "签名时拍照";
            _shopNameTextBox.AccessibleName = "店铺名称";
            _blessingsTextBox.AccessibleName = "支付展示文字";
            _logoPathTextBox.AccessibleName = "支付 Logo";
            _uploadLogoButton.AccessibleName = "上传 Logo";
            _couponTimeoutComboBox.AccessibleName = "领券页显示时长";
            _couponReopenHotkeyTextBox.AccessibleName = "重新弹出领券页快捷键";
            keyboardHotkeyTextBox.AccessibleName = "密码键盘快捷键";
            recordRetentionComboBox.AccessibleName = "扫码结果保存";
            commandTextBox.AccessibleName = "命令预览";
            configureNetworkButton.AccessibleName = "立即执行服务配置";
            saveButton.AccessibleName = "保存设置";
            cancelButton.AccessibleName = "取消";
        }

        /// <summary>
        /// Numbers every first-tab control from 0 upward in the order it appears. This overrides
        /// the TabIndex values set earlier in the designer code and in BuildSettingsLayout.
        /// Inserting a control means adding a line at its position here.
        /// </summary>
        private void ApplySettingsTabOrder()
        {
            int index = 0;
            tokenTextBox.TabIndex = index++;
            portTextBox.TabIndex = index++;
            inputModeComboBox.TabIndex = index++;
            testSoundButton.TabIndex = index++;
            appendKeyComboBox.TabIndex = index++;
            successSoundCheckBox.TabIndex = index++;
            autoStartCheckBox.TabIndex = index++;
            minimizeToTrayCheckBox.TabIndex = index++;
            autoConfigureNetworkCheckBox.TabIndex = index++;
            showScanResultsCheckBox.TabIndex = index++;
            _enableCashierNoticeCheckBox.TabIndex = index++;
            _logCashierNoticeCheckBox.TabIndex = index++;
            _enableMemberSignatureCheckBox.TabIndex = index++;
            _memberConsumptionConfirmOnlyCheckBox.TabIndex = index++;
            _takePhotoDuringSignatureCheckBox.TabIndex = index++;
            _shopNameTextBox.TabIndex = index++;
            _blessingsTextBox.TabIndex = index++;
            _logoPathTextBox.TabIndex = index++;
            _uploadLogoButton.TabIndex = index++;
            _couponTimeoutComboBox.TabIndex = index++;
            _couponReopenHotkeyTextBox.TabIndex = index++;
            _cancelSignatureHotkeyTextBox.TabIndex = index++;
            _signatureSaveDirectoryTextBox.TabIndex = index++;
            _browseSignatureSaveDirectoryButton.TabIndex = index++;
            _signatureImageCompressionComboBox.TabIndex = index++;
            keyboardHotkeyTextBox.TabIndex = index++;
            recordRetentionComboBox.TabIndex = index++;
            commandTextBox.TabIndex = index++;
            configureNetworkButton.TabIndex = index++;
            saveButton.TabIndex = index++;
            cancelButton.TabIndex = index;
        }

        /// <summary>
        /// Searches child controls at every level by Name and moves the first match. A missing name
        /// is ignored silently, so a renamed designer label simply stays at its old position.
        /// </summary>
        private void MoveControl(string controlName, int x, int y)
        {
            Control control = Controls.Find(controlName, true).FirstOrDefault();
            if (control == null)
            {
                return;
            }

            control.Location = new Point(x, y);
        }

        /// <summary>
        /// TabStop is false, so these labels are skipped when tabbing even though they are given a
        /// TabIndex.
        /// </summary>
        private Label CreateRuntimeLabel(string name, string text, int x, int y, int tabIndex)
        {
            return new Label
            {
                AutoSize = true,
                Location = new Point(x, y),
                Name = name,
                TabIndex = tabIndex,
                TabStop = false,
                Text = text
            };
        }

        /// <summary>
        /// Copies the chosen image into the logo directory as cashier-logo plus the original
        /// extension. It then deletes the other cashier-logo.* files except the one the loaded
        /// settings name, so that when a .jpg replaces a .png no stale logo piles up while a
        /// cancelled dialog still finds its logo. A failed copy deletes nothing. Only the target
        /// file name is placed in the text box, and saving stores it.
        /// </summary>
        private void uploadLogoButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择支付 Logo";
                dialog.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.webp|所有文件|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                Directory.CreateDirectory(_cashierLogoDirectory);
                string extension = Path.GetExtension(dialog.FileName);
                string targetFileName = "cashier-logo" + extension;
                string targetPath = Path.Combine(_cashierLogoDirectory, targetFileName);
                // The current logo chosen again is already in place and isn't copied onto itself.
                if (!PersistencePaths.PathsEqual(dialog.FileName, targetPath))
                {
                    try
                    {
                        File.Copy(dialog.FileName, targetPath, true);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        MessageBox.Show(this, ex.Message, "上传 Logo 失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                string savedFileName = NormalizeLogoFileName(_initialConfig.CashierLogoFileName);
                foreach (string existingFile in Directory.EnumerateFiles(_cashierLogoDirectory, "cashier-logo.*"))
                {
                    string existingFileName = Path.GetFileName(existingFile);
                    if (!string.Equals(existingFileName, targetFileName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(existingFileName, savedFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(existingFile);
                    }
                }

                _logoPathTextBox.Text = targetFileName;
            }
        }

        /// <summary>
        /// Opens the folder picker on the current path only if that folder exists; otherwise the
        /// picker opens with no preset folder. Cancelling the dialog leaves the text unchanged.
        /// </summary>
        private void browseSignatureSaveDirectoryButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "选择签名文件保存位置",
                ShowNewFolderButton = true,
                SelectedPath = Directory.Exists(_signatureSaveDirectoryTextBox.Text.Trim())
                    ? _signatureSaveDirectoryTextBox.Text.Trim()
                    : string.Empty
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _signatureSaveDirectoryTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF, splits into lines, trims each line, drops blank lines,
        /// and joins the rest with CRLF. For example, "  Hi \r\n\r\n Thanks\r" becomes
        /// "Hi\r\nThanks". Null becomes an empty string.
        /// </summary>
        private static string NormalizeBlessingsText(string value)
        {
            return string.Join(
                "\r\n",
                (value ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n')
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim())
                    .Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// Keeps only the last path segment, so a full path such as C:\img\cashier-logo.png is
        /// stored as cashier-logo.png. Null or whitespace becomes an empty string.
        /// </summary>
        private static string NormalizeLogoFileName(string value)
        {
            string text = value?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(text) ? string.Empty : Path.GetFileName(text);
        }

        /// <summary>
        /// A stored file name takes priority. Otherwise the first cashier-logo.* file in the logo
        /// directory is used. If there is none, or the directory does not exist, the result is an
        /// empty string.
        /// </summary>
        private string ResolveLogoDisplayText(string logoFileName)
        {
            string normalizedFileName = NormalizeLogoFileName(logoFileName);
            if (!string.IsNullOrWhiteSpace(normalizedFileName))
            {
                return normalizedFileName;
            }

            string firstLogoFile = Directory.Exists(_cashierLogoDirectory)
                ? Directory.EnumerateFiles(_cashierLogoDirectory, "cashier-logo.*")
                    .Select(Path.GetFileName)
                    .FirstOrDefault()
                : null;

            return firstLogoFile ?? string.Empty;
        }

        /// <summary>
        /// Disposes the designer component container, if one exists, before the base form disposes
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the designer controls with their first layout and wires the button click
        /// handlers. AcceptButton and CancelButton make Enter and Escape act as Save and Cancel.
        /// Many of these positions and sizes are later overwritten by BuildSettingsLayout, and
        /// the labels exist only as locals, so they can be reached later only by Name.
        /// </summary>
        private void InitializeComponent()
        {
            tokenTextBox = new TextBox();
            portTextBox = new TextBox();
            inputModeComboBox = new ComboBox();
            appendKeyComboBox = new ComboBox();
            recordRetentionComboBox = new ComboBox();
            successSoundCheckBox = new CheckBox();
            autoStartCheckBox = new CheckBox();
            minimizeToTrayCheckBox = new CheckBox();
            autoConfigureNetworkCheckBox = new CheckBox();
            showScanResultsCheckBox = new CheckBox();
            keyboardHotkeyTextBox = new TextBox();
            commandTextBox = new TextBox();
            testSoundButton = new Button();
            configureNetworkButton = new Button();
            saveButton = new Button();
            cancelButton = new Button();
            Label tokenLabel = new Label();
            Label portLabel = new Label();
            Label inputModeLabel = new Label();
            Label appendKeyLabel = new Label();
            Label keyboardHotkeyLabel = new Label();
            Label recordRetentionLabel = new Label();
            Label commandLabel = new Label();
            SuspendLayout();
            //
            // tokenLabel
            //
            tokenLabel.AutoSize = true;
            tokenLabel.Location = new Point(18, 18);
            tokenLabel.Name = "tokenLabel";
            tokenLabel.Size = new Size(59, 12);
            tokenLabel.TabIndex = 0;
            tokenLabel.Text = "授权码：";
            //
            // tokenTextBox
            //
            tokenTextBox.Location = new Point(100, 14);
            tokenTextBox.Name = "tokenTextBox";
            tokenTextBox.ReadOnly = true;
            tokenTextBox.Size = new Size(388, 21);
            tokenTextBox.TabIndex = 1;
            //
            // portLabel
            //
            portLabel.AutoSize = true;
            portLabel.Location = new Point(18, 49);
            portLabel.Name = "portLabel";
            portLabel.Size = new Size(41, 12);
            portLabel.TabIndex = 2;
            portLabel.Text = "端口：";
            //
            // portTextBox
            //
            portTextBox.Location = new Point(100, 45);
            portTextBox.Name = "portTextBox";
            portTextBox.Size = new Size(130, 21);
            portTextBox.TabIndex = 3;
            //
            // inputModeLabel
            //
            inputModeLabel.AutoSize = true;
            inputModeLabel.Location = new Point(18, 82);
            inputModeLabel.Name = "inputModeLabel";
            inputModeLabel.Size = new Size(65, 12);
            inputModeLabel.TabIndex = 4;
            inputModeLabel.Text = "输入方式：";
            //
            // inputModeComboBox
            //
            inputModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            inputModeComboBox.FormattingEnabled = true;
            inputModeComboBox.Location = new Point(100, 78);
            inputModeComboBox.Name = "inputModeComboBox";
            inputModeComboBox.Size = new Size(180, 20);
            inputModeComboBox.TabIndex = 5;
            //
            // appendKeyLabel
            //
            appendKeyLabel.AutoSize = true;
            appendKeyLabel.Location = new Point(18, 114);
            appendKeyLabel.Name = "appendKeyLabel";
            appendKeyLabel.Size = new Size(65, 12);
            appendKeyLabel.TabIndex = 6;
            appendKeyLabel.Text = "追加按键：";
            //
            // appendKeyComboBox
            //
            appendKeyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            appendKeyComboBox.FormattingEnabled = true;
            appendKeyComboBox.Location = new Point(100, 110);
            appendKeyComboBox.Name = "appendKeyComboBox";
            appendKeyComboBox.Size = new Size(180, 20);
            appendKeyComboBox.TabIndex = 7;
            //
            // successSoundCheckBox
            //
            successSoundCheckBox.AutoSize = true;
            successSoundCheckBox.Location = new Point(20, 146);
            successSoundCheckBox.Name = "successSoundCheckBox";
            successSoundCheckBox.Size = new Size(96, 16);
            successSoundCheckBox.TabIndex = 8;
            successSoundCheckBox.Text = "成功提示音";
            successSoundCheckBox.UseVisualStyleBackColor = true;
            //
            // autoStartCheckBox
            //
            autoStartCheckBox.AutoSize = true;
            autoStartCheckBox.Location = new Point(140, 146);
            autoStartCheckBox.Name = "autoStartCheckBox";
            autoStartCheckBox.Size = new Size(96, 16);
            autoStartCheckBox.TabIndex = 9;
            autoStartCheckBox.Text = "开机自动启动";
            autoStartCheckBox.UseVisualStyleBackColor = true;
            //
            // minimizeToTrayCheckBox
            //
            minimizeToTrayCheckBox.AutoSize = true;
            minimizeToTrayCheckBox.Location = new Point(260, 146);
            minimizeToTrayCheckBox.Name = "minimizeToTrayCheckBox";
            minimizeToTrayCheckBox.Size = new Size(96, 16);
            minimizeToTrayCheckBox.TabIndex = 10;
            minimizeToTrayCheckBox.Text = "最小化到托盘";
            minimizeToTrayCheckBox.UseVisualStyleBackColor = true;
            //
            // autoConfigureNetworkCheckBox
            //
            autoConfigureNetworkCheckBox.AutoSize = true;
            autoConfigureNetworkCheckBox.Location = new Point(20, 171);
            autoConfigureNetworkCheckBox.Name = "autoConfigureNetworkCheckBox";
            autoConfigureNetworkCheckBox.Size = new Size(240, 16);
            autoConfigureNetworkCheckBox.TabIndex = 11;
            autoConfigureNetworkCheckBox.Text = "端口变更时自动执行网络和防火墙配置";
            autoConfigureNetworkCheckBox.UseVisualStyleBackColor = true;
            //
            // showScanResultsCheckBox
            //
            showScanResultsCheckBox.AutoSize = true;
            showScanResultsCheckBox.Location = new Point(272, 171);
            showScanResultsCheckBox.Name = "showScanResultsCheckBox";
            showScanResultsCheckBox.Size = new Size(216, 16);
            showScanResultsCheckBox.TabIndex = 12;
            showScanResultsCheckBox.Text = "首页显示扫码结果（可用 F8 切换）";
            showScanResultsCheckBox.UseVisualStyleBackColor = true;
            //
            // keyboardHotkeyLabel
            //
            keyboardHotkeyLabel.AutoSize = true;
            keyboardHotkeyLabel.Location = new Point(18, 198);
            keyboardHotkeyLabel.Name = "keyboardHotkeyLabel";
            keyboardHotkeyLabel.Size = new Size(101, 12);
            keyboardHotkeyLabel.TabIndex = 13;
            keyboardHotkeyLabel.Text = "密码键盘快捷键：";
            //
            // keyboardHotkeyTextBox
            //
            keyboardHotkeyTextBox.Location = new Point(125, 194);
            keyboardHotkeyTextBox.Name = "keyboardHotkeyTextBox";
            keyboardHotkeyTextBox.Size = new Size(180, 21);
            keyboardHotkeyTextBox.TabIndex = 14;
            //
            // recordRetentionLabel
            //
            recordRetentionLabel.AutoSize = true;
            recordRetentionLabel.Location = new Point(18, 228);
            recordRetentionLabel.Name = "recordRetentionLabel";
            recordRetentionLabel.Size = new Size(89, 12);
            recordRetentionLabel.TabIndex = 15;
            recordRetentionLabel.Text = "扫码结果保存：";
            //
            // recordRetentionComboBox
            //
            recordRetentionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            recordRetentionComboBox.FormattingEnabled = true;
            recordRetentionComboBox.Location = new Point(125, 224);
            recordRetentionComboBox.Name = "recordRetentionComboBox";
            recordRetentionComboBox.Size = new Size(180, 20);
            recordRetentionComboBox.TabIndex = 16;
            //
            // commandLabel
            //
            commandLabel.AutoSize = true;
            commandLabel.Location = new Point(18, 258);
            commandLabel.Name = "commandLabel";
            commandLabel.Size = new Size(65, 12);
            commandLabel.TabIndex = 17;
            commandLabel.Text = "命令预览：";
            //
            // commandTextBox
            //
            commandTextBox.Location = new Point(20, 276);
            commandTextBox.Multiline = true;
            commandTextBox.Name = "commandTextBox";
            commandTextBox.ReadOnly = true;
            commandTextBox.ScrollBars = ScrollBars.Vertical;
            commandTextBox.Size = new Size(468, 120);
            commandTextBox.TabIndex = 18;
            //
            // testSoundButton
            //
            testSoundButton.Location = new Point(294, 76);
            testSoundButton.Name = "testSoundButton";
            testSoundButton.Size = new Size(92, 24);
            testSoundButton.TabIndex = 19;
            testSoundButton.Text = "测试提示音";
            testSoundButton.UseVisualStyleBackColor = true;
            testSoundButton.Click += testSoundButton_Click;
            //
            // configureNetworkButton
            //
            configureNetworkButton.Location = new Point(352, 402);
            configureNetworkButton.Name = "configureNetworkButton";
            configureNetworkButton.Size = new Size(136, 28);
            configureNetworkButton.TabIndex = 20;
            configureNetworkButton.Text = "立即执行服务配置";
            configureNetworkButton.UseVisualStyleBackColor = true;
            configureNetworkButton.Click += configureNetworkButton_Click;
            //
            // saveButton
            //
            saveButton.Location = new Point(230, 442);
            saveButton.Name = "saveButton";
            saveButton.Size = new Size(116, 30);
            saveButton.TabIndex = 21;
            saveButton.Text = "保存设置(&S)";
            saveButton.UseVisualStyleBackColor = true;
            saveButton.Click += saveButton_Click;
            //
            // cancelButton
            //
            cancelButton.Location = new Point(372, 442);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(116, 30);
            cancelButton.TabIndex = 22;
            cancelButton.Text = "取消";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += cancelButton_Click;
            //
            // SettingsForm
            //
            AcceptButton = saveButton;
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(510, 486);
            Controls.Add(cancelButton);
            Controls.Add(saveButton);
            Controls.Add(configureNetworkButton);
            Controls.Add(testSoundButton);
            Controls.Add(commandTextBox);
            Controls.Add(commandLabel);
            Controls.Add(recordRetentionComboBox);
            Controls.Add(recordRetentionLabel);
            Controls.Add(keyboardHotkeyTextBox);
            Controls.Add(keyboardHotkeyLabel);
            Controls.Add(showScanResultsCheckBox);
            Controls.Add(autoConfigureNetworkCheckBox);
            Controls.Add(minimizeToTrayCheckBox);
            Controls.Add(autoStartCheckBox);
            Controls.Add(successSoundCheckBox);
            Controls.Add(appendKeyComboBox);
            Controls.Add(appendKeyLabel);
            Controls.Add(inputModeComboBox);
            Controls.Add(inputModeLabel);
            Controls.Add(portTextBox);
            Controls.Add(portLabel);
            Controls.Add(tokenTextBox);
            Controls.Add(tokenLabel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "软件设置";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
