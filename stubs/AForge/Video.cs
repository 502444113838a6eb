/*
 * Stand-in for AForge.Video and AForge.Video.DirectShow, which NuGet does not serve here. It holds
 * only the members CameraCaptureService calls. There is one stand-in camera: it is listed as the
 * only video input device and, once started, delivers generated frames (a moving gradient with a
 * time stamp) on its own thread until stopped.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;

namespace AForge.Video
{
    public sealed class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) => Frame = frame;

        public Bitmap Frame { get; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public sealed class FilterInfo
    {
        public FilterInfo(string monikerString, string name)
        {
            MonikerString = monikerString;
            Name = name;
        }

        public string MonikerString { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Lists the devices of a category: the stand-in camera for video input, nothing otherwise.
    /// </summary>
    public sealed class FilterInfoCollection : IEnumerable
    {
        private readonly FilterInfo[] _items;

        public FilterInfoCollection(Guid category)
        {
            _items = category == FilterCategory.VideoInputDevice
                ? new[] { new FilterInfo(VideoCaptureDevice.StandInMoniker, "Stand-in Camera") }
                : Array.Empty<FilterInfo>();
        }

        public int Count => _items.Length;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Opens the stand-in camera by its moniker; any other moniker fails on Start, as a missing
    /// device would. Frames are 320x240 and arrive about every 40 ms.
    /// </summary>
    public sealed class VideoCaptureDevice
    {
        internal const string StandInMoniker = @"@device:pnp:\\?\stand-in#camera#0";
        private readonly string _moniker;
        private Thread? _thread;
        private volatile bool _stopRequested;

        public VideoCaptureDevice(string deviceMoniker) => _moniker = deviceMoniker;

        public event NewFrameEventHandler? NewFrame;

        public bool IsRunning => _thread is { IsAlive: true };

        public void Start()
        {
            if (!string.Equals(_moniker, StandInMoniker, StringComparison.Ordinal))
            {
                throw new ArgumentException("No such video device: " + _moniker);
            }

            if (IsRunning)
            {
                return;
            }

            _stopRequested = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "stand-in camera" };
            _thread.Start();
        }

        public void SignalToStop() => _stopRequested = true;

        public void WaitForStop() => _thread?.Join();

        public void Stop()
        {
            SignalToStop();
            WaitForStop();
        }

        private void Run()
        {
            var frameNumber = 0;
            while (!_stopRequested)
            {
                using (var frame = DrawFrame(frameNumber++))
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }

                Thread.Sleep(40);
            }
        }

        private static Bitmap DrawFrame(int frameNumber)
        {
            var bitmap = new Bitmap(320, 240);
            using var graphics = Graphics.FromImage(bitmap);
            for (var x = 0; x < bitmap.Width; x += 8)
            {
                var shade = (x * 255 / bitmap.Width + frameNumber * 4) % 256;
                using var brush = new SolidBrush(Color.FromArgb(shade, 160, 255 - shade));
                graphics.FillRectangle(brush, x, 0, 8, bitmap.Height);
            }

            using var font = new Font(FontFamily.GenericSansSerif, 14f);
            graphics.DrawString(DateTime.Now.ToString("HH:mm:ss.fff") + " #" + frameNumber, font, Brushes.White, 10, 200);
            return bitmap;
        }
    }
}
