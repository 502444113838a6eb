/*
 * Lets the operator list, import, delete and rotate the advertisement media held by
 * AdMediaService, through a fixed-size dialog. Every change goes to the service first, and
 * RefreshItems then rebuilds the whole list from the service's items, so the form keeps no media
 * state beyond small label objects. A right-click selects the row under the cursor before the
 * rotate menu acts on the selected row.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;

namespace ScanReceiver
{
    public class AdMediaForm : Form
    {
        private readonly AdMediaService _service;
        private IContainer components;
        private ListBox mediaListBox;
        private Button addButton;
        private Button deleteButton;
        private Button closeButton;
        /// <summary>
        /// The list box is bound through this source so RefreshItems can swap in a whole new item
        /// list instead of editing rows one by one.
        /// </summary>
        private readonly BindingSource _bindingSource = new();
        private readonly ContextMenuStrip _contextMenu = new();

        public AdMediaForm(AdMediaService service)
        {
            InitializeComponent();
            _service = service;
            // Must follow InitializeComponent, which creates mediaListBox; binding it or wiring
            // its events earlier would hit a null field.
            mediaListBox.DataSource = _bindingSource;
            mediaListBox.MouseDown += mediaListBox_MouseDown;
            BuildContextMenu();
            RefreshItems();
        }

        private void RefreshItems()
        {
            // The ListBox shows each wrapper's ToString, since no DisplayMember is set.
            _bindingSource.DataSource = _service.GetItems()
                .Select(item => new AdMediaListItem(item))
                .ToList();
            _bindingSource.ResetBindings(false);
        }

        private void addButton_Click(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "广告文件|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.mp4;*.mkv;*.webm;*.3gp;*.mov|所有文件|*.*"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // All chosen paths go to the service in one call; a cancelled dialog returns above
            // without calling it.
            _service.ImportFiles(dialog.FileNames);
            RefreshItems();
        }

        private void deleteButton_Click(object? sender, EventArgs e)
        {
            if (mediaListBox.SelectedItem is not AdMediaListItem item)
            {
                return;
            }

            if (MessageBox.Show(this,
                    $"删除 {item.DisplayText} ?",
                    "广告管理",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Removal is by Id, so it does not depend on the row index, which changes after every
            // refresh.
            _service.Remove(item.Id);
            RefreshItems();
        }

        private void BuildContextMenu()
        {
            var rotateRightItem = new ToolStripMenuItem("向右旋转 90 度");
            rotateRightItem.Click += (_, _) => RotateSelected(true);
            var rotateLeftItem = new ToolStripMenuItem("向左旋转 90 度");
            rotateLeftItem.Click += (_, _) => RotateSelected(false);
            _contextMenu.Items.Add(rotateRightItem);
            _contextMenu.Items.Add(rotateLeftItem);
            mediaListBox.ContextMenuStrip = _contextMenu;
        }

        private void RotateSelected(bool right)
        {
            if (mediaListBox.SelectedItem is not AdMediaListItem item)
            {
                return;
            }

            // Either call returns false for an item that is not a rotatable image or when rotation
            // fails; the list is rebuilt only on success.
            var rotated = right ? _service.RotateRight(item.Id) : _service.RotateLeft(item.Id);
            if (!rotated)
            {
                MessageBox.Show(this,
                    "当前项不是可旋转的图片，或旋转失败。",
                    "广告管理",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return;
            }

            RefreshItems();
        }

        private void mediaListBox_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // Over the empty space below the last row the index is -1, so the earlier selection
            // stays and the menu acts on that item.
            var index = mediaListBox.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                mediaListBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Display snapshot of one media item: it keeps only the Id used by delete and rotate, and
        /// a label such as "视频 - clip.mp4" built from IsVideo and FileName.
        /// </summary>
        private sealed class AdMediaListItem
        {
            public AdMediaListItem(AdMediaItem item)
            {
                Id = item.Id;
                DisplayText = $"{(item.IsVideo ? "视频" : "图片")} - {item.FileName}";
            }

            public string Id { get; }

            public string DisplayText { get; }

            public override string ToString() => DisplayText;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            mediaListBox = new ListBox();
            addButton = new Button();
            deleteButton = new Button();
            closeButton = new Button();
            SuspendLayout();

            mediaListBox.FormattingEnabled = true;
            mediaListBox.HorizontalScrollbar = true;
            mediaListBox.ItemHeight = 12;
            mediaListBox.Location = new Point(12, 12);
            mediaListBox.Name = "mediaListBox";
            mediaListBox.Size = new Size(460, 268);
            mediaListBox.TabIndex = 0;

            addButton.Location = new Point(12, 292);
            addButton.Name = "addButton";
            addButton.Size = new Size(120, 32);
            addButton.TabIndex = 1;
            addButton.Text = "上传广告(&A)";
            addButton.UseVisualStyleBackColor = true;
            addButton.Click += addButton_Click;

            deleteButton.Location = new Point(146, 292);
            deleteButton.Name = "deleteButton";
            deleteButton.Size = new Size(120, 32);
            deleteButton.TabIndex = 2;
            deleteButton.Text = "删除(&D)";
            deleteButton.UseVisualStyleBackColor = true;
            deleteButton.Click += deleteButton_Click;

            closeButton.Location = new Point(352, 292);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(120, 32);
            closeButton.TabIndex = 3;
            closeButton.Text = "关闭(&C)";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += (sender, e) => Close();

            AcceptButton = addButton;
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(484, 341);
            Controls.Add(closeButton);
            Controls.Add(deleteButton);
            Controls.Add(addButton);
            Controls.Add(mediaListBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AdMediaForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "广告管理";
            ResumeLayout(false);
        }
    }
}
