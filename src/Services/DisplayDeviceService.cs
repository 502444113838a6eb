/*
 * Lists the monitors for the second-screen settings and SecondaryDisplayService: one
 * DisplayDeviceInfo per Screen.AllScreens entry, labelled with its number, resolution and whether
 * it is the primary screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ScanReceiver.Services;

public sealed class DisplayDeviceService
{
    /// <summary>
    /// The process is DPI-aware (Program.Main), so Screen bounds are already in physical pixels
    /// and PhysicalBounds repeats Bounds.
    /// </summary>
    public IReadOnlyList<DisplayDeviceInfo> GetDisplays()
    {
        return Screen.AllScreens
            .Select((screen, index) => new DisplayDeviceInfo
            {
                DeviceName = screen.DeviceName,
                DisplayName = $"显示器 {index + 1}（{screen.Bounds.Width}×{screen.Bounds.Height}）{(screen.Primary ? " 主屏" : string.Empty)}",
                Bounds = screen.Bounds,
                PhysicalBounds = screen.Bounds,
                Primary = screen.Primary
            })
            .ToArray();
    }
}
