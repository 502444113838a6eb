/*
 * Holds one monitor's device name, display label, logical and physical bounds and primary flag;
 * ToString returns the label.
 */
using System.Drawing;

namespace ScanReceiver.Services;

public sealed class DisplayDeviceInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Rectangle Bounds { get; set; }
    public Rectangle PhysicalBounds { get; set; }
    public bool Primary { get; set; }

    public override string ToString() => DisplayName;
}
