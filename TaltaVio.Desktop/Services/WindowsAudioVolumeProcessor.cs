/*
 * Runs each export on the thread pool. The source is decoded to float samples, passed through a
 * gain stage that clamps to the range -1 to 1 and records whether it had to, and written out as a
 * 16-bit WAV. Any failure except cancellation becomes an unsuccessful result carrying the
 * exception message.
 */
using NAudio.Wave;
using TaltaVio.Core;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// Writes a 16-bit WAV copy of each file into the destination folder with the chosen gain; the
/// original is never touched. Samples the gain would push past full scale are held at full scale.
/// </summary>
public sealed class WindowsAudioVolumeProcessor : IAudioVolumeProcessor
{
    public Task<AudioVolumeExportResult> ExportAsync(string sourcePath, string destinationDirectory, double volumePercent, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // The name is built before the try so a failed result can still report it. For
            // example, 150.5 gives "name - volume 150.5%.wav" and 200 gives "name - volume
            // 200%.wav".
            var destination = Path.Combine(destinationDirectory, $"{Path.GetFileNameWithoutExtension(sourcePath)} - volume {volumePercent:0.#}%.wav");
            try
            {
                // A percent outside 10 to 400 throws here, before any file is written, and comes
                // back as a failed result with AudioVolume's message.
                var gain = (float)AudioVolume.ToLinear(volumePercent);
                using var reader = new MediaFoundationReader(sourcePath);
                var limiter = new PeakLimitingSampleProvider(reader.ToSampleProvider(), gain, cancellationToken);
                WaveFileWriter.CreateWaveFile16(destination, limiter);
                return new AudioVolumeExportResult(sourcePath, destination, true, limiter.Limited);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return new AudioVolumeExportResult(sourcePath, destination, false, false, exception.Message);
            }
        }, cancellationToken);

    private sealed class PeakLimitingSampleProvider(ISampleProvider source, float gain, CancellationToken cancellationToken) : ISampleProvider
    {
        public bool Limited { get; private set; }
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = source.Read(buffer, offset, count);
            for (var i = offset; i < offset + read; i++)
            {
                var sample = buffer[i] * gain;
                // Example: a sample of 0.6 at 200% becomes 1.2 and is held at 1.0, while -0.3 at
                // 200% becomes -0.6 and passes unchanged.
                if (sample is > 1f or < -1f)
                {
                    sample = Math.Sign(sample);
                    Limited = true;
                }
                buffer[i] = sample;
            }
            return read;
        }
    }
}
