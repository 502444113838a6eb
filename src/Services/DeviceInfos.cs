/*
 * Entries of the settings screen's camera and audio-output lists: the device's internal name
 * (stored in the config, bound as ValueMember) and its label (bound as DisplayMember). ToString
 * returns the label, as DisplayDeviceInfo does.
 */
namespace ScanReceiver.Services;

/// <summary>
/// A video input device; DeviceName is the moniker string CameraCaptureService opens, and an empty
/// DeviceName stands for "no camera".
/// </summary>
public sealed class CameraDeviceInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public override string ToString() => DisplayName;
}

/// <summary>
/// An audio output the second screen's video player can use, as AudioOutputDeviceService lists it.
/// </summary>
public sealed class AudioOutputDeviceInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    public override string ToString() => DisplayName;
}
