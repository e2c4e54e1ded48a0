using System.Diagnostics;

using Microsoft.Extensions.Logging;

namespace Solretor.Api.Hosting;

/// <summary>Processo filho gerido pelo supervisor, com sinalização de "pronto" e paragem graciosa.</summary>
public sealed class ChildProcess : IDisposable
{
    private const string ReadyPrefix = "SOLRETOR-READY";

    private readonly Process process;
    /// <summary>
    /// Continuations run asynchronously so code awaiting readiness never runs inline on the stdout
    /// relay loop.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ChildProcess(Process process)
    {
        this.process = process;
    }

    /// <summary>Código de saída, quando o filho já terminou por si.</summary>
    public int? ExitCode => process.HasExited ? process.ExitCode : null;

    /// <summary>Lança o executável com a pasta de dados e liga o encaminhamento da saída.</summary>
    public static ChildProcess Start(
        string executable,
        IReadOnlyList<string> arguments,
        string dataDirectory,
        ILogger log,
        bool supervised = true)
    {
        var info = new ProcessStartInfo(executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            // O cwd do Windows Service é System32, pelo que a pasta de trabalho
            // tem de ser fixada na pasta do próprio executável.
            WorkingDirectory = Path.GetDirectoryName(executable)!,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        info.Environment["Solretor__DataDirectory"] = dataDirectory;
        if (supervised)
        {
            // Sinaliza ao filho que é gerido por supervisor.
            info.Environment["SOLRETOR_SUPERVISED"] = "1";
        }
        else
        {
            // Removed explicitly because the child inherits the supervisor's own environment,
            // which may already hold this variable.
            info.Environment.Remove("SOLRETOR_SUPERVISED");
        }
        // O filho não pode herdar o socket de notificação do systemd: cada
        // processo declara a sua prontidão por si. Sem isto, um arranque do filho
        // pode reportar "pronto" por conta do supervisor.
        info.Environment.Remove("NOTIFY_SOCKET");

        var process = Process.Start(info)
            ?? throw new InvalidOperationException($"Não foi possível iniciar {executable}.");
        var child = new ChildProcess(process);
        // Relays are not awaited. Each one runs until its stream reaches end of file, and
        // readiness is detected on stdout only.
        _ = child.RelayAsync(process.StandardOutput, Console.Out, detectReady: true);
        _ = child.RelayAsync(process.StandardError, Console.Error, detectReady: false);
        log.LogDebug("Child {Pid} started: {Executable}", process.Id, executable);
        return child;
    }

    private async Task RelayAsync(StreamReader source, TextWriter target, bool detectReady)
    {
        string? line;
        while ((line = await source.ReadLineAsync()) is not null)
        {
            // The ready line is not forwarded. TrySetResult lets repeated ready lines pass without
            // throwing.
            if (detectReady && line.StartsWith(ReadyPrefix, StringComparison.Ordinal))
            {
                ready.TrySetResult();
            }
            else
            {
                await target.WriteLineAsync(line);
            }
        }
    }

    /// <summary>Espera o filho ficar pronto, terminar por si, ou o timeout.</summary>
    public async Task<ChildOutcome> WaitReadyAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Uses no token, so this task reflects only the exit. Cancellation is observed through the
        // separate delay below.
        var exited = process.WaitForExitAsync(CancellationToken.None);
        // This task completes only when the token is cancelled.
        var cancelled = Task.Delay(Timeout.Infinite, ct);
        var timedOut = Task.Delay(timeout, ct);

        var completed = await Task.WhenAny(ready.Task, exited, cancelled, timedOut);
        if (completed == ready.Task)
        {
            return ChildOutcome.Ready;
        }
        if (completed == exited)
        {
            // The child may print ready and exit before WhenAny observes the signal, so a set
            // signal still counts as Ready.
            return ready.Task.IsCompleted ? ChildOutcome.Ready : ChildOutcome.Exited;
        }
        // The timeout delay also completes on cancellation, so the token decides which outcome
        // applies.
        return ct.IsCancellationRequested ? ChildOutcome.Stopping : ChildOutcome.TimedOut;
    }

    /// <summary>Espera o filho terminar; devolve <c>null</c> se for cancelado antes.</summary>
    public async Task<int?> WaitExitAsync(CancellationToken ct)
    {
        try
        {
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Pede paragem graciosa (fecho do stdin) e, passado o timeout, termina à força.</summary>
    public async Task StopAsync(TimeSpan timeout)
    {
        if (process.HasExited)
        {
            return;
        }
        try
        {
            // Closing stdin is the polite stop request; the child sees end of input.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // O filho pode já ter fechado o tubo; segue para a espera.
        }
        using var limit = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree, then waits without a limit so the method returns only
            // after the child has exited.
            process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        process.Dispose();
    }
}
