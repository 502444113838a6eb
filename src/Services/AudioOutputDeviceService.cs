/*
 * Lists the audio output devices LibVLC can play to, for the second screen's video sound. Each
 * LibVLC audio output module is asked for its devices; DeviceName is the device identifier that
 * MediaPlayer.SetOutputDevice takes and DisplayName its description with the module's. The LibVLC
 * instance is created on first use and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibVLCSharp.Shared;

namespace ScanReceiver.Services;

public sealed class AudioOutputDeviceService : IDisposable
{
    private readonly object _syncRoot = new();
    private LibVLC? _libVlc;
    private bool _disposed;

    /// <summary>
    /// Devices in LibVLC's module order, each identifier once; an empty list when LibVLC cannot be
    /// loaded or lists nothing.
    /// </summary>
    public IReadOnlyList<AudioOutputDeviceInfo> GetDevices()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AudioOutputDeviceService));
            }

            try
            {
                if (_libVlc is null)
                {
                    Core.Initialize();
                    _libVlc = new LibVLC("--no-video", "--quiet");
                }

                var devices = new List<AudioOutputDeviceInfo>();
                foreach (var output in _libVlc.AudioOutputs)
                {
                    foreach (var device in _libVlc.AudioOutputDevices(output.Name))
                    {
                        if (string.IsNullOrWhiteSpace(device.DeviceIdentifier)
                            || devices.Any(item => string.Equals(item.DeviceName, device.DeviceIdentifier, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        devices.Add(new AudioOutputDeviceInfo
                        {
                            DeviceName = device.DeviceIdentifier,
                            DisplayName = $"{device.Description}（{output.Description}）"
                        });
                    }
                }

                return devices;
            }
            catch
            {
                return Array.Empty<AudioOutputDeviceInfo>();
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _disposed = true;
            _libVlc?.Dispose();
            _libVlc = null;
        }
    }
}
