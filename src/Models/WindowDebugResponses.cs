/*
 * Diagnostic answers of WindowMonitorService: WindowDebugItem for /api/window/debug and
 * /api/window/debug/raw (GetDebugItems, GetRawDebugItems), WindowBestDebugResponse for
 * /api/window/debug/best (GetBestPreviewDebug). Plain data, serialized by Newtonsoft.Json with its
 * default (property-name) keys.
 */
namespace ScanReceiver.Models;

/// <summary>
/// One open window scored against a rule. GetDebugItems fills the first nine properties;
/// GetRawDebugItems fills all of them.
/// </summary>
public sealed class WindowDebugItem
{
    /// <summary>
    /// The rule the score is for; empty in the raw listing when no rule scored at all.
    /// </summary>
    public string RuleId { get; set; } = string.Empty;

    public string RuleTitle { get; set; } = string.Empty;

    public string WindowTitle { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string ProcessName { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// int.MinValue when the window does not fit the rule at all.
    /// </summary>
    public int Score { get; set; }

    /// <summary>
    /// The window's child-control text, line by line.
    /// </summary>
    public string ContentLines { get; set; } = string.Empty;

    public bool Visible { get; set; }

    public bool IsPopup { get; set; }

    /// <summary>
    /// True when some rule reached its minimum score for this window.
    /// </summary>
    public bool RuleMatched { get; set; }

    public bool CaptureSucceeded { get; set; }

    /// <summary>
    /// Why the test capture failed ("no-bounds", "capture-failed", "capture-timeout"), else empty.
    /// </summary>
    public string CaptureReason { get; set; } = string.Empty;

    /// <summary>
    /// The window handle as a number.
    /// </summary>
    public long Handle { get; set; }
}

/// <summary>
/// Result of the projection path's best-window search and a test capture of that window.
/// </summary>
public sealed class WindowBestDebugResponse
{
    public bool Matched { get; set; }

    public string RuleId { get; set; } = string.Empty;

    public string RuleTitle { get; set; } = string.Empty;

    public bool CaptureSucceeded { get; set; }

    /// <summary>
    /// "no-best-match" when nothing matched, else the capture's failure reason or empty.
    /// </summary>
    public string CaptureReason { get; set; } = string.Empty;
}
