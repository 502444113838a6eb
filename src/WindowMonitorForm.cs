/*
 * Lets the operator list, add and remove the watched-window rules held by WindowMonitorService,
 * through a fixed-size dialog. Each row shows whether the rule currently matches an open window.
 * A rule is added by clicking the target window: PickRuleFromNextClick blocks for up to 15
 * seconds while it waits for that click, and a pick that ends without one adds nothing. Every
 * change goes to the service first, and RefreshItems then rebuilds the whole list from it, so the
 * form keeps no rule state beyond small label objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;

namespace ScanReceiver
{
    public class WindowMonitorForm : Form
    {
        private readonly WindowMonitorService _service;
        private IContainer components;
        private ListBox rulesListBox;
        private Button addButton;
        private Button deleteButton;
        private Button closeButton;
        /// <summary>
        /// The list box is bound through this source so RefreshItems can swap in a whole new item
        /// list instead of editing rows one by one.
        /// </summary>
        private readonly BindingSource _bindingSource = new();

        public WindowMonitorForm(WindowMonitorService service)
        {
            InitializeComponent();
            _service = service;
            rulesListBox.DataSource = _bindingSource;
            RefreshItems();
        }

        /// <summary>
        /// One row per saved rule, in GetRules order. Matched comes from the summary with the same
        /// Id; GetSummaries enumerates the open windows once per rule, so the state is as of this
        /// call.
        /// </summary>
        internal static IReadOnlyList<WindowRuleListItem> BuildListItems(WindowMonitorService service)
        {
            var matchedIds = new HashSet<string>(
                service.GetSummaries().Where(summary => summary.Matched).Select(summary => summary.Id),
                StringComparer.OrdinalIgnoreCase);
            return service.GetRules()
                .Select(rule => new WindowRuleListItem(rule, matchedIds.Contains(rule.Id)))
                .ToList();
        }

        private void RefreshItems(string? selectId = null)
        {
            var items = BuildListItems(_service);
            _bindingSource.DataSource = items;
            _bindingSource.ResetBindings(false);
            if (selectId != null)
            {
                for (var index = 0; index < items.Count; index++)
                {
                    if (string.Equals(items[index].Id, selectId, StringComparison.OrdinalIgnoreCase))
                    {
                        rulesListBox.SelectedIndex = index;
                        break;
                    }
                }
            }
        }

        private void addButton_Click(object? sender, EventArgs e)
        {
            // The pick pumps messages with DoEvents while it waits, so the dialog is disabled to
            // keep its buttons from starting a second pick or closing it mid-way.
            Enabled = false;
            WindowMonitorRule rule;
            try
            {
                rule = _service.PickRuleFromNextClick(this);
            }
            finally
            {
                Enabled = true;
                // The click on the target window brought that window to the front.
                Activate();
            }

            // Null when 15 seconds passed without a click on another window.
            if (rule == null)
            {
                return;
            }

            _service.SaveRule(rule);
            RefreshItems(rule.Id);
        }

        private void deleteButton_Click(object? sender, EventArgs e)
        {
            if (rulesListBox.SelectedItem is not WindowRuleListItem item)
            {
                return;
            }

            if (MessageBox.Show(this,
                    $"删除 {item.DisplayText} ?",
                    "窗口监控",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            _service.RemoveRule(item.Id);
            RefreshItems();
        }

        /// <summary>
        /// Display snapshot of one rule: it keeps the Id used by delete, the match state, and a
        /// label such as "已匹配 - 收款提示 - cashier" built from the title (line breaks folded,
        /// "无标题" when blank) and the process name, or the class name when that is empty.
        /// </summary>
        internal sealed class WindowRuleListItem
        {
            public WindowRuleListItem(WindowMonitorRule rule, bool matched)
            {
                Id = rule.Id;
                Matched = matched;
                var title = string.Join(" ", (rule.Title ?? string.Empty)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim()));
                var owner = string.IsNullOrWhiteSpace(rule.ProcessName) ? rule.ClassName : rule.ProcessName;
                DisplayText = $"{(matched ? "已匹配" : "未匹配")} - {(string.IsNullOrWhiteSpace(title) ? "无标题" : title)} - {owner}";
            }

            public string Id { get; }

            public bool Matched { get; }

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
            rulesListBox = new ListBox();
            addButton = new Button();
            deleteButton = new Button();
            closeButton = new Button();
            SuspendLayout();

            rulesListBox.AccessibleName = "监控窗口列表";
            rulesListBox.FormattingEnabled = true;
            rulesListBox.HorizontalScrollbar = true;
            rulesListBox.Location = new Point(12, 12);
            rulesListBox.Name = "rulesListBox";
            rulesListBox.Size = new Size(460, 268);
            rulesListBox.TabIndex = 0;

            addButton.AccessibleName = "添加监控窗口";
            addButton.Location = new Point(12, 292);
            addButton.Name = "addButton";
            addButton.Size = new Size(120, 32);
            addButton.TabIndex = 1;
            addButton.Text = "添加窗口(&A)";
            addButton.UseVisualStyleBackColor = true;
            addButton.Click += addButton_Click;

            deleteButton.AccessibleName = "删除监控窗口";
            deleteButton.Location = new Point(146, 292);
            deleteButton.Name = "deleteButton";
            deleteButton.Size = new Size(120, 32);
            deleteButton.TabIndex = 2;
            deleteButton.Text = "删除(&D)";
            deleteButton.UseVisualStyleBackColor = true;
            deleteButton.Click += deleteButton_Click;

            closeButton.AccessibleName = "关闭";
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
            Controls.Add(rulesListBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "WindowMonitorForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "窗口监控";
            ResumeLayout(false);
        }
    }
}
