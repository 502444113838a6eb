/*
 * Diagnostic answers of CashierNoticeService for /api/cashier/debug (GetDebugSnapshot) and
 * /api/cashier/raw (GetRawSnapshot): the monitor's hook state, last inputs and candidate windows.
 * Plain data, serialized by Newtonsoft.Json with its default (property-name) keys.
 */
namespace ScanReceiver.Services;

public sealed class CashierNoticeDebugResponse
{
    public bool Success { get; set; }

    public bool IsRunning { get; set; }

    public bool LegacyWindowScanEnabled { get; set; }

    public bool WinEventShowHookInstalled { get; set; }

    public bool WinEventNameHookInstalled { get; set; }

    public bool UiaNotificationHookInstalled { get; set; }

    public bool UiaLiveRegionHookInstalled { get; set; }

    public bool UiaPropertyChangedHookInstalled { get; set; }

    public bool UiaStructureChangedHookInstalled { get; set; }

    /// <summary>
    /// The three times are local "yyyy-MM-dd HH:mm:ss.fff" text.
    /// </summary>
    public string LastScanAt { get; set; } = string.Empty;

    public string LastWindowSweepAt { get; set; } = string.Empty;

    public string LastDetectedAt { get; set; } = string.Empty;

    public string LastHookStatus { get; set; } = string.Empty;

    public string LastWindowScanError { get; set; } = string.Empty;

    public string LastWindowSweepReason { get; set; } = string.Empty;

    public int LastWindowSweepCandidateCount { get; set; }

    public string LastPayload { get; set; } = string.Empty;

    public string LastAutomationPayload { get; set; } = string.Empty;

    public string LastEventPayload { get; set; } = string.Empty;

    public int LastMatchedProcessCount { get; set; }

    public string DebugLogPath { get; set; } = string.Empty;

    public string[] RecentCandidates { get; set; } = Array.Empty<string>();

    public CashierNoticeResponse Latest { get; set; } = new CashierNoticeResponse();
}

public sealed class CashierNoticeRawResponse
{
    public bool Success { get; set; }

    public CashierNoticeRawItem[] Items { get; set; } = Array.Empty<CashierNoticeRawItem>();
}

/// <summary>
/// One visible top-level window that passed the notification-candidate filter.
/// </summary>
public sealed class CashierNoticeRawItem
{
    /// <summary>
    /// The window handle as a number.
    /// </summary>
    public long Handle { get; set; }

    public int ProcessId { get; set; }

    public string WindowTitle { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// The window's collected text.
    /// </summary>
    public string Payload { get; set; } = string.Empty;
}
