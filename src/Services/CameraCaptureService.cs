/*
 * Enumerates the DirectShow video input devices and takes one still photo from a chosen device.
 * CaptureBestPhoto opens the device by the moniker string that GetCameras returns as DeviceName.
 * It lets frames arrive for a fixed time and keeps a copy of whichever frame Score rates highest.
 * Score samples a pixel grid, rewarding contrast between neighbours and penalising an average
 * brightness far from a fixed target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using AForge.Video;
using AForge.Video.DirectShow;

namespace ScanReceiver.Services {
    public sealed class CameraCaptureService {
        public IReadOnlyList<CameraDeviceInfo> GetCameras() {
            try {
                var collection = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                return collection.Cast<FilterInfo>().Select(item => new CameraDeviceInfo {
                    DeviceName = item.MonikerString,
                    DisplayName = item.Name
                }).ToArray();
            } catch {
                // If enumeration fails, callers get an empty list rather than an exception.
                return Array.Empty<CameraDeviceInfo>();
            }
        }

        public Bitmap CaptureBestPhoto(string deviceName, TimeSpan duration) {
            if (string.IsNullOrWhiteSpace(deviceName)) return null;
            VideoCaptureDevice device = null;
            var sync = new object();
            // A zero or negative duration falls back to three seconds.
            var until = DateTime.UtcNow + (duration <= TimeSpan.Zero ? TimeSpan.FromSeconds(3) : duration);
            Bitmap best = null;
            try {
                device = new VideoCaptureDevice(deviceName);
                // The handler runs on the device's capture thread, so every read and replacement
                // of best happens under the sync lock.
                device.NewFrame += (_, args) => {
                    Bitmap current = null;
                    try {
                        current = (Bitmap)args.Frame.Clone();
                        lock (sync) {
                            if (best == null || Score(current) > Score(best)) {
                                best?.Dispose();
                                // Best keeps its own clone because current is always disposed in
                                // finally; each frame rescoring best is repeated work.
                                best = (Bitmap)current.Clone();
                            }
                        }
                    } catch { } finally {
                        current?.Dispose();
                    }
                };
                device.Start();
                while (DateTime.UtcNow < until) Thread.Sleep(120);
            } catch {
                // Any failure discards a partial result, so the caller gets null.
                best?.Dispose();
                best = null;
            } finally {
                try {
                    if (device != null && device.IsRunning) {
                        device.SignalToStop();
                        device.WaitForStop();
                    }
                } catch {
                    // If the graceful stop throws, a forced Stop is tried, and its errors are
                    // ignored.
                    try { device?.Stop(); } catch { }
                }
            }
            // The caller owns the returned bitmap and must dispose it; it is null if no frame
            // arrived.
            return best;
        }

        private static double Score(Bitmap bitmap) {
            if (bitmap.Width <= 2 || bitmap.Height <= 2) return 0;
            // The step scales with size: 640x480 gives 480/80 = 6, while 320x240 gives 3, which is
            // raised to 4.
            var step = Math.Max(4, Math.Min(bitmap.Width, bitmap.Height) / 80);
            double edge = 0, luma = 0;
            var samples = 0;
            for (var y = step; y < bitmap.Height - step; y += step) {
                for (var x = step; x < bitmap.Width - step; x += step) {
                    var center = Luma(bitmap.GetPixel(x, y));
                    var right = Luma(bitmap.GetPixel(x + step, y));
                    var down = Luma(bitmap.GetPixel(x, y + step));
                    edge += Math.Abs(center - right) + Math.Abs(center - down);
                    luma += center;
                    samples++;
                }
            }
            if (samples == 0) return 0;
            var avg = luma / samples;
            // For example, a mean contrast of 20 with an average luma of 100 scores 20 - 42 * 0.35
            // = 5.3.
            return edge / samples - Math.Abs(avg - 142) * 0.35;
        }

        /// <summary>
        /// Uses Rec. 601 luma weights, giving values from 0 to 255.
        /// </summary>
        private static double Luma(Color color) => color.R * 0.299 + color.G * 0.587 + color.B * 0.114;
    }
}
