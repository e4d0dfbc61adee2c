/*
 * Lets a second start pass its arguments to the running copy. StartAsync runs a background loop
 * that serves one pipe connection at a time and hands each message's lines to the callback.
 * SendArgumentsToPrimaryInstance writes the arguments joined by newlines. StopAsync cancels the
 * loop and waits for it to end.
 */
using System.IO.Pipes;
using Serilog;

namespace DalveTro.Infrastructure;

/// <summary>
/// Hands a second start's arguments (a deep link) to the running copy over a named pipe, one
/// line per argument; the running copy calls back with them.
/// </summary>
public class ActivationManager
{
    /// <summary>
    /// Includes the user name, so each user's copies share a pipe only with each other.
    /// </summary>
    private static string PipeName => "DalveTro.Activation." + Environment.UserName;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public Task StartAsync(Action<string[]> onArgs)
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A new single-instance server is created for each connection, because a used
                    // server stream cannot accept another client.
                    await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server);
                    // Reads until the client closes. Empty arguments are dropped, and an argument
                    // that contains a newline arrives split.
                    var args = (await reader.ReadToEndAsync(token)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Runs on a thread-pool thread, not the UI thread.
                    onArgs(args);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop waits for the next connection.
                    Log.Warning(ex, "Activation pipe failed");
                }
            }
        }, token);
        // Returns at once while the loop keeps running.
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop is not null)
            await _loop;
    }

    public static async Task SendArgumentsToPrimaryInstance(string[] args, int timeoutMs)
    {
        await using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        // Throws TimeoutException if no running copy accepts within timeoutMs.
        await client.ConnectAsync(timeoutMs);
        await using var writer = new StreamWriter(client);
        // Disposing the writer flushes and closes the pipe, which ends the server's read.
        await writer.WriteAsync(string.Join('\n', args));
    }
}
