using System.IO.Pipes;

namespace TaltaVio.Desktop.Services;

/// <summary>
/// One TALTAVIO per user session: a named mutex marks the running instance, and a named pipe lets
/// a second launch ask it to bring its window forward.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const string MutexName = @"Local\TALTAVIO.SingleInstance";
    private const string PipeName = "TALTAVIO.Activation";
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _listening = new();

    private SingleInstanceCoordinator(Mutex mutex) => _mutex = mutex;

    public event Action? ActivationRequested;

    /// <summary>
    /// Returns null when another instance already holds the mutex.
    /// </summary>
    public static SingleInstanceCoordinator? TryAcquire()
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (createdNew) return new SingleInstanceCoordinator(mutex);
        mutex.Dispose();
        return null;
    }

    public static void NotifyExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(2000);
            client.WriteByte(1);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            // The running instance did not answer; this launch still exits.
        }
    }

    public void StartListening() => _ = ListenAsync(_listening.Token);

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(cancellationToken);
                ActivationRequested?.Invoke();
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        _listening.Cancel();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
