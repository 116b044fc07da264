using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace SnipLingo.Services;

/// <summary>
/// Keeps one SnipLingo per Windows session: the first launch creates a named mutex and listens on
/// a named pipe; a later launch finds the mutex and sends its command through the pipe.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _listenCancellation = new();
    private Task? _listenTask;

    public SingleInstanceCoordinator(string id)
    {
        // The session id keeps launches in other Windows sessions (other users) apart; pipe names
        // are machine-wide while Local\ mutexes are per session.
        _pipeName = $"{id}.{Process.GetCurrentProcess().SessionId}";
        _mutex = new Mutex(initiallyOwned: false, @"Local\" + id, out bool createdNew);
        IsPrimaryInstance = createdNew;
    }

    public bool IsPrimaryInstance { get; }

    /// <summary>Raised on a thread-pool thread, never on the UI thread.</summary>
    public event EventHandler<SingleInstanceCommandEventArgs>? CommandReceived;

    public void StartListening()
    {
        if (!IsPrimaryInstance || _listenTask is not null)
        {
            return;
        }

        _listenTask = Task.Run(() => ListenAsync(_listenCancellation.Token));
    }

    /// <summary>
    /// Hands the command to the running instance; gives up silently when none answers within the
    /// timeout.
    /// </summary>
    public async Task TrySendCommandAsync(SingleInstanceCommand command, TimeSpan timeout)
    {
        using var timeoutCancellation = new CancellationTokenSource(timeout);
        try
        {
            await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await client.ConnectAsync(timeoutCancellation.Token);
            await using var writer = new StreamWriter(client);
            await writer.WriteLineAsync(command.ToString().AsMemory(), timeoutCancellation.Token);
            await writer.FlushAsync(timeoutCancellation.Token);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException
            or TimeoutException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>One connection carries one command as its name on a line; then the next is awaited.</summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync(cancellationToken);
                if (Enum.TryParse(line, out SingleInstanceCommand command) && Enum.IsDefined(command))
                {
                    CommandReceived?.Invoke(this, new SingleInstanceCommandEventArgs(command));
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A launch that disconnected early only loses its own command.
            }
        }
    }

    public void Dispose()
    {
        _listenCancellation.Cancel();
        _listenCancellation.Dispose();
        _mutex.Dispose();
    }
}
