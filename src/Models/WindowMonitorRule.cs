/*
 * One watched window, captured by WindowMonitorService.CreateRuleFromWindow when the operator clicks
 * it and stored by WindowTargetStore (JSON via Newtonsoft.Json). The scorer compares open windows
 * with these fields; CloneRule rebuilds the derived ones (signatures, counts, centre) when a
 * stored rule lacks them. Plain data.
 */
namespace ScanReceiver.Models;

public sealed class WindowMonitorRule
{
    /// <summary>
    /// 32 hex digits, set when the rule is created; a rule with a blank Id is not saved.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The window text when it was picked; may hold several lines.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public string TitleSignature { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string ProcessName { get; set; } = string.Empty;

    public string ExePath { get; set; } = string.Empty;

    /// <summary>
    /// Size of the window when it was picked.
    /// </summary>
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// 0 when unknown; CloneRule recounts from Title.
    /// </summary>
    public int TitleTokenCount { get; set; }

    public int TitleLineCount { get; set; }

    /// <summary>
    /// Text of the window's child controls, normalized.
    /// </summary>
    public string ContentSignature { get; set; } = string.Empty;

    public int ContentTokenCount { get; set; }

    /// <summary>
    /// The same text kept line by line.
    /// </summary>
    public string ContentLineSignature { get; set; } = string.Empty;

    public bool IsPopup { get; set; }

    /// <summary>
    /// Screen centre of the window when it was picked; 0 disables the position check.
    /// </summary>
    public int CenterX { get; set; }

    public int CenterY { get; set; }

    /// <summary>
    /// Local time as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
}
