// Stands in for Windows here: the WASAPI audio endpoints of NAudio.CoreAudioApi. The outputs come
// from TALTAVIO_STANDIN_AUDIO_OUTPUTS as "id=Name;id=Name", the first being the default; unset,
// there is one default endpoint.
namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }
public enum Role { Console, Multimedia, Communications }
[Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
public enum AudioClientShareMode { Shared, Exclusive }

public sealed class MMDevice(string id, string friendlyName) : IDisposable
{
    public string ID { get; } = id;
    public string FriendlyName { get; } = friendlyName;
    public void Dispose() { }
}

public sealed class MMDeviceCollection(IReadOnlyList<MMDevice> devices) : IEnumerable<MMDevice>
{
    public int Count => devices.Count;
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private static IReadOnlyList<MMDevice> Outputs()
    {
        var setting = Environment.GetEnvironmentVariable("TALTAVIO_STANDIN_AUDIO_OUTPUTS");
        if (string.IsNullOrWhiteSpace(setting)) return [new MMDevice("standin-default", "Saída padrão (substituta)")];
        return setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Split('=', 2))
            .Select(x => new MMDevice(x[0], x.Length > 1 ? x[1] : x[0]))
            .ToArray();
    }

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => dataFlow == DataFlow.Render && Outputs().Count > 0;

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => Outputs().FirstOrDefault() ?? throw new InvalidOperationException("Element not found (no default audio endpoint).");

    /// <summary>
    /// Ignores both the data flow and the state mask and returns every configured output, unlike
    /// NAudio, which lists only the endpoints of the given flow in the given states.
    /// </summary>
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) => new(Outputs());

    public MMDevice GetDevice(string id)
        => Outputs().FirstOrDefault(x => x.ID == id) ?? throw new InvalidOperationException($"Element not found (audio endpoint {id}).");

    public void Dispose() { }
}
