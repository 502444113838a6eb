/*
 * One watched-window rule and whether a matching window is open now, as /api/window/targets
 * answers it (WindowMonitorService.GetSummaries). Plain data, serialized by Newtonsoft.Json with
 * its default (property-name) keys.
 */
namespace ScanReceiver.Models;

public sealed class WindowTargetSummary
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string TitleSignature { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string ProcessName { get; set; } = string.Empty;

    public string ExePath { get; set; } = string.Empty;

    /// <summary>
    /// True when an open window reaches the rule's minimum score.
    /// </summary>
    public bool Matched { get; set; }
}
