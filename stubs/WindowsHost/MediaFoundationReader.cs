// Stands in for Windows here: Media Foundation reading. WAV is read through NAudio.Core and MP3
// through NLayer; a file neither can decode throws.
using System.Runtime.InteropServices;
using NLayer;

namespace NAudio.Wave;

public sealed class MediaFoundationReader : WaveStream
{
    private readonly WaveStream? _wave;
    private readonly MpegFile? _mpeg;

    public MediaFoundationReader(string file)
    {
        using (var probe = File.OpenRead(file))
        {
            var header = new byte[12];
            var read = probe.Read(header, 0, header.Length);
            if (read == 12 && header.AsSpan(0, 4).SequenceEqual("RIFF"u8) && header.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            {
                _wave = new WaveFileReader(file);
                // Media Foundation hands on the plain format that an extensible header stands for.
                WaveFormat = _wave.WaveFormat.Encoding == WaveFormatEncoding.Extensible ? ToStandardWaveFormat(_wave.WaveFormat) : _wave.WaveFormat;
                return;
            }
        }
        _mpeg = new MpegFile(file);
        if (_mpeg.SampleRate <= 0 || _mpeg.Channels <= 0 || _mpeg.Length <= 0)
        {
            _mpeg.Dispose();
            throw new InvalidDataException("Media Foundation could not decode this file.");
        }
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_mpeg.SampleRate, _mpeg.Channels);
    }

    // WaveFileReader keeps an extensible header as raw extra data; marshalling it back gives
    // NAudio's WaveFormatExtensible, which knows its plain format.
    private static WaveFormat ToStandardWaveFormat(WaveFormat format)
    {
        var pointer = WaveFormat.MarshalToPtr(format);
        try { return ((WaveFormatExtensible)WaveFormat.MarshalFromPtr(pointer)).ToStandardWaveFormat(); }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    public override WaveFormat WaveFormat { get; }
    public override long Length => _wave?.Length ?? _mpeg!.Length;

    public override long Position
    {
        get => _wave?.Position ?? _mpeg!.Position;
        set { if (_wave is not null) _wave.Position = value; else _mpeg!.Position = value; }
    }

    public override int Read(byte[] buffer, int offset, int count)
        => _wave?.Read(buffer, offset, count) ?? _mpeg!.ReadSamples(buffer, offset, count - count % WaveFormat.BlockAlign);

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _wave?.Dispose(); _mpeg?.Dispose(); }
        base.Dispose(disposing);
    }
}
