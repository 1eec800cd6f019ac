// Stands in for Windows here: WASAPI output. It reads the provider it is given to its end at
// real-time pace (TALTAVIO_STANDIN_AUDIO_SPEED multiplies the pace), Stop ends early, and
// PlaybackStopped is raised. When TALTAVIO_STANDIN_AUDIO_CAPTURE names a folder, what it played is
// written there as a WAV file.
using System.Globalization;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public sealed class WasapiOut : IDisposable
{
    private readonly MMDevice _device;
    private IWaveProvider? _source;
    private volatile bool _stopRequested;
    private int _playing;

    /// <summary>
    /// Share mode, event sync and latency only matter to a real audio engine.
    /// </summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) => _device = device;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source is null) throw new InvalidOperationException("Init must be called before Play.");
        if (Interlocked.Exchange(ref _playing, 1) == 1) return;
        _stopRequested = false;
        _ = Task.Run(() => Pump(_source));
    }

    public void Stop() => _stopRequested = true;
    public void Dispose() => _stopRequested = true;

    private void Pump(IWaveProvider source)
    {
        Exception? failure = null;
        var speed = double.TryParse(Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_SPEED"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 1d;
        var capture = Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_CAPTURE");
        WaveFileWriter? writer = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(capture))
            {
                Directory.CreateDirectory(capture);
                writer = new WaveFileWriter(Path.Combine(capture, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{_device.ID}.wav"), source.WaveFormat);
            }
            // Chunks of about 50 ms, each followed by the time it takes to play.
            var buffer = new byte[Math.Max(source.WaveFormat.BlockAlign, source.WaveFormat.AverageBytesPerSecond / 20 / source.WaveFormat.BlockAlign * source.WaveFormat.BlockAlign)];
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long played = 0;
            while (!_stopRequested)
            {
                var read = source.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                writer?.Write(buffer, 0, read);
                played += read;
                var due = TimeSpan.FromSeconds(played / (double)source.WaveFormat.AverageBytesPerSecond / speed) - clock.Elapsed;
                if (due > TimeSpan.Zero) Thread.Sleep(due);
            }
        }
        catch (Exception exception) { failure = exception; }
        finally { writer?.Dispose(); }
        _playing = 0;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(failure));
    }
}
