/*
 * Builds a fixed-size dialog, fills its controls from a source layer clamped into their ranges,
 * and on confirm builds a fresh layer from the control values. Fields with no control are copied
 * over from the source layer unchanged. The colour picker and the save path share
 * TryNormalizeColor and ParseColor, so every saved colour uses one eight-digit ARGB hex form.
 * Callers should read ResultLayer only after the dialog returns DialogResult.OK; otherwise it
 * stays a blank layer.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using ScanReceiver.Models;

namespace ScanReceiver
{
    public sealed class CouponTextLayerEditorForm : Form
    {
        /// <summary>
        /// Never null after construction. It supplies Kind, ImageFileName, size, rotation and
        /// letter spacing, which the dialog cannot edit.
        /// </summary>
        private readonly CouponTextLayer _sourceLayer;
        private readonly TextBox _textTextBox = new TextBox();
        private readonly NumericUpDown _xNumeric = new NumericUpDown();
        private readonly NumericUpDown _yNumeric = new NumericUpDown();
        private readonly NumericUpDown _fontSizeNumeric = new NumericUpDown();
        private readonly TextBox _colorTextBox = new TextBox();
        private readonly Button _pickColorButton = new Button();
        private readonly CheckBox _boldCheckBox = new CheckBox();
        private readonly CheckBox _italicCheckBox = new CheckBox();
        private readonly CheckBox _visibleCheckBox = new CheckBox();
        private readonly Button _saveButton = new Button();
        private readonly Button _cancelButton = new Button();

        /// <summary>
        /// Replaced only by a successful save, so after Cancel or closing the window it is still a
        /// default layer.
        /// </summary>
        public CouponTextLayer ResultLayer { get; private set; } = new CouponTextLayer();

        public CouponTextLayerEditorForm(CouponTextLayer source = null)
        {
            // A null source becomes a blank layer, so LoadLayer and SaveAndClose can read its
            // fields without null checks.
            _sourceLayer = source ?? new CouponTextLayer();
            InitializeComponent();
            // This must run after InitializeComponent, because LoadLayer clamps values against the
            // Minimum and Maximum set there.
            LoadLayer(_sourceLayer);
        }

        private void InitializeComponent()
        {
            Text = "文字图层";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(460, 300);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 7,
                Padding = new Padding(12),
                TabStop = false
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));

            AddLabel(layout, "文字内容", 0, 0);
            _textTextBox.MaxLength = 30;
            _textTextBox.AccessibleName = "文字内容";
            AddSpan(layout, _textTextBox, 1, 0, 2);

            AddLabel(layout, "X 坐标", 0, 1);
            _xNumeric.Maximum = 2000;
            _xNumeric.AccessibleName = "X 坐标";
            AddControl(layout, _xNumeric, 1, 1);

            AddLabel(layout, "Y 坐标", 0, 2);
            _yNumeric.Maximum = 2000;
            _yNumeric.AccessibleName = "Y 坐标";
            AddControl(layout, _yNumeric, 1, 2);

            AddLabel(layout, "字号", 0, 3);
            _fontSizeNumeric.Minimum = 8;
            _fontSizeNumeric.Maximum = 96;
            _fontSizeNumeric.AccessibleName = "字号";
            AddControl(layout, _fontSizeNumeric, 1, 3);

            AddLabel(layout, "颜色", 0, 4);
            _colorTextBox.AccessibleName = "颜色";
            AddControl(layout, _colorTextBox, 1, 4);
            _pickColorButton.Text = "选择颜色";
            _pickColorButton.AccessibleName = "选择颜色";
            _pickColorButton.Click += (_, __) => PickColor(_colorTextBox);
            layout.Controls.Add(_pickColorButton, 2, 4);

            _boldCheckBox.Text = "粗体";
            _boldCheckBox.AccessibleName = "粗体";
            _italicCheckBox.Text = "斜体";
            _italicCheckBox.AccessibleName = "斜体";
            _visibleCheckBox.Text = "显示";
            _visibleCheckBox.AccessibleName = "显示";
            layout.Controls.Add(_boldCheckBox, 1, 5);
            layout.Controls.Add(_italicCheckBox, 2, 5);
            layout.Controls.Add(_visibleCheckBox, 1, 6);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Height = 40,
                TabStop = false
            };
            _saveButton.Text = "确定";
            _saveButton.AccessibleName = "确定";
            _saveButton.Click += (_, __) => SaveAndClose();
            _cancelButton.Text = "取消";
            _cancelButton.AccessibleName = "取消";
            _cancelButton.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            buttonPanel.Controls.AddRange(new Control[] { _saveButton, _cancelButton });

            Controls.Add(layout);
            Controls.Add(buttonPanel);
            AcceptButton = _saveButton;
            CancelButton = _cancelButton;
        }

        private void LoadLayer(CouponTextLayer layer)
        {
            _textTextBox.Text = layer.Text ?? string.Empty;
            // NumericUpDown.Value throws if set outside Minimum..Maximum, so stored coordinates
            // are clamped first. For example, an X of 2500 loads as 2000 and an X of -10 loads as
            // 0.
            _xNumeric.Value = Math.Max(0, Math.Min(_xNumeric.Maximum, layer.X));
            _yNumeric.Value = Math.Max(0, Math.Min(_yNumeric.Maximum, layer.Y));
            // A size of zero or less falls back to 16 before clamping. A size of 120 loads as 96,
            // and a size of 4 loads as 8.
            _fontSizeNumeric.Value = Math.Max(_fontSizeNumeric.Minimum, Math.Min(_fontSizeNumeric.Maximum, layer.FontSize <= 0 ? 16 : layer.FontSize));
            // Only a blank colour gets the default. A malformed stored colour is shown as it is
            // and is rejected only when saving.
            _colorTextBox.Text = string.IsNullOrWhiteSpace(layer.Color) ? "#FF222222" : layer.Color;
            _boldCheckBox.Checked = layer.Bold;
            _italicCheckBox.Checked = layer.Italic;
            _visibleCheckBox.Checked = layer.Visible;
        }

        private void SaveAndClose()
        {
            var text = (_textTextBox.Text ?? string.Empty).Trim();
            // Text is trimmed before the check, so whitespace-only input is refused and the dialog
            // stays open for correction.
            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(this, "请输入文字内容。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string normalizedColor;
            if (!TryNormalizeColor(_colorTextBox.Text, out normalizedColor))
            {
                MessageBox.Show(this, "颜色格式无效，请使用 #RRGGBB 或 #AARRGGBB。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A new object is built instead of changing the source, so the caller's layer is
            // untouched unless it takes ResultLayer. A blank Kind becomes "text".
            ResultLayer = new CouponTextLayer
            {
                Kind = string.IsNullOrWhiteSpace(_sourceLayer.Kind) ? "text" : _sourceLayer.Kind,
                ImageFileName = _sourceLayer.ImageFileName,
                Text = text,
                X = (int)_xNumeric.Value,
                Y = (int)_yNumeric.Value,
                Width = _sourceLayer.Width,
                Height = _sourceLayer.Height,
                DesignWidth = _sourceLayer.DesignWidth,
                DesignHeight = _sourceLayer.DesignHeight,
                FontSize = (int)_fontSizeNumeric.Value,
                Rotation = _sourceLayer.Rotation,
                LetterSpacing = _sourceLayer.LetterSpacing,
                Color = normalizedColor,
                Bold = _boldCheckBox.Checked,
                Italic = _italicCheckBox.Checked,
                Visible = _visibleCheckBox.Checked
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        private static void AddLabel(TableLayoutPanel layout, string text, int column, int row)
        {
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Text = text
            }, column, row);
        }

        private static void AddControl(TableLayoutPanel layout, Control control, int column, int row)
        {
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, column, row);
        }

        /// <summary>
        /// The text box is placed in column 1 with a span of 2, so it also covers the picker-button
        /// column.
        /// </summary>
        private static void AddSpan(TableLayoutPanel layout, Control control, int column, int row, int span)
        {
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, column, row);
            layout.SetColumnSpan(control, span);
        }

        private void PickColor(TextBox target)
        {
            using (var dialog = new ColorDialog())
            {
                string current;
                // The dialog is preset only when the current text parses; otherwise ColorDialog
                // opens with its own default colour.
                if (TryNormalizeColor(target.Text, out current))
                    dialog.Color = ParseColor(current);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    target.Text = "#" + dialog.Color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
            }
        }

        public static bool TryNormalizeColor(string text, out string normalized)
        {
            // On failure the caller gets an empty string, never a partial value.
            normalized = string.Empty;
            try
            {
                var color = ParseColor(text);
                // For example, "#1a2b3c" parses as opaque and comes out as "#FF1A2B3C".
                normalized = "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static System.Drawing.Color ParseColor(string value)
        {
            // TrimStart removes every leading '#', so "##FFFFFF" is also accepted. Null becomes an
            // empty string and falls through to the exception.
            var text = (value ?? string.Empty).Trim().TrimStart('#');
            if (text.Length == 6)
            {
                // Six digits are read as RRGGBB with full alpha, 255.
                return System.Drawing.Color.FromArgb(
                    255,
                    int.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            if (text.Length == 8)
            {
                // Eight digits are read as AARRGGBB, with alpha first.
                return System.Drawing.Color.FromArgb(
                    int.Parse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    int.Parse(text.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            // Any other length, including zero, is rejected here.
            throw new FormatException("Invalid color.");
        }
    }
}
