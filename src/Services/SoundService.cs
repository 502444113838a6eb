/*
 * Plays the receiver's sounds through LibVLC: a short generated two-note chime for a successful
 * scan (also used by the "测试提示音" buttons) and mp3 files such as the start sounds. One LibVLC
 * instance is created on first use; each sound gets its own player, which replaces and stops the
 * previous one and is disposed off the LibVLC event thread once it ends. Playback is best effort:
 * a missing file, a missing native libvlc or a failing audio output is swallowed, never thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using LibVLCSharp.Shared;

namespace ScanReceiver.Services;

public sealed class SoundService
{
    private const int ToneSampleRate = 22050;
    /// <summary>
    /// The chime as a complete WAV file, built once on first use.
    /// </summary>
    private static readonly Lazy<byte[]> SuccessChime = new(CreateSuccessChime);
    private readonly object _syncRoot = new();
    private LibVLC? _libVlc;
    /// <summary>
    /// Set once creating LibVLC has failed, so later sounds do not retry on every scan.
    /// </summary>
    private bool _libVlcUnavailable;
    private Playback? _current;

    public void PlaySuccess()
    {
        Play(libVlc =>
        {
            var input = new StreamMediaInput(new MemoryStream(SuccessChime.Value, false));
            return new Playback(new Media(libVlc, input), input);
        });
    }

    /// <summary>
    /// Plays the same chime as a successful scan, regardless of the success-sound setting.
    /// </summary>
    public void PlayTest()
    {
        PlaySuccess();
    }

    /// <summary>
    /// A blank path or a file that does not exist plays nothing.
    /// </summary>
    public void PlayMp3File(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        Play(libVlc => new Playback(new Media(libVlc, path, FromType.FromPath), null));
    }

    private void Play(Func<LibVLC, Playback> createPlayback)
    {
        try
        {
            Playback? previous;
            Playback playback;
            lock (_syncRoot)
            {
                var libVlc = GetLibVlc();
                if (libVlc is null)
                {
                    return;
                }

                playback = createPlayback(libVlc);
                playback.Player = new MediaPlayer(playback.Media);
                // These events arrive on LibVLC's own thread, where disposing the player would
                // deadlock, so Release hands the disposal to the thread pool.
                playback.Player.EndReached += (_, _) => Release(playback);
                playback.Player.EncounteredError += (_, _) => Release(playback);
                previous = _current;
                _current = playback;
            }

            if (previous is not null)
            {
                Release(previous);
            }

            playback.Player.Play();
        }
        catch
        {
            // A sound that cannot be played is skipped.
        }
    }

    /// <summary>
    /// Runs under _syncRoot.
    /// </summary>
    private LibVLC? GetLibVlc()
    {
        if (_libVlc is not null || _libVlcUnavailable)
        {
            return _libVlc;
        }

        try
        {
            Core.Initialize();
            _libVlc = new LibVLC("--no-video", "--quiet");
        }
        catch
        {
            _libVlcUnavailable = true;
        }

        return _libVlc;
    }

    private void Release(Playback playback)
    {
        lock (_syncRoot)
        {
            if (ReferenceEquals(_current, playback))
            {
                _current = null;
            }
        }

        ThreadPool.QueueUserWorkItem(_ => playback.Dispose());
    }

    /// <summary>
    /// 16-bit mono PCM: 90 ms at C6 then 140 ms at G6, each fading out, at half volume.
    /// </summary>
    private static byte[] CreateSuccessChime()
    {
        var notes = new[] { (Frequency: 1046.5, Seconds: 0.09), (Frequency: 1568.0, Seconds: 0.14) };
        using var samples = new MemoryStream();
        using (var writer = new BinaryWriter(samples, Encoding.ASCII, true))
        {
            foreach (var (frequency, seconds) in notes)
            {
                var count = (int)(ToneSampleRate * seconds);
                for (var i = 0; i < count; i++)
                {
                    var envelope = 1.0 - (double)i / count;
                    var value = Math.Sin(2 * Math.PI * frequency * i / ToneSampleRate) * envelope * 0.5;
                    writer.Write((short)(value * short.MaxValue));
                }
            }
        }

        var data = samples.ToArray();
        using var wav = new MemoryStream();
        using (var writer = new BinaryWriter(wav, Encoding.ASCII, true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + data.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(ToneSampleRate);
            writer.Write(ToneSampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(data.Length);
            writer.Write(data);
        }

        return wav.ToArray();
    }

    /// <summary>
    /// One sound being played and everything it holds; Input is set only for in-memory sounds.
    /// </summary>
    private sealed class Playback : IDisposable
    {
        /// <summary>
        /// A playback can be released twice (replaced, then ended), so only the first Dispose
        /// acts; stopping an already disposed player would pass a freed native handle.
        /// </summary>
        private int _disposed;

        public Playback(Media media, MediaInput? input)
        {
            Media = media;
            Input = input;
        }

        public Media Media { get; }
        public MediaInput? Input { get; }
        public MediaPlayer Player { get; set; } = null!;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                Player?.Stop();
                Player?.Dispose();
                Media.Dispose();
                Input?.Dispose();
            }
            catch
            {
            }
        }
    }
}
