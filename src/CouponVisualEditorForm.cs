/*
 * Runs a modal layout editor in which a fixed-size canvas holds a background colour and image, an
 * ordered list of image and text layers, and a QR image whose position is kept as an offset from a
 * default spot. The caller's layers are cloned on entry, so every edit changes only the form's own
 * list. Edits come from three sources: drags on the canvas, the property controls, and the layer
 * buttons. All three write to the same layer objects and then invalidate the canvas, which
 * repaints everything from that state. A guard flag stops the property controls from writing back
 * while they are being filled from a layer. The Result properties are set only when the user
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScanReceiver.Models;

namespace ScanReceiver
{
    /// <summary>
    /// The list box's selected index is the single record of which layer is being edited; canvas
    /// clicks, the property controls and the layer buttons all read or change it.
    /// </summary>
    public sealed class CouponVisualEditorForm : Form
    {
        private const int PortraitWidth = 720;
        private const int PortraitHeight = 1280;
        private const int LandscapeWidth = 1280;
        private const int LandscapeHeight = 720;
        private const int QrSize = 260;
        private const int HandleSize = 12;
        /// <summary>
        /// Uploaded images are copied into this folder, and every image is later read back from it
        /// by bare file name.
        /// </summary>
        private readonly string _assetDirectory;
        /// <summary>
        /// Layers in paint order: index 0 is painted first (bottom) and the last index is painted
        /// on top; list box indexes map straight onto this list.
        /// </summary>
        private readonly List<CouponTextLayer> _layers;
        /// <summary>
        /// Holds decoded layer images by file name, ignoring case; the form owns these images and
        /// disposes them in Dispose.
        /// </summary>
        private readonly Dictionary<string, Image> _imageCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private readonly Panel _canvasHost = new Panel();
        /// <summary>
        /// The panel is sized to the canvas in canvas pixels, so mouse coordinates on it are canvas
        /// coordinates with no scaling.
        /// </summary>
        private readonly Panel _canvasPanel = new DoubleBufferedPanel();
        private readonly ListBox _layerListBox = new ListBox();
        private readonly RadioButton _portraitRadioButton = new RadioButton();
        private readonly RadioButton _landscapeRadioButton = new RadioButton();
        private readonly Button _uploadImagesButton = new Button();
        private readonly Button _addTextButton = new Button();
        private readonly Button _deleteLayerButton = new Button();
        private readonly Button _moveUpButton = new Button();
        private readonly Button _moveDownButton = new Button();
        private readonly Button _bringFrontButton = new Button();
        private readonly Button _sendBackButton = new Button();
        private readonly Button _pickColorButton = new Button();
        private readonly Button _pickBackgroundColorButton = new Button();
        private readonly Button _resetQrButton = new Button();
        private readonly Button _saveButton = new Button();
        private readonly Button _cancelButton = new Button();
        private readonly TextBox _textBox = new TextBox();
        private readonly NumericUpDown _xNumeric = new NumericUpDown();
        private readonly NumericUpDown _yNumeric = new NumericUpDown();
        private readonly NumericUpDown _widthNumeric = new NumericUpDown();
        private readonly NumericUpDown _heightNumeric = new NumericUpDown();
        private readonly NumericUpDown _fontSizeNumeric = new NumericUpDown();
        private readonly NumericUpDown _rotationNumeric = new NumericUpDown();
        private readonly NumericUpDown _letterSpacingNumeric = new NumericUpDown();
        private readonly TextBox _colorTextBox = new TextBox();
        private readonly TextBox _backgroundColorTextBox = new TextBox();
        private readonly Panel _textColorPreview = new Panel();
        private readonly Panel _backgroundColorPreview = new Panel();
        private readonly CheckBox _boldCheckBox = new CheckBox();
        private readonly CheckBox _italicCheckBox = new CheckBox();
        private readonly CheckBox _visibleCheckBox = new CheckBox();
        private Image _backgroundImage;
        private Image _qrImage;
        /// <summary>
        /// Holds the value the caller passed until the background text box is first edited; after
        /// that it holds the normalized text from that box.
        /// </summary>
        private string _backgroundColor;
        /// <summary>
        /// The QR position is stored as an offset from its default spot (centred horizontally, near
        /// the bottom), so a reset is simply 0,0.
        /// </summary>
        private int _qrOffsetX;
        private int _qrOffsetY;
        private int _canvasWidth = PortraitWidth;
        private int _canvasHeight = PortraitHeight;
        /// <summary>
        /// Shared drag state set by CanvasMouseDown, used by CanvasMouseMove and cleared by
        /// StopDragging.
        /// </summary>
        private DragMode _dragMode = DragMode.None;
        private int _dragIndex = -1;
        /// <summary>
        /// Last mouse position seen in the drag; moves apply the change since this point, not since
        /// the drag began.
        /// </summary>
        private Point _lastPoint;
        /// <summary>
        /// True while LoadSelectedLayerToEditor fills the controls; change handlers check it so the
        /// fill does not write half-updated values back into the layer.
        /// </summary>
        private bool _loadingSelection;

        /// <summary>
        /// Filled only by SaveAndClose; after a cancel these keep their empty or zero defaults.
        /// </summary>
        public CouponTextLayer[] ResultLayers { get; private set; } = Array.Empty<CouponTextLayer>();

        public string ResultBackgroundColor { get; private set; } = string.Empty;

        public int ResultQrOffsetX { get; private set; }

        public int ResultQrOffsetY { get; private set; }

        /// <summary>
        /// The order matters: images and orientation are set up before the controls are built,
        /// because the radio buttons and the canvas size read _canvasWidth and _canvasHeight while
        /// being built.
        /// </summary>
        public CouponVisualEditorForm(string assetDirectory, string backgroundFileName, string backgroundColor, string qrFileName, IEnumerable<CouponTextLayer> layers, int qrOffsetX, int qrOffsetY)
        {
            _assetDirectory = assetDirectory;
            // A null sequence gives an empty list; cloning also turns a blank Kind into "text".
            _layers = (layers ?? Enumerable.Empty<CouponTextLayer>()).Select(CloneLayer).ToList();
            _backgroundColor = backgroundColor ?? string.Empty;
            _qrOffsetX = qrOffsetX;
            _qrOffsetY = qrOffsetY;
            LoadImages(backgroundFileName, qrFileName);
            // Must run before InitializeComponent so the portrait or landscape button starts
            // checked to match the saved design.
            InferCanvasOrientation();
            InitializeComponent();
            // Selects the first layer when there is one; otherwise the property editor is loaded
            // in its disabled state.
            RefreshLayerList(_layers.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// Sets up a two-column grid: the controls take a fixed 430 px on the left, the scrolling
        /// canvas fills the rest, and a 56 px button bar sits under the canvas.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "领券页可视化编辑器";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1480, 940);
            Size = new Size(1620, 1020);
            KeyPreview = true;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(14), TabStop = false };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            root.Controls.Add(BuildLeftPanel(), 0, 0);
            root.Controls.Add(BuildCanvasHost(), 1, 0);
            root.Controls.Add(BuildBottomPanel(), 1, 1);
            Controls.Add(root);

            AcceptButton = _saveButton;
            CancelButton = _cancelButton;
            ApplyCanvasSize();
            SetTabOrder();
        }

        /// <summary>
        /// Stacks the orientation buttons, the layer list (42 % of the height), the layer buttons,
        /// the property grid (58 %) and a hint label in one column.
        /// </summary>
        private Control BuildLeftPanel()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, TabStop = false };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var orientationRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, TabStop = false };
            _portraitRadioButton.Text = "纵向画布 720 x 1280";
            _landscapeRadioButton.Text = "横向画布 1280 x 720";
            _portraitRadioButton.AccessibleName = "纵向画布";
            _landscapeRadioButton.AccessibleName = "横向画布";
            _portraitRadioButton.Appearance = Appearance.Button;
            _landscapeRadioButton.Appearance = Appearance.Button;
            _portraitRadioButton.Width = 188;
            _landscapeRadioButton.Width = 188;
            _portraitRadioButton.Height = 38;
            _landscapeRadioButton.Height = 38;
            _portraitRadioButton.TextAlign = ContentAlignment.MiddleCenter;
            _landscapeRadioButton.TextAlign = ContentAlignment.MiddleCenter;
            // Set before the handlers are attached, so choosing the initial orientation does not
            // run ChangeCanvasOrientation and rescale the layers.
            _portraitRadioButton.Checked = _canvasHeight >= _canvasWidth;
            _landscapeRadioButton.Checked = !_portraitRadioButton.Checked;
            // Each handler passes a fixed orientation without reading Checked;
            // ChangeCanvasOrientation returns at once when the canvas already has that size.
            _portraitRadioButton.CheckedChanged += (_, __) => ChangeCanvasOrientation(false);
            _landscapeRadioButton.CheckedChanged += (_, __) => ChangeCanvasOrientation(true);
            orientationRow.Controls.Add(_portraitRadioButton);
            orientationRow.Controls.Add(_landscapeRadioButton);
            layout.Controls.Add(orientationRow, 0, 0);

            _layerListBox.Dock = DockStyle.Fill;
            _layerListBox.AccessibleName = "图层";
            // Fires both for user clicks and for the SelectedIndex changes made in code (canvas
            // hit-testing, RefreshLayerList), so the editor always shows the selected layer.
            _layerListBox.SelectedIndexChanged += (_, __) => LoadSelectedLayerToEditor();
            layout.Controls.Add(_layerListBox, 0, 1);

            var layerButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, TabStop = false };
            ConfigureButton(_uploadImagesButton, "上传图片", 92);
            ConfigureButton(_addTextButton, "新增文字", 92);
            ConfigureButton(_deleteLayerButton, "删除", 72);
            ConfigureButton(_moveUpButton, "上一层", 80);
            ConfigureButton(_moveDownButton, "下一层", 80);
            ConfigureButton(_bringFrontButton, "置顶", 72);
            ConfigureButton(_sendBackButton, "置底", 72);
            _uploadImagesButton.Click += (_, __) => UploadImages();
            _addTextButton.Click += (_, __) => AddTextLayer();
            _deleteLayerButton.Click += (_, __) => DeleteLayer();
            // Up means a higher index, because later layers are painted over earlier ones;
            // bring-to-front moves to the last index and send-to-back moves to 0.
            _moveUpButton.Click += (_, __) => MoveSelectedLayer(1);
            _moveDownButton.Click += (_, __) => MoveSelectedLayer(-1);
            _bringFrontButton.Click += (_, __) => MoveSelectedLayerTo(_layers.Count - 1);
            _sendBackButton.Click += (_, __) => MoveSelectedLayerTo(0);
            layerButtons.Controls.AddRange(new Control[] { _uploadImagesButton, _addTextButton, _deleteLayerButton, _moveUpButton, _moveDownButton, _bringFrontButton, _sendBackButton });
            layout.Controls.Add(layerButtons, 0, 2);

            layout.Controls.Add(BuildPropertyPanel(), 0, 3);

            var hint = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Text = "画布内可拖动图片、文字和二维码。拖动图片右下角可缩放；属性区可精确设置坐标、尺寸、字体和颜色。"
            };
            layout.Controls.Add(hint, 0, 4);
            return layout;
        }

        /// <summary>
        /// Builds the label and control grid, sets value ranges and wires every editor control to
        /// ApplyEditorToSelectedLayer; the background colour controls are the only ones wired to
        /// ApplyBackgroundColor instead.
        /// </summary>
        private Control BuildPropertyPanel()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, TabStop = false };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            AddProperty(layout, "文字", _textBox);
            AddProperty(layout, "X", _xNumeric);
            AddProperty(layout, "Y", _yNumeric);
            AddProperty(layout, "宽度", _widthNumeric);
            AddProperty(layout, "高度", _heightNumeric);
            AddProperty(layout, "字号", _fontSizeNumeric);
            AddProperty(layout, "角度", _rotationNumeric);
            AddProperty(layout, "字间距", _letterSpacingNumeric);
            AddColorProperty(layout, "文字颜色", _colorTextBox, _textColorPreview, _pickColorButton);
            AddColorProperty(layout, "背景颜色", _backgroundColorTextBox, _backgroundColorPreview, _pickBackgroundColorButton);
            // RowCount serves as the next free row index; AddProperty and AddColorProperty each
            // take it and increment it.
            layout.Controls.Add(MakeLabel("样式"), 0, layout.RowCount);
            var styleRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, TabStop = false };
            _boldCheckBox.Text = "粗体";
            _italicCheckBox.Text = "斜体";
            _visibleCheckBox.Text = "显示";
            _visibleCheckBox.Checked = true;
            styleRow.Controls.AddRange(new Control[] { _boldCheckBox, _italicCheckBox, _visibleCheckBox });
            layout.Controls.Add(styleRow, 1, layout.RowCount++);

            // The limits must be set before any values are loaded, since ClampDecimal clamps layer
            // values to these Minimum and Maximum settings.
            foreach (var numeric in new[] { _xNumeric, _yNumeric, _widthNumeric, _heightNumeric })
            {
                numeric.Minimum = 0;
                numeric.Maximum = 3000;
            }
            _fontSizeNumeric.Minimum = 8;
            _fontSizeNumeric.Maximum = 160;
            _fontSizeNumeric.Value = 28;
            // One decimal place allows fractional angles; the range matches the output of
            // NormalizeAngle used by rotation drags.
            _rotationNumeric.Minimum = -180;
            _rotationNumeric.Maximum = 180;
            _rotationNumeric.DecimalPlaces = 1;
            _rotationNumeric.Increment = 1;
            // Same range as the clamp in the letter-spacing drag, so a value from a drag always
            // fits the control.
            _letterSpacingNumeric.Minimum = -20;
            _letterSpacingNumeric.Maximum = 80;
            // Set before the TextChanged handler below is attached, so showing the default white
            // here does not change _backgroundColor or the canvas fill.
            _backgroundColorTextBox.Text = string.IsNullOrWhiteSpace(_backgroundColor) ? "#FFFFFFFF" : NormalizeColor(_backgroundColor);
            _pickColorButton.Click += (_, __) => PickColor(_colorTextBox);
            _pickBackgroundColorButton.Click += (_, __) => PickColor(_backgroundColorTextBox);
            // Every keystroke and value change rewrites the whole selected layer from the current
            // control values.
            _textBox.TextChanged += (_, __) => ApplyEditorToSelectedLayer();
            _colorTextBox.TextChanged += (_, __) => ApplyEditorToSelectedLayer();
            _backgroundColorTextBox.TextChanged += (_, __) => ApplyBackgroundColor();
            _boldCheckBox.CheckedChanged += (_, __) => ApplyEditorToSelectedLayer();
            _italicCheckBox.CheckedChanged += (_, __) => ApplyEditorToSelectedLayer();
            _visibleCheckBox.CheckedChanged += (_, __) => ApplyEditorToSelectedLayer();
            foreach (var numeric in new[] { _xNumeric, _yNumeric, _widthNumeric, _heightNumeric, _fontSizeNumeric, _rotationNumeric, _letterSpacingNumeric })
            {
                numeric.ValueChanged += (_, __) => ApplyEditorToSelectedLayer();
            }
            _textBox.AccessibleName = "文字";
            _xNumeric.AccessibleName = "X";
            _yNumeric.AccessibleName = "Y";
            _widthNumeric.AccessibleName = "宽度";
            _heightNumeric.AccessibleName = "高度";
            _fontSizeNumeric.AccessibleName = "字号";
            _rotationNumeric.AccessibleName = "角度";
            _letterSpacingNumeric.AccessibleName = "字间距";
            _colorTextBox.AccessibleName = "颜色";
            _backgroundColorTextBox.AccessibleName = "背景颜色";
            _boldCheckBox.AccessibleName = "粗体";
            _italicCheckBox.AccessibleName = "斜体";
            _visibleCheckBox.AccessibleName = "显示";
            _pickColorButton.AccessibleName = "选色";
            _pickBackgroundColorButton.AccessibleName = "选择背景颜色";
            _textColorPreview.BackColor = Color.FromArgb(34, 34, 34);
            // The background preview comes from the text box, which shows white even when the
            // stored colour is blank.
            _backgroundColorPreview.BackColor = ParseColorOrDefault(_backgroundColorTextBox.Text, Color.White);
            return layout;
        }

        /// <summary>
        /// AutoScroll lets the host scroll when the canvas (up to 1280 px in either direction) is
        /// larger than the space shown.
        /// </summary>
        private Control BuildCanvasHost()
        {
            _canvasHost.Dock = DockStyle.Fill;
            _canvasHost.AutoScroll = true;
            _canvasHost.BackColor = Color.FromArgb(32, 32, 32);
            _canvasHost.TabStop = false;
            _canvasPanel.BackColor = Color.White;
            _canvasPanel.Margin = new Padding(18);
            _canvasPanel.Paint += (_, e) => PaintCanvas(e.Graphics);
            _canvasPanel.MouseDown += CanvasMouseDown;
            _canvasPanel.MouseMove += CanvasMouseMove;
            // Mouse-up ends any drag and reloads the editor so the numbers match where the layer
            // ended up.
            _canvasPanel.MouseUp += (_, __) => StopDragging();
            _canvasPanel.AccessibleName = "领券画布";
            _canvasHost.Controls.Add(_canvasPanel);
            return _canvasHost;
        }

        /// <summary>
        /// RightToLeft flow puts the first control added at the far right, so the buttons appear as
        /// reset, save, cancel from left to right.
        /// </summary>
        private Control BuildBottomPanel()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, TabStop = false };
            ConfigureButton(_saveButton, "完成", 128);
            ConfigureButton(_cancelButton, "取消", 128);
            ConfigureButton(_resetQrButton, "重置二维码位置", 150);
            _saveButton.Click += (_, __) => SaveAndClose();
            _cancelButton.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            // Moves the QR image back to its default spot; layers are left unchanged.
            _resetQrButton.Click += (_, __) => { _qrOffsetX = 0; _qrOffsetY = 0; _canvasPanel.Invalidate(); };
            panel.Controls.Add(_cancelButton);
            panel.Controls.Add(_saveButton);
            panel.Controls.Add(_resetQrButton);
            return panel;
        }

        private static void ConfigureButton(Button button, string text, int width)
        {
            button.Text = text;
            button.AccessibleName = text;
            button.Width = width;
            button.Height = 32;
        }

        /// <summary>
        /// Adds a 34 px row with a label in column 0 and the control docked to fill column 1.
        /// </summary>
        private void AddProperty(TableLayoutPanel layout, string label, Control control)
        {
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.Controls.Add(MakeLabel(label), 0, row);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Builds a row with a fixed-width text box, a small swatch showing the parsed colour, and
        /// a picker button.
        /// </summary>
        private void AddColorProperty(TableLayoutPanel layout, string label, TextBox textBox, Panel preview, Button button)
        {
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.Controls.Add(MakeLabel(label), 0, row);
            var colorRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, TabStop = false };
            colorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            colorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
            colorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
            textBox.Dock = DockStyle.Fill;
            preview.Dock = DockStyle.Fill;
            preview.Margin = new Padding(6, 5, 6, 5);
            preview.BorderStyle = BorderStyle.FixedSingle;
            ConfigureButton(button, "选择", 72);
            colorRow.Controls.Add(textBox, 0, 0);
            colorRow.Controls.Add(preview, 1, 0);
            colorRow.Controls.Add(button, 2, 0);
            layout.Controls.Add(colorRow, 1, row);
        }

        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, TabStop = false };
        }

        private void LoadImages(string backgroundFileName, string qrFileName)
        {
            _backgroundImage = LoadImage(backgroundFileName);
            _qrImage = LoadImage(qrFileName);
        }

        /// <summary>
        /// Returns null, so callers draw nothing, when the name is blank, the file is absent or it
        /// cannot be decoded.
        /// </summary>
        private Image LoadImage(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }
            // Any directory part of the name is dropped, so the lookup is made inside
            // _assetDirectory.
            string path = Path.Combine(_assetDirectory, Path.GetFileName(fileName));
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // Drawing into a new Bitmap gives an image that no longer needs the stream, so
                // both the stream and the file handle close right away.
                using (FileStream stream = File.OpenRead(path))
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            catch
            {
                // A failed read or decode is treated the same as a missing file.
                return null;
            }
        }

        /// <summary>
        /// Called on every paint, so the cache keeps each file from being decoded again on each
        /// frame.
        /// </summary>
        private Image GetLayerImage(string fileName)
        {
            string safeName = Path.GetFileName(fileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                return null;
            }
            if (_imageCache.TryGetValue(safeName, out Image cached))
            {
                return cached;
            }
            Image image = LoadImage(safeName);
            // Failed loads are not cached, so a missing file is looked for again on the next
            // paint.
            if (image != null)
            {
                _imageCache[safeName] = image;
            }
            return image;
        }

        /// <summary>
        /// Paint order sets what is on top: clear to white, then the optional background fill, the
        /// stretched background image, the layers from bottom to top, and the QR image with its
        /// blue outline over everything.
        /// </summary>
        private void PaintCanvas(Graphics graphics)
        {
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // A blank or unparsable colour skips the fill, which leaves the white from Clear.
            if (TryParseColor(_backgroundColor, out Color backgroundColor))
            {
                using (var brush = new SolidBrush(backgroundColor))
                {
                    graphics.FillRectangle(brush, 0, 0, _canvasWidth, _canvasHeight);
                }
            }
            if (_backgroundImage != null)
            {
                // The background image is stretched to the full canvas whatever its own aspect
                // ratio.
                graphics.DrawImage(_backgroundImage, new Rectangle(0, 0, _canvasWidth, _canvasHeight));
            }

            for (int i = 0; i < _layers.Count; i++)
            {
                PaintLayer(graphics, _layers[i], i == _layerListBox.SelectedIndex);
            }

            // The QR image is drawn only when it loaded; with no image it can neither be drawn nor
            // dragged.
            if (_qrImage != null)
            {
                Rectangle target = GetQrRectangle();
                graphics.DrawImage(_qrImage, target);
                using (var pen = new Pen(Color.FromArgb(180, 32, 102, 255), 2f))
                {
                    graphics.DrawRectangle(pen, target);
                }
            }
        }

        /// <summary>
        /// Hidden layers, image layers whose file won't load, and text layers with blank text draw
        /// nothing, not even a selection outline.
        /// </summary>
        private void PaintLayer(Graphics graphics, CouponTextLayer layer, bool selected)
        {
            if (!layer.Visible)
            {
                return;
            }
            if (IsImageLayer(layer))
            {
                Image image = GetLayerImage(layer.ImageFileName);
                if (image == null)
                {
                    return;
                }
                Rectangle target = GetImageLayerBounds(layer);
                // The rotation is applied only between Save and Restore, so the outline and
                // handles drawn after it use unrotated coordinates and rotate their own points.
                GraphicsState state = graphics.Save();
                ApplyLayerTransform(graphics, target, layer.Rotation);
                graphics.DrawImage(image, target);
                graphics.Restore(state);
                DrawSelection(graphics, target, selected, layer.Rotation);
                if (selected)
                {
                    DrawEditHandles(graphics, target, layer.Rotation, false);
                }
                return;
            }
            if (string.IsNullOrWhiteSpace(layer.Text))
            {
                return;
            }
            // Font size is in pixels with a minimum of 8, so text size on screen matches canvas
            // units.
            using (var font = new Font("Microsoft YaHei UI", Math.Max(8, layer.FontSize), GetFontStyle(layer), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ParseColorOrDefault(layer.Color, Color.Black)))
            {
                // Text bounds use the stored width and height when both are set; otherwise they
                // are measured from the text.
                Rectangle bounds = GetTextLayerBounds(layer);
                GraphicsState state = graphics.Save();
                ApplyLayerTransform(graphics, bounds, layer.Rotation);
                DrawTextWithSpacing(graphics, layer.Text, font, brush, bounds, layer.LetterSpacing);
                graphics.Restore(state);
                DrawSelection(graphics, bounds, selected, layer.Rotation);
                if (selected)
                {
                    DrawEditHandles(graphics, bounds, layer.Rotation, true);
                }
            }
        }

        /// <summary>
        /// Every visible layer gets an outline; the selected one is thicker and blue so it stands
        /// out from the faint grey of the others.
        /// </summary>
        private static void DrawSelection(Graphics graphics, Rectangle bounds, bool selected, float rotation)
        {
            using (var pen = new Pen(selected ? Color.DeepSkyBlue : Color.FromArgb(120, 90, 90, 90), selected ? 2f : 1f))
            {
                graphics.DrawPolygon(pen, GetRotatedCorners(bounds, rotation));
            }
        }

        /// <summary>
        /// Handle positions match the hit areas in GetResizeHandle, GetRotateHandle and
        /// GetLetterSpacingHandle: resize at bottom-right, rotate at bottom-centre and letter
        /// spacing at middle-right; image layers get only the resize handle.
        /// </summary>
        private static void DrawEditHandles(Graphics graphics, Rectangle bounds, float rotation, bool includeTextHandles)
        {
            FillHandle(graphics, GetRotatedPoint(new PointF(bounds.Right, bounds.Bottom), bounds, rotation), Brushes.DeepSkyBlue);
            if (includeTextHandles)
            {
                FillHandle(graphics, GetRotatedPoint(new PointF(bounds.Left + (bounds.Width / 2f), bounds.Bottom), bounds, rotation), Brushes.MediumSeaGreen);
                FillHandle(graphics, GetRotatedPoint(new PointF(bounds.Right, bounds.Top + (bounds.Height / 2f)), bounds, rotation), Brushes.Orange);
            }
        }

        /// <summary>
        /// Draws a 12 px square centred on the point.
        /// </summary>
        private static void FillHandle(Graphics graphics, PointF center, Brush brush)
        {
            graphics.FillRectangle(brush, center.X - 6, center.Y - 6, HandleSize, HandleSize);
        }

        /// <summary>
        /// Hit-test priority: first the handles of the selected layer (even under other layers),
        /// then the QR image (painted on top), then layers from topmost down. A click on empty
        /// canvas starts no drag and leaves the selection as it was.
        /// </summary>
        private void CanvasMouseDown(object sender, MouseEventArgs e)
        {
            _lastPoint = e.Location;
            _dragMode = DragMode.None;
            _dragIndex = -1;
            CouponTextLayer selectedLayer = GetSelectedLayer();
            if (selectedLayer != null)
            {
                Rectangle selectedBounds = GetLayerBounds(selectedLayer);
                // The click is rotated back into the layer's unrotated frame, so the axis-aligned
                // handle rectangles can be tested against it even when the layer is rotated.
                PointF localPoint = ToLayerLocalPoint(e.Location, selectedBounds, selectedLayer.Rotation);
                if (GetResizeHandle(selectedBounds).Contains(Point.Round(localPoint)))
                {
                    _dragMode = DragMode.ResizeLayer;
                    _dragIndex = _layerListBox.SelectedIndex;
                    return;
                }
                if (!IsImageLayer(selectedLayer) && GetRotateHandle(selectedBounds).Contains(Point.Round(localPoint)))
                {
                    _dragMode = DragMode.RotateLayer;
                    _dragIndex = _layerListBox.SelectedIndex;
                    return;
                }
                if (!IsImageLayer(selectedLayer) && GetLetterSpacingHandle(selectedBounds).Contains(Point.Round(localPoint)))
                {
                    _dragMode = DragMode.LetterSpacingLayer;
                    _dragIndex = _layerListBox.SelectedIndex;
                    return;
                }
            }
            // Tested before the layers because the QR image is painted above them.
            if (_qrImage != null && GetQrRectangle().Contains(e.Location))
            {
                _dragMode = DragMode.Qr;
                return;
            }
            // Searching from the last index finds the layer drawn on top when layers overlap;
            // hidden layers aren't drawn, so they can't be hit.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                if (!_layers[i].Visible)
                {
                    continue;
                }
                Rectangle bounds = GetLayerBounds(_layers[i]);
                PointF localPoint = ToLayerLocalPoint(e.Location, bounds, _layers[i].Rotation);
                if (bounds.Contains(Point.Round(localPoint)))
                {
                    _dragMode = DragMode.Layer;
                    _dragIndex = i;
                    // Setting the selection also loads this layer into the editor and repaints
                    // through SelectedIndexChanged.
                    _layerListBox.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Only left-button moves during a drag change anything; each move applies the pixel change
        /// since the last event.
        /// </summary>
        private void CanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _dragMode == DragMode.None)
            {
                return;
            }
            int deltaX = e.X - _lastPoint.X;
            int deltaY = e.Y - _lastPoint.Y;
            _lastPoint = e.Location;
            if (_dragMode == DragMode.Qr)
            {
                // Kept no further left or up than GetQrRectangle clamps to, so the stored offset
                // matches the shown position.
                _qrOffsetX = Math.Max(-((_canvasWidth - QrSize) / 2), _qrOffsetX + deltaX);
                _qrOffsetY = Math.Max(-(_canvasHeight - QrSize - 90), _qrOffsetY + deltaY);
            }
            else if (_dragIndex >= 0 && _dragIndex < _layers.Count)
            {
                CouponTextLayer layer = _layers[_dragIndex];
                // Resizing works on the bottom-right corner in canvas axes even when the layer is
                // rotated; images keep at least 24x24, text at least 32 wide and 24 high, matching
                // the bounds minimums.
                if (_dragMode == DragMode.ResizeLayer && IsImageLayer(layer))
                {
                    layer.Width = Math.Max(24, layer.Width + deltaX);
                    layer.Height = Math.Max(24, layer.Height + deltaY);
                }
                else if (_dragMode == DragMode.ResizeLayer)
                {
                    // Starts from the shown bounds, which are measured from the text while no
                    // size is stored.
                    Rectangle textBounds = GetTextLayerBounds(layer);
                    layer.Width = Math.Max(32, textBounds.Width + deltaX);
                    layer.Height = Math.Max(24, textBounds.Height + deltaY);
                }
                else if (_dragMode == DragMode.RotateLayer)
                {
                    Rectangle bounds = GetLayerBounds(layer);
                    var center = new PointF(bounds.Left + (bounds.Width / 2f), bounds.Top + (bounds.Height / 2f));
                    // Gives the angle from the layer centre to the mouse, minus 90 because the
                    // rotate handle rests below the centre. Example: mouse straight below gives
                    // atan2 90°, so 0°; atan2 -170° gives -260°, which normalizes to 100°.
                    layer.Rotation = NormalizeAngle((float)(Math.Atan2(e.Y - center.Y, e.X - center.X) * 180 / Math.PI) - 90);
                }
                else if (_dragMode == DragMode.LetterSpacingLayer)
                {
                    // Horizontal movement changes spacing one unit per pixel, kept within -20..80
                    // like the numeric control.
                    layer.LetterSpacing = Math.Max(-20, Math.Min(80, layer.LetterSpacing + deltaX));
                }
                else
                {
                    // Keeps the top-left corner inside the canvas with at least 8 px to spare, so
                    // a layer can't be dragged fully out of reach.
                    layer.X = Math.Max(0, Math.Min(_canvasWidth - 8, layer.X + deltaX));
                    layer.Y = Math.Max(0, Math.Min(_canvasHeight - 8, layer.Y + deltaY));
                }
            }
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// The editor is reloaded only after a real drag, so a plain click does not reset the
        /// controls.
        /// </summary>
        private void StopDragging()
        {
            if (_dragMode != DragMode.None)
            {
                LoadSelectedLayerToEditor();
            }
            _dragMode = DragMode.None;
            _dragIndex = -1;
        }

        /// <summary>
        /// The default spot is centred horizontally with its bottom 90 px above the canvas bottom.
        /// Portrait: x = (720-260)/2 = 230 and y = 1280-260-90 = 930; landscape: x = 510 and y =
        /// 370. The offsets are added, and only negative results are clamped, to 0.
        /// </summary>
        private Rectangle GetQrRectangle()
        {
            int x = Math.Max(0, ((_canvasWidth - QrSize) / 2) + _qrOffsetX);
            int y = Math.Max(0, _canvasHeight - QrSize - 90 + _qrOffsetY);
            return new Rectangle(x, y, QrSize, QrSize);
        }

        private Rectangle GetLayerBounds(CouponTextLayer layer)
        {
            if (IsImageLayer(layer))
            {
                return GetImageLayerBounds(layer);
            }
            return GetTextLayerBounds(layer);
        }

        /// <summary>
        /// Enforces the 24 px minimum used for drawing, hit-testing and resizing.
        /// </summary>
        private Rectangle GetImageLayerBounds(CouponTextLayer layer)
        {
            return new Rectangle(layer.X, layer.Y, Math.Max(24, layer.Width), Math.Max(24, layer.Height));
        }

        /// <summary>
        /// When width or height is zero or less, the box is sized from the measured text (at least
        /// 16x16) instead of the stored size.
        /// </summary>
        private Rectangle GetTextLayerBounds(CouponTextLayer layer)
        {
            if (layer.Width > 0 && layer.Height > 0)
            {
                return new Rectangle(layer.X, layer.Y, Math.Max(32, layer.Width), Math.Max(24, layer.Height));
            }
            // Measuring needs a Graphics from the canvas, which is created and disposed on each
            // call.
            using (Graphics graphics = _canvasPanel.CreateGraphics())
            using (var font = new Font("Microsoft YaHei UI", Math.Max(8, layer.FontSize), GetFontStyle(layer), GraphicsUnit.Pixel))
            {
                SizeF size = graphics.MeasureString(layer.Text ?? string.Empty, font);
                return Rectangle.Round(new RectangleF(layer.X, layer.Y, Math.Max(16, size.Width), Math.Max(16, size.Height)));
            }
        }

        /// <summary>
        /// A 12 px square just inside the bottom-right corner, tested in the layer's unrotated
        /// frame.
        /// </summary>
        private static Rectangle GetResizeHandle(Rectangle bounds)
        {
            return new Rectangle(bounds.Right - HandleSize, bounds.Bottom - HandleSize, HandleSize, HandleSize);
        }

        /// <summary>
        /// Centred on the bottom edge midpoint, where DrawEditHandles paints the rotate handle.
        /// </summary>
        private static Rectangle GetRotateHandle(Rectangle bounds)
        {
            return new Rectangle(bounds.Left + (bounds.Width / 2) - 6, bounds.Bottom - 6, HandleSize, HandleSize);
        }

        /// <summary>
        /// Centred on the right edge midpoint, where the letter-spacing handle is painted.
        /// </summary>
        private static Rectangle GetLetterSpacingHandle(Rectangle bounds)
        {
            return new Rectangle(bounds.Right - 6, bounds.Top + (bounds.Height / 2) - 6, HandleSize, HandleSize);
        }

        /// <summary>
        /// Rotates the drawing about the centre of the bounds by moving the origin to the centre,
        /// rotating, and moving it back; angles under 0.01° are skipped.
        /// </summary>
        internal static void ApplyLayerTransform(Graphics graphics, Rectangle bounds, float rotation)
        {
            if (Math.Abs(rotation) < 0.01f)
            {
                return;
            }
            float centerX = bounds.Left + (bounds.Width / 2f);
            float centerY = bounds.Top + (bounds.Height / 2f);
            graphics.TranslateTransform(centerX, centerY);
            graphics.RotateTransform(rotation);
            graphics.TranslateTransform(-centerX, -centerY);
        }

        /// <summary>
        /// Corners in clockwise order, ready for DrawPolygon.
        /// </summary>
        private static PointF[] GetRotatedCorners(Rectangle bounds, float rotation)
        {
            return new[]
            {
                GetRotatedPoint(new PointF(bounds.Left, bounds.Top), bounds, rotation),
                GetRotatedPoint(new PointF(bounds.Right, bounds.Top), bounds, rotation),
                GetRotatedPoint(new PointF(bounds.Right, bounds.Bottom), bounds, rotation),
                GetRotatedPoint(new PointF(bounds.Left, bounds.Bottom), bounds, rotation)
            };
        }

        /// <summary>
        /// Rotates a point about the centre of the bounds in screen coordinates (y down), the same
        /// direction as Graphics.RotateTransform. Example: bounds 0,0,100,50 at 90° moves the
        /// corner (100,50) to (25,75).
        /// </summary>
        private static PointF GetRotatedPoint(PointF point, Rectangle bounds, float rotation)
        {
            if (Math.Abs(rotation) < 0.01f)
            {
                return point;
            }
            double radians = rotation * Math.PI / 180.0;
            float centerX = bounds.Left + (bounds.Width / 2f);
            float centerY = bounds.Top + (bounds.Height / 2f);
            float offsetX = point.X - centerX;
            float offsetY = point.Y - centerY;
            return new PointF(
                (float)(centerX + (offsetX * Math.Cos(radians)) - (offsetY * Math.Sin(radians))),
                (float)(centerY + (offsetX * Math.Sin(radians)) + (offsetY * Math.Cos(radians))));
        }

        /// <summary>
        /// The inverse of the draw rotation: it maps a screen point into the layer's unrotated
        /// frame.
        /// </summary>
        private static PointF ToLayerLocalPoint(Point point, Rectangle bounds, float rotation)
        {
            return GetRotatedPoint(point, bounds, -rotation);
        }

        /// <summary>
        /// Brings any angle into -180..180 by adding or subtracting whole turns.
        /// </summary>
        private static float NormalizeAngle(float value)
        {
            while (value > 180)
            {
                value -= 360;
            }
            while (value < -180)
            {
                value += 360;
            }
            return value;
        }

        /// <summary>
        /// Zero spacing uses normal wrapped drawing inside the bounds. Any other value draws one
        /// character at a time on a single line, each moved by its measured width plus the spacing,
        /// and stops after the first character whose end passes the right edge.
        /// </summary>
        internal static void DrawTextWithSpacing(Graphics graphics, string text, Font font, Brush brush, Rectangle bounds, int letterSpacing)
        {
            float x = bounds.Left;
            float y = bounds.Top;
            if (letterSpacing == 0)
            {
                graphics.DrawString(text, font, brush, bounds);
                return;
            }
            // Example: 20 px characters with spacing 10 in a 100 px box are drawn at 0, 30, 60 and
            // 90; the running x then reaches 120, so drawing stops after the fourth character.
            foreach (char ch in text)
            {
                string item = ch.ToString();
                graphics.DrawString(item, font, brush, x, y);
                x += graphics.MeasureString(item, font).Width + letterSpacing;
                if (x > bounds.Right)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Copies each chosen file into the asset folder and adds an image layer for it, then
        /// selects the last one added.
        /// </summary>
        private void UploadImages()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "上传排版图片";
                dialog.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.gif;*.bmp|所有文件|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Creates the asset folder if it is absent; this does nothing when it already
                // exists.
                Directory.CreateDirectory(_assetDirectory);
                foreach (string sourcePath in dialog.FileNames)
                {
                    string extension = Path.GetExtension(sourcePath);
                    // A fresh random name per copy keeps uploads from overwriting each other and
                    // keeps the source extension so the file type is still known.
                    string fileName = "coupon-layer-" + Guid.NewGuid().ToString("N") + extension;
                    string targetPath = Path.Combine(_assetDirectory, fileName);
                    File.Copy(sourcePath, targetPath, true);
                    // Only used to read the pixel size; the using releases the lock on the copied
                    // file. A file that doesn't decode as an image loses its copy and adds no
                    // layer.
                    Image image;
                    try
                    {
                        image = Image.FromFile(targetPath);
                    }
                    catch (OutOfMemoryException)
                    {
                        File.Delete(targetPath);
                        MessageBox.Show(this, "无法读取图片：" + Path.GetFileName(sourcePath), "上传排版图片", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                    using (image)
                    {
                        int maxWidth = _canvasWidth / 2;
                        int maxHeight = _canvasHeight / 2;
                        // Fits the image within half the canvas, with the scale kept between 0.1
                        // and 1 so images are never enlarged. Example: 2000x1000 on portrait gives
                        // min(360/2000, 640/1000) = 0.18, so 360x180.
                        float scale = Math.Min((float)maxWidth / image.Width, (float)maxHeight / image.Height);
                        scale = Math.Min(1f, Math.Max(0.1f, scale));
                        // New layers are stepped down and right by 28 px each so they don't stack
                        // exactly, wrapping every 180 px (the eighth lands at 40 + 16).
                        _layers.Add(new CouponTextLayer
                        {
                            Kind = "image",
                            ImageFileName = fileName,
                            X = 40 + ((_layers.Count * 28) % 180),
                            Y = 40 + ((_layers.Count * 28) % 180),
                            Width = Math.Max(40, (int)(image.Width * scale)),
                            Height = Math.Max(40, (int)(image.Height * scale)),
                            DesignWidth = _canvasWidth,
                            DesignHeight = _canvasHeight,
                            Visible = true
                        });
                    }
                }
            }
            RefreshLayerList(_layers.Count - 1);
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Adds a bold 32 px text layer 260x64 at x 48, stepped down 36 px per existing layer and
        /// wrapping at 240 px, then selects it.
        /// </summary>
        private void AddTextLayer()
        {
            _layers.Add(new CouponTextLayer
            {
                Kind = "text",
                Text = "请输入文字",
                X = 48,
                Y = 48 + ((_layers.Count * 36) % 240),
                FontSize = 32,
                Width = 260,
                Height = 64,
                Rotation = 0,
                LetterSpacing = 0,
                Color = "#FF222222",
                Bold = true,
                Visible = true,
                DesignWidth = _canvasWidth,
                DesignHeight = _canvasHeight
            });
            RefreshLayerList(_layers.Count - 1);
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Removes only the layer from the list; its copied image file stays in the asset folder
        /// and in the cache.
        /// </summary>
        private void DeleteLayer()
        {
            int index = _layerListBox.SelectedIndex;
            if (index < 0 || index >= _layers.Count)
            {
                return;
            }
            _layers.RemoveAt(index);
            // Keeps the selection at the same index, or on the new last layer; removing the only
            // layer gives -1, which clears the editor.
            RefreshLayerList(Math.Min(index, _layers.Count - 1));
            _canvasPanel.Invalidate();
        }

        private void MoveSelectedLayer(int delta)
        {
            MoveSelectedLayerTo(_layerListBox.SelectedIndex + delta);
        }

        /// <summary>
        /// The target is clamped to the list; a move that ends where it began (such as moving the
        /// top layer up) does nothing.
        /// </summary>
        private void MoveSelectedLayerTo(int targetIndex)
        {
            int index = _layerListBox.SelectedIndex;
            if (index < 0 || index >= _layers.Count)
            {
                return;
            }
            targetIndex = Math.Max(0, Math.Min(targetIndex, _layers.Count - 1));
            if (targetIndex == index)
            {
                return;
            }
            CouponTextLayer layer = _layers[index];
            _layers.RemoveAt(index);
            _layers.Insert(targetIndex, layer);
            RefreshLayerList(targetIndex);
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// The list box is bound to copies, so only its index is used to reach the real layer in
        /// _layers.
        /// </summary>
        private void RefreshLayerList(int selectedIndex = -1)
        {
            // Clearing the DataSource first makes the list box rebind instead of keeping the old
            // binding.
            _layerListBox.DataSource = null;
            _layerListBox.DataSource = _layers.Select(CloneLayer).ToList();
            if (_layers.Count > 0 && selectedIndex >= 0)
            {
                _layerListBox.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, _layers.Count - 1));
            }
            else
            {
                // With no selection wanted, the editor is still reloaded so its controls disable
                // and clear.
                LoadSelectedLayerToEditor();
            }
        }

        /// <summary>
        /// Fills every editor control from the selected layer. Text-only controls are disabled for
        /// image layers, and everything but the background colour controls is disabled when nothing
        /// is selected.
        /// </summary>
        private void LoadSelectedLayerToEditor()
        {
            CouponTextLayer layer = GetSelectedLayer();
            // Set before any control changes, and cleared in finally, so each handler fired by the
            // fill returns early instead of copying half-loaded values into the layer.
            _loadingSelection = true;
            try
            {
                bool enabled = layer != null;
                foreach (Control control in new Control[] { _textBox, _xNumeric, _yNumeric, _widthNumeric, _heightNumeric, _fontSizeNumeric, _rotationNumeric, _letterSpacingNumeric, _colorTextBox, _boldCheckBox, _italicCheckBox, _visibleCheckBox, _pickColorButton })
                {
                    control.Enabled = enabled;
                }
                if (layer == null)
                {
                    _textBox.Clear();
                    return;
                }
                bool imageLayer = IsImageLayer(layer);
                _textBox.Enabled = !imageLayer;
                _fontSizeNumeric.Enabled = !imageLayer;
                _letterSpacingNumeric.Enabled = !imageLayer;
                _colorTextBox.Enabled = !imageLayer;
                _boldCheckBox.Enabled = !imageLayer;
                _italicCheckBox.Enabled = !imageLayer;
                _pickColorButton.Enabled = !imageLayer;
                _textBox.Text = layer.Text;
                // Values are clamped to each control's range, since setting Value outside it would
                // throw; the layer keeps its own value, such as a negative X.
                _xNumeric.Value = ClampDecimal(layer.X, _xNumeric);
                _yNumeric.Value = ClampDecimal(layer.Y, _yNumeric);
                _widthNumeric.Value = ClampDecimal(Math.Max(0, layer.Width), _widthNumeric);
                _heightNumeric.Value = ClampDecimal(Math.Max(0, layer.Height), _heightNumeric);
                _fontSizeNumeric.Value = ClampDecimal(Math.Max(8, layer.FontSize), _fontSizeNumeric);
                // The control shows the angle rounded to a whole degree, but the layer keeps its
                // exact angle until a control is edited.
                _rotationNumeric.Value = ClampDecimal((int)Math.Round(layer.Rotation), _rotationNumeric);
                _letterSpacingNumeric.Value = ClampDecimal(layer.LetterSpacing, _letterSpacingNumeric);
                _colorTextBox.Text = layer.Color;
                _textColorPreview.BackColor = ParseColorOrDefault(layer.Color, Color.Black);
                _boldCheckBox.Checked = layer.Bold;
                _italicCheckBox.Checked = layer.Italic;
                _visibleCheckBox.Checked = layer.Visible;
            }
            finally
            {
                _loadingSelection = false;
            }
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Example: a layer at X = -5 shows 0, and width 4000 shows 3000.
        /// </summary>
        private static decimal ClampDecimal(int value, NumericUpDown numeric)
        {
            return Math.Max(numeric.Minimum, Math.Min(numeric.Maximum, value));
        }

        private CouponTextLayer GetSelectedLayer()
        {
            int index = _layerListBox.SelectedIndex;
            return index >= 0 && index < _layers.Count ? _layers[index] : null;
        }

        /// <summary>
        /// Copies every editor value into the selected layer on any control change; a blank or
        /// invalid colour becomes #FF222222.
        /// </summary>
        private void ApplyEditorToSelectedLayer()
        {
            if (_loadingSelection)
            {
                return;
            }
            CouponTextLayer layer = GetSelectedLayer();
            if (layer == null)
            {
                return;
            }
            layer.X = (int)_xNumeric.Value;
            layer.Y = (int)_yNumeric.Value;
            layer.Width = (int)_widthNumeric.Value;
            layer.Height = (int)_heightNumeric.Value;
            layer.Rotation = (float)_rotationNumeric.Value;
            // Stamps the current canvas size so the layer records the canvas it was placed on.
            layer.DesignWidth = _canvasWidth;
            layer.DesignHeight = _canvasHeight;
            layer.Visible = _visibleCheckBox.Checked;
            // Image layers take only position, size, rotation and visibility; their text fields
            // are left unchanged.
            if (!IsImageLayer(layer))
            {
                layer.Text = _textBox.Text;
                layer.FontSize = (int)_fontSizeNumeric.Value;
                layer.LetterSpacing = (int)_letterSpacingNumeric.Value;
                layer.Color = NormalizeColor(_colorTextBox.Text);
                _textColorPreview.BackColor = ParseColorOrDefault(layer.Color, Color.Black);
                layer.Bold = _boldCheckBox.Checked;
                layer.Italic = _italicCheckBox.Checked;
            }
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Starts the dialog at the current colour when it parses; choosing one writes normalized
        /// #AARRGGBB text, which fires that box's TextChanged handler.
        /// </summary>
        private void PickColor(TextBox target)
        {
            using (var dialog = new ColorDialog())
            {
                if (TryParseColor(target.Text, out Color initial))
                {
                    dialog.Color = initial;
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    target.Text = NormalizeColor(dialog.Color);
                }
            }
        }

        /// <summary>
        /// Invalid text is stored as #FF222222, not as the typed text.
        /// </summary>
        private void ApplyBackgroundColor()
        {
            _backgroundColor = NormalizeColor(_backgroundColorTextBox.Text);
            _backgroundColorPreview.BackColor = ParseColorOrDefault(_backgroundColor, Color.White);
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Scales all layers and the QR offsets by the ratio of new to old canvas size, so the
        /// layout keeps its relative positions.
        /// </summary>
        private void ChangeCanvasOrientation(bool landscape)
        {
            if (_loadingSelection)
            {
                return;
            }
            int newWidth = landscape ? LandscapeWidth : PortraitWidth;
            int newHeight = landscape ? LandscapeHeight : PortraitHeight;
            if (_canvasWidth == newWidth && _canvasHeight == newHeight)
            {
                return;
            }
            // Portrait to landscape gives scaleX = 1280/720 ≈ 1.78 and scaleY = 0.5625, so a layer
            // at (100, 400) moves to (177, 225); casts cut off fractions.
            float scaleX = (float)newWidth / _canvasWidth;
            float scaleY = (float)newHeight / _canvasHeight;
            foreach (CouponTextLayer layer in _layers)
            {
                layer.X = (int)(layer.X * scaleX);
                layer.Y = (int)(layer.Y * scaleY);
                layer.Width = (int)(layer.Width * scaleX);
                layer.Height = (int)(layer.Height * scaleY);
                layer.DesignWidth = newWidth;
                layer.DesignHeight = newHeight;
            }
            // The offsets scale with the same factors as the layers.
            _qrOffsetX = (int)(_qrOffsetX * scaleX);
            _qrOffsetY = (int)(_qrOffsetY * scaleY);
            _canvasWidth = newWidth;
            _canvasHeight = newHeight;
            ApplyCanvasSize();
            LoadSelectedLayerToEditor();
        }

        /// <summary>
        /// The first layer with a stored design size decides the orientation: wider than tall means
        /// landscape, otherwise portrait stays. Layers with no stored size are then given the
        /// chosen canvas size.
        /// </summary>
        private void InferCanvasOrientation()
        {
            CouponTextLayer designed = _layers.FirstOrDefault(item => item.DesignWidth > 0 && item.DesignHeight > 0);
            if (designed != null && designed.DesignWidth > designed.DesignHeight)
            {
                _canvasWidth = LandscapeWidth;
                _canvasHeight = LandscapeHeight;
            }
            foreach (CouponTextLayer layer in _layers)
            {
                if (layer.DesignWidth <= 0)
                {
                    layer.DesignWidth = _canvasWidth;
                }
                if (layer.DesignHeight <= 0)
                {
                    layer.DesignHeight = _canvasHeight;
                }
            }
        }

        /// <summary>
        /// The panel matches the canvas exactly; the host scrolls when it is larger than the space
        /// shown.
        /// </summary>
        private void ApplyCanvasSize()
        {
            _canvasPanel.Size = new Size(_canvasWidth, _canvasHeight);
            _canvasPanel.Invalidate();
        }

        /// <summary>
        /// Stamps every layer with the final canvas size and hands copies to the caller, so later
        /// changes to the form's list don't reach the results.
        /// </summary>
        private void SaveAndClose()
        {
            foreach (CouponTextLayer layer in _layers)
            {
                layer.DesignWidth = _canvasWidth;
                layer.DesignHeight = _canvasHeight;
            }
            ResultLayers = _layers.Select(CloneLayer).ToArray();
            ResultQrOffsetX = _qrOffsetX;
            ResultQrOffsetY = _qrOffsetY;
            // Read from the box rather than _backgroundColor, so an untouched blank colour comes
            // back as #FFFFFFFF.
            ResultBackgroundColor = NormalizeColor(_backgroundColorTextBox.Text);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Tab order follows the screen from top to bottom: orientation, layers, layer buttons,
        /// properties, then the bottom buttons.
        /// </summary>
        private void SetTabOrder()
        {
            int index = 0;
            _portraitRadioButton.TabIndex = index++;
            _landscapeRadioButton.TabIndex = index++;
            _layerListBox.TabIndex = index++;
            _uploadImagesButton.TabIndex = index++;
            _addTextButton.TabIndex = index++;
            _deleteLayerButton.TabIndex = index++;
            _moveUpButton.TabIndex = index++;
            _moveDownButton.TabIndex = index++;
            _bringFrontButton.TabIndex = index++;
            _sendBackButton.TabIndex = index++;
            _textBox.TabIndex = index++;
            _xNumeric.TabIndex = index++;
            _yNumeric.TabIndex = index++;
            _widthNumeric.TabIndex = index++;
            _heightNumeric.TabIndex = index++;
            _fontSizeNumeric.TabIndex = index++;
            _rotationNumeric.TabIndex = index++;
            _letterSpacingNumeric.TabIndex = index++;
            _colorTextBox.TabIndex = index++;
            _pickColorButton.TabIndex = index++;
            _backgroundColorTextBox.TabIndex = index++;
            _pickBackgroundColorButton.TabIndex = index++;
            _boldCheckBox.TabIndex = index++;
            _italicCheckBox.TabIndex = index++;
            _visibleCheckBox.TabIndex = index++;
            _resetQrButton.TabIndex = index++;
            _saveButton.TabIndex = index++;
            _cancelButton.TabIndex = index;
        }

        /// <summary>
        /// Any Kind other than "image" in any case, including null, counts as text.
        /// </summary>
        internal static bool IsImageLayer(CouponTextLayer layer)
        {
            return string.Equals(layer.Kind, "image", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A copy of every field; the copies separate the form's working list from the caller's
        /// objects and from the list box items.
        /// </summary>
        private static CouponTextLayer CloneLayer(CouponTextLayer source)
        {
            return new CouponTextLayer
            {
                Kind = string.IsNullOrWhiteSpace(source.Kind) ? "text" : source.Kind,
                Text = source.Text,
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
        /// Combines bold and italic flags; with neither set the style is Regular.
        /// </summary>
        internal static FontStyle GetFontStyle(CouponTextLayer layer)
        {
            FontStyle style = FontStyle.Regular;
            if (layer.Bold)
            {
                style |= FontStyle.Bold;
            }
            if (layer.Italic)
            {
                style |= FontStyle.Italic;
            }
            return style;
        }

        /// <summary>
        /// Color.Empty from the parser marks failure.
        /// </summary>
        private static bool TryParseColor(string value, out Color color)
        {
            color = ParseColorOrDefault(value, Color.Empty);
            return color != Color.Empty;
        }

        /// <summary>
        /// Anything that doesn't parse becomes #FF222222, the default text colour. Example: "#F00"
        /// has three digits and maps to #FF222222.
        /// </summary>
        private static string NormalizeColor(string value)
        {
            if (!TryParseColor(value, out Color color))
            {
                return "#FF222222";
            }
            return NormalizeColor(color);
        }

        /// <summary>
        /// Writes 8 upper-case hex digits in alpha, red, green, blue order, such as #FF336699.
        /// </summary>
        private static string NormalizeColor(Color color)
        {
            return "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// After trimming and removing leading '#', six hex digits mean RRGGBB with full alpha and
        /// eight mean AARRGGBB (#80FF0000 is half-transparent red). Any other length, or a non-hex
        /// digit, gives the fallback.
        /// </summary>
        internal static Color ParseColorOrDefault(string value, Color fallback)
        {
            string text = (value ?? string.Empty).Trim().TrimStart('#');
            try
            {
                if (text.Length == 6)
                {
                    return Color.FromArgb(255,
                        int.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                }
                if (text.Length == 8)
                {
                    return Color.FromArgb(
                        int.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                        int.Parse(text.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Disposes the background, QR and cached layer images the form loaded.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _backgroundImage?.Dispose();
                _qrImage?.Dispose();
                foreach (Image image in _imageCache.Values)
                {
                    image.Dispose();
                }
                _imageCache.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// What the current mouse drag changes: a layer's position, size, angle or letter spacing,
        /// or the QR offset.
        /// </summary>
        private enum DragMode
        {
            None,
            Layer,
            ResizeLayer,
            RotateLayer,
            LetterSpacingLayer,
            Qr
        }

        /// <summary>
        /// Double buffering stops canvas flicker during drags, and ResizeRedraw repaints the whole
        /// canvas when its size changes with the orientation.
        /// </summary>
        private sealed class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }
        }
    }
}
