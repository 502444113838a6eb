/*
 * Runs the notification-area icon that MainForm hides to: a context menu with 显示, 启动, 停止 and
 * 退出 wired to MainForm's handlers, double-click to show the window, and the running state shown
 * in the tooltip and in which of 启动/停止 is enabled. The icon is the executable's own, or the
 * standard application icon when none can be extracted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScanReceiver.Services;

public sealed class TrayService
{
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// The designer's tooltip, kept so the state suffix can be replaced rather than appended.
    /// </summary>
    private readonly string _baseText;
    private ToolStripMenuItem? _startItem;
    private ToolStripMenuItem? _stopItem;
    private bool _running;

    public TrayService(NotifyIcon notifyIcon)
    {
        _notifyIcon = notifyIcon;
        _baseText = notifyIcon.Text ?? string.Empty;
        _notifyIcon.Icon ??= LoadIcon();
    }

    /// <summary>
    /// Builds the menu once; the handlers run on the UI thread, with the menu item as sender.
    /// </summary>
    public void Initialize(EventHandler showRequested, EventHandler startRequested, EventHandler stopRequested, EventHandler exitRequested)
    {
        var menu = new ContextMenuStrip();
        var showItem = new ToolStripMenuItem("显示", null, showRequested);
        _startItem = new ToolStripMenuItem("启动", null, startRequested);
        _stopItem = new ToolStripMenuItem("停止", null, stopRequested);
        var exitItem = new ToolStripMenuItem("退出", null, exitRequested);
        menu.Items.AddRange(new ToolStripItem[] { showItem, _startItem, _stopItem, new ToolStripSeparator(), exitItem });
        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += showRequested;
        UpdateRunningState(_running);
    }

    public void SetVisible(bool visible)
    {
        _notifyIcon.Visible = visible;
    }

    /// <summary>
    /// Running means both the server and the cashier monitor run, as MainForm decides.
    /// </summary>
    public void UpdateRunningState(bool running)
    {
        _running = running;
        if (_startItem is not null && _stopItem is not null)
        {
            _startItem.Enabled = !running;
            _stopItem.Enabled = running;
        }

        var text = $"{_baseText} - {(running ? "正在监听" : "已停止")}";
        // NotifyIcon rejects tooltips longer than 63 characters.
        _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    private static Icon LoadIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
