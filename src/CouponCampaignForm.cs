/*
 * Edits an in-memory list of coupon campaigns fetched from CouponService and writes the whole list
 * back only when Save passes validation. Choosing a campaign in the left list with Enter or a
 * double-click first copies the editor fields into the previously loaded campaign, then fills the
 * editor from the new one, so unsaved edits follow the user between campaigns. _current marks
 * which campaign the editor belongs to, and _loadingCampaign mutes the list's selection handlers
 * during programmatic changes. The editor panel is built lazily on first load, and uploaded images
 * and sounds are copied into the asset directory under fresh names, of which only the names reach
 * the campaign. The ignored-amount list is edited in a separate dialog and saved straight away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;

namespace ScanReceiver;

/// <summary>
/// Every editor control is created as a field at construction, even before the editor panel that
/// hosts most of them is placed on screen.
/// </summary>
public sealed class CouponCampaignForm : Form
{
    /// <summary>
    /// Extensions, compared case-insensitively, that count as sound files when a whole folder is
    /// imported; other files in the folder are skipped.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".ogg" };
    private readonly CouponService _couponService;
    private readonly string _assetDirectory;
    /// <summary>
    /// Put in front of the audio label text to tell a folder of sounds from a single sound file;
    /// ApplyAudioLabelToCampaign reads the prefix back at the start of the trimmed label to decide
    /// which campaign field to fill, so the two prefixes must stay distinct.
    /// </summary>
    private const string AudioDirectoryPrefix = "[目录] ";
    private const string AudioFilePrefix = "[单文件] ";
    /// <summary>
    /// Campaign whose values the editor currently shows and will write back into; null when nothing
    /// is loaded, and then editor contents are never applied to any campaign.
    /// </summary>
    private CouponCampaign? _current;
    /// <summary>
    /// Set while the code changes the list selection or fills the editor, so the selection handlers
    /// return early instead of showing the hint or reloading.
    /// </summary>
    private bool _loadingCampaign;
    /// <summary>
    /// True once BuildEditorPanel's result sits in _editorHost; before that the editor controls
    /// exist but are not shown.
    /// </summary>
    private bool _editorBuilt;
    /// <summary>
    /// Working copy of all campaigns; edits land here and reach the service only through SaveAll.
    /// </summary>
    private readonly List<CouponCampaign> _campaigns = new();
    /// <summary>
    /// Layers of the loaded campaign while it is edited; the layer list box binds copies of these,
    /// and ApplyEditorToCampaign stores fresh copies into the campaign.
    /// </summary>
    private readonly List<CouponTextLayer> _textLayers = new();
    private readonly ListBox _campaignListBox = new();
    private readonly TextBox _nameTextBox = new();
    private readonly TextBox _amountTextBox = new();
    private readonly ComboBox _matchModeComboBox = new();
    private readonly ComboBox _dispatchModeComboBox = new();
    private readonly NumericUpDown _randomRatioNumeric = new();
    private readonly TextBox _manualHotkeyTextBox = new();
    private readonly Label _qrFileLabel = new();
    private readonly Button _uploadQrButton = new();
    private readonly Button _clearQrButton = new();
    private readonly ComboBox _scheduleTypeComboBox = new();
    private readonly CheckedListBox _weekdayList = new();
    private readonly CheckedListBox _monthDayList = new();
    private readonly TextBox _timeStartTextBox = new();
    private readonly TextBox _timeEndTextBox = new();
    private readonly Button _addTimeRuleButton = new();
    private readonly Button _deleteTimeRuleButton = new();
    private readonly ListBox _timeRuleListBox = new();
    private readonly ListBox _textLayerListBox = new();
    private readonly Button _addTextLayerButton = new();
    private readonly Button _editTextLayerButton = new();
    private readonly Button _deleteTextLayerButton = new();
    private readonly Button _visualEditorButton = new();
    private readonly TextBox _backgroundColorTextBox = new();
    private readonly TextBox _textColorTextBox = new();
    private readonly Button _pickBackgroundColorButton = new();
    private readonly Button _pickTextColorButton = new();
    private readonly Label _backgroundFileLabel = new();
    private readonly Button _uploadBackgroundButton = new();
    private readonly Button _clearBackgroundButton = new();
    private readonly Label _audioFileLabel = new();
    private readonly Button _uploadAudioButton = new();
    private readonly Button _clearAudioButton = new();
    private readonly ContextMenu _audioMenu = new();
    private readonly Button _newButton = new();
    private readonly Button _duplicateButton = new();
    private readonly Button _deleteButton = new();
    private readonly Button _ignoreAmountsButton = new();
    private readonly Button _saveButton = new();
    private readonly Button _cancelButton = new();
    private readonly Label _statusLabel = new();
    private readonly Panel _editorHost = new();

    /// <summary>
    /// The service is read immediately, so the list is already filled when the form opens;
    /// assetDirectory receives every uploaded image and sound.
    /// </summary>
    public CouponCampaignForm(CouponService couponService, string assetDirectory)
    {
        _couponService = couponService;
        _assetDirectory = assetDirectory;
        InitializeComponent();
        LoadCampaigns();
        BindCampaignList();
    }

    /// <summary>
    /// Sets up combo items, event wiring and the outer grid: a fixed 330-pixel campaign list on the
    /// left, the editor host on the right and a 56-pixel button row under it. The editor host stays
    /// empty here; only EnsureEditorBuilt fills it. Save and Cancel become the form's accept and
    /// cancel buttons. The two Update calls run before any combo item is chosen, so dispatch
    /// behaves as automatic and both day lists start disabled.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "营销发券";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1400, 900);
        Size = new Size(1520, 980);
        KeyPreview = true;

        _matchModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _matchModeComboBox.Items.AddRange(new object[] { "大于或等于支付金额", "等于支付金额" });
        _dispatchModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _dispatchModeComboBox.Items.AddRange(new object[] { "支付自动发券", "手动发券", "团购发券" });
        _dispatchModeComboBox.SelectedIndexChanged += (_, _) => UpdateDispatchModeUi();
        _scheduleTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _scheduleTypeComboBox.Items.AddRange(new object[] { "每日发券", "每周发券", "每月发券" });
        _scheduleTypeComboBox.SelectedIndexChanged += (_, _) => UpdateScheduleUi();

        _randomRatioNumeric.Minimum = 1;
        _randomRatioNumeric.Maximum = 100;
        _randomRatioNumeric.Value = 100;

        _weekdayList.CheckOnClick = true;
        _weekdayList.Items.AddRange(new object[] { "周一", "周二", "周三", "周四", "周五", "周六", "周日" });
        _monthDayList.CheckOnClick = true;
        _monthDayList.Items.AddRange(Enumerable.Range(1, 31).Select(day => (object)(day + "号")).ToArray());

        _timeStartTextBox.MaxLength = 5;
        _timeEndTextBox.MaxLength = 5;
        _timeStartTextBox.TextChanged += (_, _) => AutoFormatTimeBox(_timeStartTextBox);
        _timeEndTextBox.TextChanged += (_, _) => AutoFormatTimeBox(_timeEndTextBox);

        _textLayerListBox.DisplayMember = "Text";

        _newButton.Text = "新增";
        _duplicateButton.Text = "复制";
        _deleteButton.Text = "删除";
        _saveButton.Text = "保存";
        _cancelButton.Text = "取消";
        _uploadQrButton.Text = "上传发券图片";
        _clearQrButton.Text = "清空";
        _uploadBackgroundButton.Text = "上传背景图";
        _clearBackgroundButton.Text = "清空";
        _uploadAudioButton.Text = "上传自定义领券提示音";
        _clearAudioButton.Text = "清空";
        _pickBackgroundColorButton.Text = "选择颜色";
        _pickTextColorButton.Text = "选择颜色";
        _addTextLayerButton.Text = "新增文字";
        _editTextLayerButton.Text = "编辑文字";
        _deleteTextLayerButton.Text = "删除文字";
        _visualEditorButton.Text = "可视化编辑";
        _addTimeRuleButton.Text = "添加时间";
        _deleteTimeRuleButton.Text = "删除时间";
        ConfigureStandardSizes();

        _newButton.Click += (_, _) => AddCampaign();
        _duplicateButton.Click += (_, _) => DuplicateCampaign();
        _deleteButton.Click += (_, _) => DeleteCampaign();
        _ignoreAmountsButton.Text = "营销发券忽略金额名单";
        _ignoreAmountsButton.AccessibleName = "营销发券忽略金额名单";
        _ignoreAmountsButton.Click += (_, _) => EditIgnoredPaymentAmounts();
        _saveButton.Click += (_, _) => SaveAll();
        _cancelButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        _campaignListBox.SelectedIndexChanged += (_, _) => ShowSelectionHint();
        _campaignListBox.DoubleClick += (_, _) => LoadSelectedCampaignFromList();
        _campaignListBox.KeyDown += CampaignListBox_KeyDown;

        _uploadQrButton.Click += (_, _) => UploadFile(_qrFileLabel, "发券图片|*.png;*.jpg;*.jpeg;*.gif;*.webp|所有文件|*.*", "coupon-media");
        _clearQrButton.Click += (_, _) => _qrFileLabel.Text = string.Empty;
        _uploadBackgroundButton.Click += (_, _) => UploadFile(_backgroundFileLabel, "背景图片|*.png;*.jpg;*.jpeg;*.gif;*.webp|所有文件|*.*", "coupon-bg");
        _clearBackgroundButton.Click += (_, _) => _backgroundFileLabel.Text = string.Empty;
        _audioMenu.MenuItems.Add("上传单个提示音", (_, _) => UploadSingleAudio());
        _audioMenu.MenuItems.Add("上传目录随机播放", (_, _) => UploadAudioDirectory());
        _uploadAudioButton.Click += (_, _) => _audioMenu.Show(_uploadAudioButton, new Point(0, _uploadAudioButton.Height));
        _clearAudioButton.Click += (_, _) => _audioFileLabel.Text = string.Empty;
        _pickBackgroundColorButton.Click += (_, _) => PickColor(_backgroundColorTextBox);
        _pickTextColorButton.Click += (_, _) => PickColor(_textColorTextBox);
        _addTextLayerButton.Click += (_, _) => AddTextLayer();
        _editTextLayerButton.Click += (_, _) => EditSelectedTextLayer();
        _deleteTextLayerButton.Click += (_, _) => DeleteSelectedTextLayer();
        _visualEditorButton.Click += (_, _) => OpenVisualEditor();
        _addTimeRuleButton.Click += (_, _) => AddTimeRule();
        _deleteTimeRuleButton.Click += (_, _) => DeleteSelectedTimeRule();
        ConfigureAccessibleNames();

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(12),
            TabStop = false
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330f));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));

        _editorHost.Dock = DockStyle.Fill;
        _editorHost.TabStop = false;

        root.Controls.Add(BuildLeftPanel(), 0, 0);
        root.Controls.Add(_editorHost, 1, 0);
        root.Controls.Add(BuildBottomPanel(), 1, 1);
        Controls.Add(root);

        AcceptButton = _saveButton;
        CancelButton = _cancelButton;
        SetTabOrder();
        UpdateDispatchModeUi();
        UpdateScheduleUi();
        Shown += (_, _) => _campaignListBox.Focus();
    }

    /// <summary>
    /// Text boxes, combos and the numeric box get a 24-pixel height; buttons get at least 88 by 30,
    /// and AutoSize lets a longer caption widen a button instead of being cut off.
    /// </summary>
    private void ConfigureStandardSizes()
    {
        foreach (var textBox in new[] { _nameTextBox, _amountTextBox, _manualHotkeyTextBox, _timeStartTextBox, _timeEndTextBox, _backgroundColorTextBox, _textColorTextBox })
        {
            textBox.MinimumSize = new Size(0, 24);
            textBox.Height = 24;
        }

        foreach (var comboBox in new[] { _matchModeComboBox, _dispatchModeComboBox, _scheduleTypeComboBox })
        {
            comboBox.MinimumSize = new Size(0, 24);
            comboBox.Height = 24;
        }

        _randomRatioNumeric.MinimumSize = new Size(0, 24);
        _randomRatioNumeric.Height = 24;

        foreach (var button in new[]
                 {
                     _newButton, _duplicateButton, _deleteButton, _saveButton, _cancelButton, _ignoreAmountsButton,
                     _uploadQrButton, _clearQrButton, _uploadBackgroundButton, _clearBackgroundButton,
                     _uploadAudioButton, _clearAudioButton, _pickBackgroundColorButton, _pickTextColorButton,
                     _addTextLayerButton, _editTextLayerButton, _deleteTextLayerButton, _visualEditorButton,
                     _addTimeRuleButton, _deleteTimeRuleButton
                 })
        {
            button.Height = 30;
            button.MinimumSize = new Size(88, 30);
            button.AutoSize = true;
        }
    }

    /// <summary>
    /// The campaign list fills the height above a fixed 78-pixel area of two 38-pixel button rows:
    /// new, copy and delete on the first, the ignored-amount editor on the second.
    /// </summary>
    private Control BuildLeftPanel()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, TabStop = false };
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));

        _campaignListBox.Dock = DockStyle.Fill;
        panel.Controls.Add(_campaignListBox, 0, 0);

        var buttonArea = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, TabStop = false };
        buttonArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        buttonArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));

        var campaignButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, TabStop = false };
        campaignButtons.Controls.AddRange(new Control[] { _newButton, _duplicateButton, _deleteButton });

        var extraButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, TabStop = false };
        extraButtons.Controls.Add(_ignoreAmountsButton);

        buttonArea.Controls.Add(campaignButtons, 0, 0);
        buttonArea.Controls.Add(extraButtons, 0, 1);
        panel.Controls.Add(buttonArea, 0, 1);
        return panel;
    }

    /// <summary>
    /// Four columns alternate fixed 130-pixel label columns with field columns that share the rest
    /// 55 to 45; each AddLabeledControl call puts its label in the given column and the control one
    /// to the right, and the name box spans three columns. The grid docks to the top with AutoSize
    /// inside an AutoScroll panel, so when rows outgrow the window the panel scrolls rather than
    /// squeezing them.
    /// </summary>
    private Control BuildEditorPanel()
    {
        var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, TabStop = false };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            Padding = new Padding(0, 0, 8, 8),
            TabStop = false
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));

        AddLabeledControl(layout, "活动名称", _nameTextBox, 0, 0, 3);
        AddLabeledControl(layout, "支付金额", _amountTextBox, 0, 1);
        AddLabeledControl(layout, "金额匹配方式", _matchModeComboBox, 2, 1);
        AddLabeledControl(layout, "发券模式", _dispatchModeComboBox, 0, 2);
        AddLabeledControl(layout, "发券随机比", _randomRatioNumeric, 2, 2);
        AddLabeledControl(layout, "手动发券快捷键", _manualHotkeyTextBox, 0, 3);
        AddFileRow(layout, "发券图片", _qrFileLabel, _uploadQrButton, _clearQrButton, 0, 4);
        AddLabeledControl(layout, "发券周期", _scheduleTypeComboBox, 0, 5);
        AddLabeledControl(layout, "每周发券", _weekdayList, 2, 5);
        AddLabeledControl(layout, "每月发券", _monthDayList, 0, 6);
        AddTimeRuleRow(layout, 0, 7);
        AddLabeledControl(layout, "文字图层", _textLayerListBox, 0, 8);

        var layerButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            TabStop = false
        };
        layerButtons.Controls.AddRange(new Control[] { _addTextLayerButton, _editTextLayerButton, _deleteTextLayerButton, _visualEditorButton });
        // The layer buttons take the right-hand label and field pair of row 8, beside the layer
        // list.
        layout.Controls.Add(MakeLabel("图层操作"), 2, 8);
        layout.Controls.Add(layerButtons, 3, 8);

        AddLabeledControl(layout, "背景颜色", _backgroundColorTextBox, 0, 9);
        // Each color picker sits in column 2, right after the text box it fills.
        layout.Controls.Add(_pickBackgroundColorButton, 2, 9);
        AddLabeledControl(layout, "文字默认颜色", _textColorTextBox, 0, 10);
        layout.Controls.Add(_pickTextColorButton, 2, 10);
        AddFileRow(layout, "背景图", _backgroundFileLabel, _uploadBackgroundButton, _clearBackgroundButton, 0, 11);
        AddFileRow(layout, "提示音", _audioFileLabel, _uploadAudioButton, _clearAudioButton, 0, 12);

        scrollPanel.Controls.Add(layout);
        return scrollPanel;
    }

    /// <summary>
    /// The status text takes all spare width while the button column sizes to its content; with
    /// right-to-left flow, Cancel, added first, lands at the far right and Save to its left.
    /// </summary>
    private Control BuildBottomPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            TabStop = false,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.AutoSize)
            }
        };

        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, TabStop = false };
        buttons.Controls.Add(_cancelButton);
        buttons.Controls.Add(_saveButton);

        panel.Controls.Add(_statusLabel, 0, 0);
        panel.Controls.Add(buttons, 1, 0);
        return panel;
    }

    /// <summary>
    /// Names read out by screen readers; the file value labels get theirs from AddFileRow instead.
    /// </summary>
    private void ConfigureAccessibleNames()
    {
        _campaignListBox.AccessibleName = "活动列表";
        _nameTextBox.AccessibleName = "活动名称";
        _amountTextBox.AccessibleName = "支付金额";
        _matchModeComboBox.AccessibleName = "金额匹配方式";
        _dispatchModeComboBox.AccessibleName = "发券模式";
        _randomRatioNumeric.AccessibleName = "发券随机比";
        _manualHotkeyTextBox.AccessibleName = "手动发券快捷键";
        _uploadQrButton.AccessibleName = "上传发券图片";
        _clearQrButton.AccessibleName = "清空发券图片";
        _scheduleTypeComboBox.AccessibleName = "发券周期";
        _weekdayList.AccessibleName = "每周发券";
        _monthDayList.AccessibleName = "每月发券";
        _timeStartTextBox.AccessibleName = "开始时间";
        _timeEndTextBox.AccessibleName = "结束时间";
        _addTimeRuleButton.AccessibleName = "添加发券时间";
        _deleteTimeRuleButton.AccessibleName = "删除发券时间";
        _timeRuleListBox.AccessibleName = "发券时间列表";
        _textLayerListBox.AccessibleName = "文字图层";
        _addTextLayerButton.AccessibleName = "新增文字图层";
        _editTextLayerButton.AccessibleName = "编辑文字图层";
        _deleteTextLayerButton.AccessibleName = "删除文字图层";
        _visualEditorButton.AccessibleName = "可视化编辑";
        _backgroundColorTextBox.AccessibleName = "背景颜色";
        _textColorTextBox.AccessibleName = "文字默认颜色";
        _pickBackgroundColorButton.AccessibleName = "选择背景颜色";
        _pickTextColorButton.AccessibleName = "选择文字颜色";
        _uploadBackgroundButton.AccessibleName = "上传背景图";
        _clearBackgroundButton.AccessibleName = "清空背景图";
        _uploadAudioButton.AccessibleName = "上传自定义领券提示音";
        _clearAudioButton.AccessibleName = "清空提示音";
        _newButton.AccessibleName = "新增活动";
        _duplicateButton.AccessibleName = "复制活动";
        _deleteButton.AccessibleName = "删除活动";
        _saveButton.AccessibleName = "保存";
        _cancelButton.AccessibleName = "取消";
    }

    /// <summary>
    /// Numbers the controls in reading order; the last assignment skips the increment because
    /// nothing follows Cancel.
    /// </summary>
    private void SetTabOrder()
    {
        var index = 0;
        _campaignListBox.TabIndex = index++;
        _newButton.TabIndex = index++;
        _ignoreAmountsButton.TabIndex = index++;
        _duplicateButton.TabIndex = index++;
        _deleteButton.TabIndex = index++;
        _nameTextBox.TabIndex = index++;
        _amountTextBox.TabIndex = index++;
        _matchModeComboBox.TabIndex = index++;
        _dispatchModeComboBox.TabIndex = index++;
        _randomRatioNumeric.TabIndex = index++;
        _manualHotkeyTextBox.TabIndex = index++;
        _uploadQrButton.TabIndex = index++;
        _clearQrButton.TabIndex = index++;
        _scheduleTypeComboBox.TabIndex = index++;
        _weekdayList.TabIndex = index++;
        _monthDayList.TabIndex = index++;
        _timeStartTextBox.TabIndex = index++;
        _timeEndTextBox.TabIndex = index++;
        _addTimeRuleButton.TabIndex = index++;
        _deleteTimeRuleButton.TabIndex = index++;
        _timeRuleListBox.TabIndex = index++;
        _textLayerListBox.TabIndex = index++;
        _addTextLayerButton.TabIndex = index++;
        _editTextLayerButton.TabIndex = index++;
        _deleteTextLayerButton.TabIndex = index++;
        _visualEditorButton.TabIndex = index++;
        _backgroundColorTextBox.TabIndex = index++;
        _pickBackgroundColorButton.TabIndex = index++;
        _textColorTextBox.TabIndex = index++;
        _pickTextColorButton.TabIndex = index++;
        _uploadBackgroundButton.TabIndex = index++;
        _clearBackgroundButton.TabIndex = index++;
        _uploadAudioButton.TabIndex = index++;
        _clearAudioButton.TabIndex = index++;
        _saveButton.TabIndex = index++;
        _cancelButton.TabIndex = index;
    }

    /// <summary>
    /// Replaces the working list with the service's campaigns; BindCampaignList must follow for the
    /// list box to show them.
    /// </summary>
    private void LoadCampaigns()
    {
        _campaigns.Clear();
        _campaigns.AddRange(_couponService.GetCampaigns());
    }

    /// <summary>
    /// Rebinds after campaigns are added or removed. DataSource goes to null first so the list box
    /// re-reads the same List object, which raises no change events of its own.
    /// </summary>
    private void BindCampaignList()
    {
        _campaignListBox.DataSource = null;
        // Mono restores the old binding position on rebinding, past the end once the last item went.
        _campaignListBox.BindingContext = new BindingContext();
        _campaignListBox.DisplayMember = "Name";
        _campaignListBox.DataSource = _campaigns;

        // With campaigns present, the first one is selected under the loading flag so no handler
        // runs, and _current is cleared: nothing is loaded into the editor, and a later load will
        // not write the editor's leftover contents into any campaign. Callers that want their
        // edits kept must apply them before calling this.
        if (_campaigns.Count > 0)
        {
            _loadingCampaign = true;
            _campaignListBox.SelectedIndex = 0;
            _loadingCampaign = false;
            _current = null;
            ShowSelectionHint();
            return;
        }

        // Empty list: the editor is reset to defaults if it exists; if it was never built there is
        // nothing to clear.
        _current = null;
        if (_editorBuilt)
        {
            ClearEditor();
        }
    }

    /// <summary>
    /// Moving the selection only updates the status hint; loading waits for Enter or a
    /// double-click, so browsing the list never replaces what the editor shows.
    /// </summary>
    private void ShowSelectionHint()
    {
        if (_loadingCampaign)
        {
            return;
        }

        _statusLabel.Text = _campaignListBox.SelectedItem == null ? string.Empty : "已选中活动，按回车加载详情。";
    }

    private void CampaignListBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }

        // Marked handled and suppressed so the Enter is not passed on as a key press after the
        // load.
        e.Handled = true;
        e.SuppressKeyPress = true;
        LoadSelectedCampaignFromList();
    }

    /// <summary>
    /// Writes the editor back into the previously loaded campaign before switching, so edits
    /// survive moving between campaigns without saving. If the selection is not a CouponCampaign,
    /// _current becomes null and LoadCurrentCampaign clears the editor.
    /// </summary>
    private void LoadSelectedCampaignFromList()
    {
        if (_loadingCampaign)
        {
            return;
        }

        if (_current != null)
        {
            ApplyEditorToCampaign(_current);
        }

        _current = _campaignListBox.SelectedItem as CouponCampaign;
        EnsureEditorBuilt();
        LoadCurrentCampaign();
        _statusLabel.Text = _current == null ? string.Empty : "已加载活动详情。";
    }

    /// <summary>
    /// Builds the editor panel once, on first load. Layout is suspended while the panel is swapped
    /// in, and the dispatch and schedule rules are applied again afterward so the new controls
    /// start in the right enabled and visible states.
    /// </summary>
    private void EnsureEditorBuilt()
    {
        if (_editorBuilt)
        {
            return;
        }

        _editorHost.SuspendLayout();
        try
        {
            _editorHost.Controls.Clear();
            _editorHost.Controls.Add(BuildEditorPanel());
            _editorBuilt = true;
            UpdateDispatchModeUi();
            UpdateScheduleUi();
        }
        finally
        {
            _editorHost.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Fills every editor control from _current under the loading flag; the finally block resets
    /// the flag even when a control throws or _current is null.
    /// </summary>
    private void LoadCurrentCampaign()
    {
        _loadingCampaign = true;
        try
        {
            if (_current == null)
            {
                ClearEditor();
                return;
            }

            var campaign = _current;
            _nameTextBox.Text = campaign.Name;
            // At most two decimals in invariant culture: 12.50 shows as 12.5 and 20 as 20.
            _amountTextBox.Text = campaign.PaymentAmount.ToString("0.##", CultureInfo.InvariantCulture);
            // Only a stored mode equal to eq, ignoring case, selects the second item; anything
            // else, null included, selects the first, which ApplyEditorToCampaign writes back as
            // gte.
            _matchModeComboBox.SelectedIndex = string.Equals(campaign.PaymentMatchMode, "eq", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _dispatchModeComboBox.SelectedIndex = GetDispatchModeIndex(campaign.DispatchMode);
            // Clamped because giving the NumericUpDown a value outside 1 to 100 would throw; a
            // stored 0 shows as 1 and 250 as 100.
            _randomRatioNumeric.Value = Math.Max(1, Math.Min(100, campaign.RandomRatio));
            _manualHotkeyTextBox.Text = campaign.ManualHotkey ?? string.Empty;
            _qrFileLabel.Text = campaign.QrImageFileName ?? string.Empty;
            _backgroundFileLabel.Text = campaign.BackgroundImageFileName ?? string.Empty;
            // The label carries a prefix that marks a folder or a single file; see
            // BuildAudioLabel.
            _audioFileLabel.Text = BuildAudioLabel(campaign.AudioFileName, campaign.AudioDirectoryName);
            _backgroundColorTextBox.Text = campaign.BackgroundColor ?? string.Empty;
            _textColorTextBox.Text = campaign.TextColor ?? string.Empty;

            // Unknown or empty schedule types show as the first, daily item.
            if (string.Equals(campaign.ScheduleType, "weekly", StringComparison.OrdinalIgnoreCase))
            {
                _scheduleTypeComboBox.SelectedIndex = 1;
            }
            else if (string.Equals(campaign.ScheduleType, "monthly", StringComparison.OrdinalIgnoreCase))
            {
                _scheduleTypeComboBox.SelectedIndex = 2;
            }
            else
            {
                _scheduleTypeComboBox.SelectedIndex = 0;
            }

            // Weekday items start at index 0 while stored values start at 1, so item i is checked
            // when i + 1 is stored: 1 checks the first item, 7 the last.
            for (var i = 0; i < _weekdayList.Items.Count; i++)
            {
                _weekdayList.SetItemChecked(i, campaign.Weekdays.Contains(i + 1));
            }

            // Same offset for month days: item 0 stands for day 1 and item 30 for day 31.
            for (var i = 0; i < _monthDayList.Items.Count; i++)
            {
                _monthDayList.SetItemChecked(i, campaign.MonthDays.Contains(i + 1));
            }

            // The stored string may hold several ranges joined by separators; each piece becomes a
            // list entry as written.
            _timeRuleListBox.Items.Clear();
            foreach (var range in SplitTimeRanges(campaign.TimeRanges))
            {
                _timeRuleListBox.Items.Add(range);
            }

            _textLayers.Clear();
            // Layers are copied, so editing does not touch the campaign until
            // ApplyEditorToCampaign writes them back.
            if (campaign.TextLayers != null && campaign.TextLayers.Length > 0)
            {
                _textLayers.AddRange(CloneLayers(campaign.TextLayers));
            }
            else
            {
                // A campaign with no layers but separate top and bottom texts gets them turned
                // into layers at fixed spots, the top at (32, 36) in size 22 and the bottom at
                // (32, 420) in size 18; the next apply stores them as real layers.
                if (!string.IsNullOrWhiteSpace(campaign.TopText))
                {
                    _textLayers.Add(new CouponTextLayer
                    {
                        Text = campaign.TopText,
                        X = 32,
                        Y = 36,
                        FontSize = 22,
                        Color = "#FF222222",
                        Visible = true
                    });
                }

                if (!string.IsNullOrWhiteSpace(campaign.BottomText))
                {
                    _textLayers.Add(new CouponTextLayer
                    {
                        Text = campaign.BottomText,
                        X = 32,
                        Y = 420,
                        FontSize = 18,
                        Color = "#FF444444",
                        Visible = true
                    });
                }
            }

            // Called directly because setting a combo to the index it already has raises no change
            // event, so the enabled and visible states would otherwise stay as the previous
            // campaign left them.
            RefreshTextLayerList();
            UpdateDispatchModeUi();
            UpdateScheduleUi();
        }
        finally
        {
            _loadingCampaign = false;
        }
    }

    /// <summary>
    /// Resets every field to what a new campaign would show: first match mode, automatic dispatch,
    /// ratio 100, daily schedule, and no days, times or layers.
    /// </summary>
    private void ClearEditor()
    {
        _nameTextBox.Clear();
        _amountTextBox.Clear();
        _matchModeComboBox.SelectedIndex = 0;
        _dispatchModeComboBox.SelectedIndex = 0;
        _randomRatioNumeric.Value = 100;
        _manualHotkeyTextBox.Clear();
        _qrFileLabel.Text = string.Empty;
        _backgroundFileLabel.Text = string.Empty;
        _audioFileLabel.Text = string.Empty;
        _backgroundColorTextBox.Clear();
        _textColorTextBox.Clear();
        _scheduleTypeComboBox.SelectedIndex = 0;

        for (var i = 0; i < _weekdayList.Items.Count; i++)
        {
            _weekdayList.SetItemChecked(i, false);
        }

        for (var i = 0; i < _monthDayList.Items.Count; i++)
        {
            _monthDayList.SetItemChecked(i, false);
        }

        _timeRuleListBox.Items.Clear();
        _textLayers.Clear();
        RefreshTextLayerList();
        UpdateDispatchModeUi();
        UpdateScheduleUi();
    }

    /// <summary>
    /// The editor is applied to the loaded campaign first because BindCampaignList clears _current,
    /// after which those edits could not be written anywhere. The new campaign starts with defaults
    /// and is then selected and loaded, which makes it the current one.
    /// </summary>
    private void AddCampaign()
    {
        if (_current != null)
        {
            ApplyEditorToCampaign(_current);
        }

        var campaign = new CouponCampaign
        {
            Name = "新活动",
            DispatchMode = "auto",
            PaymentMatchMode = "gte",
            ScheduleType = "daily",
            RandomRatio = 100
        };
        _campaigns.Add(campaign);
        BindCampaignList();
        _campaignListBox.SelectedItem = campaign;
        LoadSelectedCampaignFromList();
    }

    /// <summary>
    /// Copies the loaded campaign, or the highlighted one when nothing is loaded. When the source
    /// is the loaded one, the editor is applied first so the copy includes unsaved edits.
    /// </summary>
    private void DuplicateCampaign()
    {
        var source = _current ?? _campaignListBox.SelectedItem as CouponCampaign;
        if (source == null)
        {
            return;
        }

        if (ReferenceEquals(source, _current))
        {
            ApplyEditorToCampaign(_current);
        }

        var copy = CloneCampaign(source);
        // A fresh id in the 32-hex-digit N format keeps the copy from sharing the source's id.
        copy.Id = Guid.NewGuid().ToString("N");
        // A non-blank name gets the copy suffix after a space; a blank name is replaced by a fixed
        // copy name.
        copy.Name = string.IsNullOrWhiteSpace(copy.Name) ? "活动副本" : copy.Name + " 副本";
        _campaigns.Add(copy);
        BindCampaignList();
        _campaignListBox.SelectedItem = copy;
        LoadSelectedCampaignFromList();
    }

    /// <summary>
    /// Removes the loaded campaign if there is one, otherwise the highlighted one, so while a
    /// campaign is loaded the highlight is ignored. The removal exists only in the working list
    /// until Save.
    /// </summary>
    private void DeleteCampaign()
    {
        var campaign = _current ?? _campaignListBox.SelectedItem as CouponCampaign;
        if (campaign == null)
        {
            return;
        }

        if (MessageBox.Show(this, "确定删除当前活动吗？", "删除活动", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _campaigns.Remove(campaign);
        _current = null;
        BindCampaignList();
    }

    /// <summary>
    /// Builds a small modal dialog in code with one amount per line. On OK the lines go straight to
    /// the service, whatever later happens with Save or Cancel on the main form; the lines are
    /// passed as typed, blank ones included.
    /// </summary>
    private void EditIgnoredPaymentAmounts()
    {
        using var dialog = new Form();
        using var textBox = new TextBox();
        using var okButton = new Button();
        using var cancelButton = new Button();
        using var buttonPanel = new FlowLayoutPanel();

        dialog.Text = "营销发券忽略金额名单";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.MinimumSize = new Size(520, 420);
        dialog.Size = new Size(620, 520);
        dialog.Padding = new Padding(12);
        dialog.ShowInTaskbar = false;

        textBox.Multiline = true;
        textBox.AcceptsReturn = true;
        textBox.AcceptsTab = false;
        textBox.ScrollBars = ScrollBars.Vertical;
        textBox.Dock = DockStyle.Fill;
        textBox.AccessibleName = "忽略金额名单";
        textBox.Text = string.Join(Environment.NewLine, _couponService.GetIgnoredPaymentAmounts());

        okButton.Text = "确定";
        okButton.AccessibleName = "确定";
        okButton.DialogResult = DialogResult.OK;
        okButton.Height = 30;
        okButton.MinimumSize = new Size(88, 30);

        cancelButton.Text = "取消";
        cancelButton.AccessibleName = "取消";
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Height = 30;
        cancelButton.MinimumSize = new Size(88, 30);

        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Height = 42;
        buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonPanel.WrapContents = false;
        buttonPanel.TabStop = false;
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);

        // The fill text box is added before the bottom-docked panel so the panel takes its strip
        // first and the text box fills what remains.
        dialog.Controls.Add(textBox);
        dialog.Controls.Add(buttonPanel);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;
        dialog.Shown += (_, _) => textBox.Focus();

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _couponService.SaveIgnoredPaymentAmounts(textBox.Lines);
            _statusLabel.Text = "已保存营销发券忽略金额名单。";
        }
    }

    /// <summary>
    /// Applies pending edits, then checks every campaign; the first failure shows a warning and
    /// returns with nothing saved and the form still open. Only when all pass is the whole list
    /// handed to the service and the form closed with OK.
    /// </summary>
    private void SaveAll()
    {
        if (_current != null)
        {
            ApplyEditorToCampaign(_current);
        }

        foreach (var campaign in _campaigns)
        {
            if (string.IsNullOrWhiteSpace(campaign.Name))
            {
                MessageBox.Show(this, "活动名称不能为空。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Layers whose kind is image are exempt; every other layer needs non-blank text of at
            // most 30 characters after trimming, so one 31-character caption blocks the save.
            var hasInvalidLayer = campaign.TextLayers.Any(layer =>
                !string.Equals(layer.Kind, "image", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(layer.Text) || layer.Text.Trim().Length > 30));
            if (hasInvalidLayer)
            {
                MessageBox.Show(this, "每个文字图层都必须有内容，且长度不能超过 30 个字。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        _couponService.SaveCampaigns(_campaigns);
        _statusLabel.Text = "已保存。";
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Copies every editor control into target, normalizing as it goes. It mirrors
    /// LoadCurrentCampaign, so a field added to one needs the matching change in the other.
    /// </summary>
    private void ApplyEditorToCampaign(CouponCampaign target)
    {
        target.Name = _nameTextBox.Text.Trim();
        // Invariant parse with thousands separators allowed: 1,200.5 gives 1200.5; text that does
        // not parse, an empty box included, stores 0.
        target.PaymentAmount = decimal.TryParse(_amountTextBox.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0m;
        target.PaymentMatchMode = _matchModeComboBox.SelectedIndex == 1 ? "eq" : "gte";
        target.DispatchMode = GetDispatchModeValue();
        target.RandomRatio = Math.Max(1, Math.Min(100, (int)_randomRatioNumeric.Value));
        target.ManualHotkey = _manualHotkeyTextBox.Text.Trim();
        // Only the file name part is kept, so a label holding a path still stores a bare name, and
        // an empty label stores an empty name.
        target.QrImageFileName = Path.GetFileName((_qrFileLabel.Text ?? string.Empty).Trim());
        target.BackgroundImageFileName = Path.GetFileName((_backgroundFileLabel.Text ?? string.Empty).Trim());
        ApplyAudioLabelToCampaign(target);
        // Colors are stored as #AARRGGBB; text that is not 6 or 8 hex digits is stored as empty.
        target.BackgroundColor = NormalizeColor(_backgroundColorTextBox.Text);
        target.TextColor = NormalizeColor(_textColorTextBox.Text);
        target.ScheduleType = _scheduleTypeComboBox.SelectedIndex switch
        {
            1 => "weekly",
            2 => "monthly",
            _ => "daily"
        };
        // Checked indices are shifted back to the stored numbering, so checking the first and
        // third weekday items stores 1 and 3.
        target.Weekdays = _weekdayList.CheckedIndices.Cast<int>().Select(index => index + 1).ToArray();
        target.MonthDays = _monthDayList.CheckedIndices.Cast<int>().Select(index => index + 1).ToArray();
        // Ranges are joined with semicolons, one of the separators SplitTimeRanges accepts, so
        // loading after a save restores the same entries.
        target.TimeRanges = string.Join(";", _timeRuleListBox.Items.Cast<string>());
        // Stored as copies, so later edits to _textLayers do not reach the campaign until the next
        // apply.
        target.TextLayers = CloneLayers(_textLayers);
        // Top and bottom texts follow the first two layers: with one layer the bottom text is
        // empty, with none both are.
        target.TopText = target.TextLayers.Length > 0 ? target.TextLayers[0].Text : string.Empty;
        target.BottomText = target.TextLayers.Length > 1 ? target.TextLayers[1].Text : string.Empty;
    }

    /// <summary>
    /// Index 1 is manual: the hotkey box shows and the random ratio hides. Index 2 is group-buy:
    /// amount and match mode are disabled, though their values are still saved. The upload-audio
    /// caption switches between two texts, and AutoSize lets the button widen.
    /// </summary>
    private void UpdateDispatchModeUi()
    {
        var isManual = _dispatchModeComboBox.SelectedIndex == 1;
        var isGroupBuy = _dispatchModeComboBox.SelectedIndex == 2;
        _amountTextBox.Enabled = !isGroupBuy;
        _matchModeComboBox.Enabled = !isGroupBuy;
        _manualHotkeyTextBox.Visible = isManual;
        _randomRatioNumeric.Visible = !isManual;
        _uploadAudioButton.Text = isGroupBuy ? "团购发券音频目录" : "支付发券音频目录";
    }

    /// <summary>
    /// Maps the combo position to the stored dispatch code; an unselected combo maps to auto.
    /// </summary>
    private string GetDispatchModeValue()
    {
        return _dispatchModeComboBox.SelectedIndex switch
        {
            1 => "manual",
            2 => "groupbuy",
            _ => "auto"
        };
    }

    /// <summary>
    /// Inverse of GetDispatchModeValue, ignoring case; a null or unknown code selects automatic.
    /// </summary>
    private static int GetDispatchModeIndex(string value)
    {
        if (string.Equals(value, "manual", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (string.Equals(value, "groupbuy", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// The weekday list is enabled only for weekly and the month-day list only for monthly; checks
    /// stay set while disabled and are still saved.
    /// </summary>
    private void UpdateScheduleUi()
    {
        var scheduleIndex = _scheduleTypeComboBox.SelectedIndex;
        _weekdayList.Enabled = scheduleIndex == 1;
        _monthDayList.Enabled = scheduleIndex == 2;
    }

    /// <summary>
    /// Both boxes must parse as hours and minutes and the end must be strictly later, so a range
    /// cannot cross midnight. The rule is then compared with every listed entry and rejected on any
    /// overlap; on success the boxes are cleared and focus returns to the start box for the next
    /// rule.
    /// </summary>
    private void AddTimeRule()
    {
        if (!TryParseTimeText(_timeStartTextBox.Text, out var start) || !TryParseTimeText(_timeEndTextBox.Text, out var end))
        {
            MessageBox.Show(this, "请按 09:00 这样的格式输入时间。", "时间格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (end <= start)
        {
            MessageBox.Show(this, "结束时间必须晚于开始时间。", "时间格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Written with two-digit hours and minutes, so start 0905 and end 1730 give 09:05-17:30,
        // the shape TryParseTimeRange reads back.
        var rule = string.Format(CultureInfo.InvariantCulture, "{0:hh\\:mm}-{1:hh\\:mm}", start, end);
        foreach (var existing in _timeRuleListBox.Items.Cast<string>())
        {
            if (IsTimeConflict(existing, rule))
            {
                MessageBox.Show(this, "时间冲突，不能添加，请检查。", "时间冲突", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        _timeRuleListBox.Items.Add(rule);
        _timeStartTextBox.Clear();
        _timeEndTextBox.Clear();
        _timeStartTextBox.Focus();
    }

    private void DeleteSelectedTimeRule()
    {
        if (_timeRuleListBox.SelectedItem == null)
        {
            return;
        }

        _timeRuleListBox.Items.Remove(_timeRuleListBox.SelectedItem);
    }

    /// <summary>
    /// Opens the layer editor with no layer; a cancelled dialog or a null result adds nothing.
    /// </summary>
    private void AddTextLayer()
    {
        using var editor = new CouponTextLayerEditorForm(null);
        if (editor.ShowDialog(this) != DialogResult.OK || editor.ResultLayer == null)
        {
            return;
        }

        _textLayers.Add(editor.ResultLayer);
        RefreshTextLayerList();
    }

    /// <summary>
    /// The edited result replaces the entry at the position IndexOf finds in _textLayers, and the
    /// refreshed list reselects that position; when no matching entry is found the result is
    /// dropped.
    /// </summary>
    private void EditSelectedTextLayer()
    {
        if (_textLayerListBox.SelectedItem is not CouponTextLayer selected)
        {
            return;
        }

        using var editor = new CouponTextLayerEditorForm(selected);
        if (editor.ShowDialog(this) != DialogResult.OK || editor.ResultLayer == null)
        {
            return;
        }

        var index = _textLayers.IndexOf(selected);
        if (index < 0)
        {
            return;
        }

        _textLayers[index] = editor.ResultLayer;
        RefreshTextLayerList();
        _textLayerListBox.SelectedIndex = index;
    }

    private void DeleteSelectedTextLayer()
    {
        if (_textLayerListBox.SelectedItem is not CouponTextLayer selected)
        {
            return;
        }

        _textLayers.Remove(selected);
        RefreshTextLayerList();
    }

    /// <summary>
    /// Hands the visual editor the current labels, background color and layers plus the loaded
    /// campaign's image offsets, 0 and 0 when none is loaded. On OK, layers and background color
    /// come back into the editor, while the offsets are written straight into _current because no
    /// control holds them; with no loaded campaign they are discarded.
    /// </summary>
    private void OpenVisualEditor()
    {
        using var editor = new CouponVisualEditorForm(
            _assetDirectory,
            _backgroundFileLabel.Text,
            _backgroundColorTextBox.Text,
            _qrFileLabel.Text,
            _textLayers,
            _current != null ? _current.QrOffsetX : 0,
            _current != null ? _current.QrOffsetY : 0);
        if (editor.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _textLayers.Clear();
        _textLayers.AddRange(editor.ResultLayers);
        _backgroundColorTextBox.Text = editor.ResultBackgroundColor;
        if (_current != null)
        {
            _current.QrOffsetX = editor.ResultQrOffsetX;
            _current.QrOffsetY = editor.ResultQrOffsetY;
        }

        RefreshTextLayerList();
    }

    /// <summary>
    /// Rebinds to a fresh list of copies, going through null so the list box picks up the change;
    /// the items shown are separate objects from those in _textLayers.
    /// </summary>
    private void RefreshTextLayerList()
    {
        _textLayerListBox.DataSource = null;
        _textLayerListBox.DisplayMember = "Text";
        _textLayerListBox.DataSource = _textLayers.Select(CloneLayer).ToList();
    }

    /// <summary>
    /// Copies the chosen file into the asset directory as the prefix, a dash, a random 32-hex-digit
    /// id and the original extension, overwriting allowed, and shows only that new name in target;
    /// the source file stays where it was. Cancelling leaves the label unchanged.
    /// </summary>
    private void UploadFile(Label target, string filter, string prefix)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Creates the asset directory when it is missing; an existing one is left as it is.
        Directory.CreateDirectory(_assetDirectory);
        var extension = Path.GetExtension(dialog.FileName);
        var fileName = prefix + "-" + Guid.NewGuid().ToString("N") + extension;
        File.Copy(dialog.FileName, Path.Combine(_assetDirectory, fileName), true);
        target.Text = fileName;
    }

    /// <summary>
    /// Same copy-under-a-new-name scheme as UploadFile, but the label is marked as a single file so
    /// the campaign stores it in AudioFileName.
    /// </summary>
    private void UploadSingleAudio()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "音频文件|*.mp3;*.wav;*.ogg|所有文件|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        Directory.CreateDirectory(_assetDirectory);
        var extension = Path.GetExtension(dialog.FileName);
        var fileName = "coupon-audio-" + Guid.NewGuid().ToString("N") + extension;
        File.Copy(dialog.FileName, Path.Combine(_assetDirectory, fileName), true);
        _audioFileLabel.Text = AudioFilePrefix + fileName;
    }

    /// <summary>
    /// Imports a whole folder for random playback. Only top-level files with the listed extensions
    /// count; if none are found, nothing is copied and the label stays as it was.
    /// </summary>
    private void UploadAudioDirectory()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = _dispatchModeComboBox.SelectedIndex == 2 ? "选择团购发券音频目录" : "选择支付发券音频目录",
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var audioFiles = Directory.GetFiles(dialog.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
            .Where(path => AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (audioFiles.Length == 0)
        {
            MessageBox.Show(this, "选择的目录里没有 mp3、wav 或 ogg 音频文件。", "音频目录无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Directory.CreateDirectory(_assetDirectory);
        // Each import gets its own new subfolder, so earlier imports are never mixed in, and every
        // copied file also gets a random name that keeps only its extension.
        var directoryName = "coupon-audio-dir-" + Guid.NewGuid().ToString("N");
        var targetDirectory = Path.Combine(_assetDirectory, directoryName);
        Directory.CreateDirectory(targetDirectory);
        foreach (var sourceFile in audioFiles)
        {
            var targetName = "audio-" + Guid.NewGuid().ToString("N") + Path.GetExtension(sourceFile);
            File.Copy(sourceFile, Path.Combine(targetDirectory, targetName), true);
        }

        _audioFileLabel.Text = AudioDirectoryPrefix + directoryName;
    }

    /// <summary>
    /// A folder wins: a campaign holding both names shows only the folder. Path.GetFileName strips
    /// any directory part, so a stored path still shows as a bare name.
    /// </summary>
    private static string BuildAudioLabel(string fileName, string directoryName)
    {
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            return AudioDirectoryPrefix + Path.GetFileName(directoryName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return AudioFilePrefix + Path.GetFileName(fileName.Trim());
        }

        return string.Empty;
    }

    /// <summary>
    /// Reverses BuildAudioLabel: a folder-prefixed label fills only AudioDirectoryName and a
    /// file-prefixed one only AudioFileName, and the other field is emptied so a campaign never
    /// keeps both.
    /// </summary>
    private void ApplyAudioLabelToCampaign(CouponCampaign target)
    {
        var label = (_audioFileLabel.Text ?? string.Empty).Trim();
        if (label.StartsWith(AudioDirectoryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            target.AudioDirectoryName = Path.GetFileName(label.Substring(AudioDirectoryPrefix.Length).Trim());
            target.AudioFileName = string.Empty;
            return;
        }

        if (label.StartsWith(AudioFilePrefix, StringComparison.OrdinalIgnoreCase))
        {
            target.AudioFileName = Path.GetFileName(label.Substring(AudioFilePrefix.Length).Trim());
            target.AudioDirectoryName = string.Empty;
            return;
        }

        // A label with neither prefix is treated as a single file name; an empty label clears both
        // fields.
        target.AudioFileName = Path.GetFileName(label);
        target.AudioDirectoryName = string.Empty;
    }

    /// <summary>
    /// Seeds the dialog with the box's color when that text parses, and on OK writes back the
    /// #AARRGGBB form.
    /// </summary>
    private void PickColor(TextBox target)
    {
        using var dialog = new ColorDialog();
        if (TryParseColor(target.Text, out var color))
        {
            dialog.Color = color;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            target.Text = NormalizeColor(dialog.Color);
        }
    }

    private static void AddLabeledControl(TableLayoutPanel layout, string label, Control control, int column, int row)
    {
        AddLabeledControl(layout, label, control, column, row, 1);
    }

    /// <summary>
    /// CheckedListBox is tested before ListBox because it derives from ListBox; day lists get 94
    /// pixels and other lists 140.
    /// </summary>
    private static void AddLabeledControl(TableLayoutPanel layout, string label, Control control, int column, int row, int columnSpan)
    {
        layout.Controls.Add(MakeLabel(label), column, row);
        control.Dock = DockStyle.Fill;
        if (control is CheckedListBox checkedListBox)
        {
            checkedListBox.Height = 94;
        }
        else if (control is ListBox listBox)
        {
            listBox.Height = 140;
        }

        layout.Controls.Add(control, column + 1, row);
        layout.SetColumnSpan(control, columnSpan);
    }

    /// <summary>
    /// The value label takes the next column and the upload and clear buttons span the two after
    /// it; AutoEllipsis shortens a long name instead of wrapping it.
    /// </summary>
    private static void AddFileRow(TableLayoutPanel layout, string labelText, Label valueLabel, Button uploadButton, Button clearButton, int column, int row)
    {
        layout.Controls.Add(MakeLabel(labelText), column, row);

        valueLabel.AutoEllipsis = true;
        valueLabel.BorderStyle = BorderStyle.FixedSingle;
        valueLabel.Padding = new Padding(6);
        valueLabel.Dock = DockStyle.Fill;
        valueLabel.MinimumSize = new Size(0, 32);
        valueLabel.AccessibleName = labelText;
        layout.Controls.Add(valueLabel, column + 1, row);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            TabStop = false
        };
        buttons.Controls.Add(uploadButton);
        buttons.Controls.Add(clearButton);
        layout.Controls.Add(buttons, column + 2, row);
        layout.SetColumnSpan(buttons, 2);
    }

    /// <summary>
    /// The start and end boxes and their buttons sit on a wrapping row above a fixed 104-pixel
    /// list, the whole block spanning three columns.
    /// </summary>
    private void AddTimeRuleRow(TableLayoutPanel layout, int column, int row)
    {
        layout.Controls.Add(MakeLabel("发券时间"), column, row);

        var container = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            TabStop = false
        };
        container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));

        var inputs = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            TabStop = false
        };
        inputs.Controls.Add(new Label { AutoSize = true, Text = "开始", Padding = new Padding(0, 8, 0, 0) });
        _timeStartTextBox.Width = 80;
        inputs.Controls.Add(_timeStartTextBox);
        inputs.Controls.Add(new Label { AutoSize = true, Text = "结束", Padding = new Padding(0, 8, 0, 0) });
        _timeEndTextBox.Width = 80;
        inputs.Controls.Add(_timeEndTextBox);
        inputs.Controls.Add(_addTimeRuleButton);
        inputs.Controls.Add(_deleteTimeRuleButton);
        container.Controls.Add(inputs, 0, 0);

        _timeRuleListBox.Dock = DockStyle.Fill;
        _timeRuleListBox.Height = 100;
        container.Controls.Add(_timeRuleListBox, 0, 1);

        layout.Controls.Add(container, column + 1, row);
        layout.SetColumnSpan(container, 3);
    }

    private static Label MakeLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Half-open overlap test: 09:00-10:00 and 10:00-11:00 share only the boundary and do not
    /// conflict, while 09:00-10:30 and 10:00-11:00 do. An entry that fails to parse never counts as
    /// a conflict.
    /// </summary>
    private static bool IsTimeConflict(string left, string right)
    {
        if (!TryParseTimeRange(left, out var leftStart, out var leftEnd) || !TryParseTimeRange(right, out var rightStart, out var rightEnd))
        {
            return false;
        }

        return leftStart < rightEnd && rightStart < leftEnd;
    }

    /// <summary>
    /// Needs exactly one dash; both outputs stay zero when parsing fails.
    /// </summary>
    private static bool TryParseTimeRange(string text, out TimeSpan start, out TimeSpan end)
    {
        start = TimeSpan.Zero;
        end = TimeSpan.Zero;
        var parts = (text ?? string.Empty).Split('-');
        return parts.Length == 2 && TryParseTimeText(parts[0], out start) && TryParseTimeText(parts[1], out end);
    }

    /// <summary>
    /// Drops everything but digits and colons, then adds a colon to a bare four-digit value: 0930
    /// becomes 09:30 and parses as 9 hours 30 minutes. The exact format needs the colon between
    /// hours and minutes; any other shape fails with value zero.
    /// </summary>
    private static bool TryParseTimeText(string text, out TimeSpan value)
    {
        value = TimeSpan.Zero;
        var cleaned = new string((text ?? string.Empty).Where(ch => char.IsDigit(ch) || ch == ':').ToArray());
        if (cleaned.Length == 4 && cleaned.All(char.IsDigit))
        {
            cleaned = cleaned.Insert(2, ":");
        }

        return TimeSpan.TryParseExact(cleaned, "hh\\:mm", CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Keeps at most four digits and puts a colon after the second, so typing 0930 shows 09:30. The
    /// caret moves one further when a colon was added: 093 with the caret at 3 becomes 09:3 with
    /// the caret at 4. Setting Text raises TextChanged again; that pass finds the text already
    /// formatted and returns.
    /// </summary>
    private static void AutoFormatTimeBox(TextBox box)
    {
        var digits = new string((box.Text ?? string.Empty).Where(char.IsDigit).Take(4).ToArray());
        var caret = box.SelectionStart;
        var formatted = digits.Length <= 2 ? digits : digits.Insert(2, ":");
        if (formatted == box.Text)
        {
            return;
        }

        box.Text = formatted;
        box.SelectionStart = Math.Min(box.Text.Length, caret + (formatted.Length > digits.Length ? 1 : 0));
    }

    /// <summary>
    /// Semicolons, line breaks and two full-width punctuation marks all separate ranges; each piece
    /// is trimmed and empty ones are dropped, and null yields nothing.
    /// </summary>
    private static IEnumerable<string> SplitTimeRanges(string ranges)
    {
        return (ranges ?? string.Empty)
            .Split(new[] { ';', '\r', '\n', '，', '。' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item));
    }

    /// <summary>
    /// Text that parses is rewritten as #AARRGGBB, so ff8800 becomes #FFFF8800; anything else
    /// becomes empty.
    /// </summary>
    private static string NormalizeColor(string value)
    {
        return TryParseColor(value, out var color) ? NormalizeColor(color) : string.Empty;
    }

    private static string NormalizeColor(Color color)
    {
        // ToArgb packs alpha, red, green and blue into one int, and X8 prints it as eight hex
        // digits even when the alpha byte makes the int negative.
        return "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A leading # is optional. Six hex digits mean opaque RGB, eight mean ARGB with alpha first,
    /// and other lengths fail. A non-hex pair makes int.Parse throw, which is caught and reported
    /// as false with color left empty.
    /// </summary>
    private static bool TryParseColor(string value, out Color color)
    {
        color = Color.Empty;
        var hex = (value ?? string.Empty).Trim().TrimStart('#');
        try
        {
            if (hex.Length == 6)
            {
                color = Color.FromArgb(255, ParseHexByte(hex, 0), ParseHexByte(hex, 2), ParseHexByte(hex, 4));
                return true;
            }

            if (hex.Length == 8)
            {
                color = Color.FromArgb(ParseHexByte(hex, 0), ParseHexByte(hex, 2), ParseHexByte(hex, 4), ParseHexByte(hex, 6));
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static int ParseHexByte(string hex, int start)
    {
        return int.Parse(hex.Substring(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deep copy: day arrays and layers are new, null arrays become empty, so editing the copy
    /// never changes the source. The id is copied too; DuplicateCampaign replaces it.
    /// </summary>
    private static CouponCampaign CloneCampaign(CouponCampaign source)
    {
        return new CouponCampaign
        {
            Id = source.Id,
            Name = source.Name,
            PaymentAmount = source.PaymentAmount,
            PaymentMatchMode = source.PaymentMatchMode,
            DispatchMode = source.DispatchMode,
            RandomRatio = source.RandomRatio,
            ManualHotkey = source.ManualHotkey,
            QrImageFileName = source.QrImageFileName,
            QrOffsetX = source.QrOffsetX,
            QrOffsetY = source.QrOffsetY,
            ScheduleType = source.ScheduleType,
            Weekdays = source.Weekdays?.ToArray() ?? Array.Empty<int>(),
            MonthDays = source.MonthDays?.ToArray() ?? Array.Empty<int>(),
            TimeRanges = source.TimeRanges,
            TopText = source.TopText,
            BottomText = source.BottomText,
            TextLayers = CloneLayers(source.TextLayers),
            BackgroundImageFileName = source.BackgroundImageFileName,
            BackgroundColor = source.BackgroundColor,
            TextColor = source.TextColor,
            AudioFileName = source.AudioFileName,
            AudioDirectoryName = source.AudioDirectoryName
        };
    }

    /// <summary>
    /// A blank kind becomes text, so copied layers always carry a kind.
    /// </summary>
    private static CouponTextLayer CloneLayer(CouponTextLayer source)
    {
        return new CouponTextLayer
        {
            Text = source.Text,
            Kind = string.IsNullOrWhiteSpace(source.Kind) ? "text" : source.Kind,
            ImageFileName = source.ImageFileName,
            X = source.X,
            Y = source.Y,
            Width = source.Width,
            Height = source.Height,
            DesignWidth = source.DesignWidth,
            DesignHeight = source.DesignHeight,
            FontSize = source.FontSize,
            Rotation = source.Rotation,
            LetterSpacing = source.LetterSpacing,
            Color = source.Color,
            Bold = source.Bold,
            Italic = source.Italic,
            Visible = source.Visible
        };
    }

    /// <summary>
    /// Null input gives an empty array, so callers can read Length without a null check.
    /// </summary>
    private static CouponTextLayer[] CloneLayers(IEnumerable<CouponTextLayer> layers)
    {
        return (layers ?? Enumerable.Empty<CouponTextLayer>()).Select(CloneLayer).ToArray();
    }
}
