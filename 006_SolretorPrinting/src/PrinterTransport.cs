/*
 * Sends rendered bytes to one printer along the route named by its connection type, and turns the
 * failures each route can raise into PrinterUnavailableException or PrinterConfigurationException
 * with a Portuguese message for the user. SendAsync picks the route: tcp writes to a socket under
 * a ten-second limit, device writes to a file path, cups pipes the bytes into the lp command, and
 * windows hands off to WindowsSpooler only when running on Windows. Cancellation requested by the
 * caller is not wrapped, so it reaches the caller as cancellation.
 */
namespace Solretor.Printing;

using System.Diagnostics;
using System.Net.Sockets;

/// <summary>
/// Sends raw bytes to a printer the way the operating system exposes direct
/// access to it: a raw TCP port, a device file, a CUPS queue, or the Windows spooler.
/// </summary>
public static class PrinterTransport
{
    /// <summary>
    /// Used only by the TCP route, where one limit covers connect, write and flush together.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public static async Task SendAsync(PrinterSettings printer, byte[] data, CancellationToken ct)
    {
        // The match is exact and case-sensitive, so a value such as "TCP" falls to the default and
        // becomes a configuration error.
        switch (printer.Type)
        {
            case "tcp":
                await SendTcpAsync(printer, data, ct);
                break;
            case "device":
                await SendDeviceAsync(printer, data, ct);
                break;
            case "cups":
                await SendCupsAsync(printer, data, ct);
                break;
            case "windows":
                if (OperatingSystem.IsWindows())
                {
                    WindowsSpooler.Send(printer.Name, data);
                    break;
                }

                throw new PrinterConfigurationException("Impressora do Windows configurada, mas este computador não é Windows.");
            default:
                throw new PrinterConfigurationException($"Tipo de conexão \"{printer.Type}\" desconhecido.");
        }
    }

    private static async Task SendTcpAsync(PrinterSettings printer, byte[] data, CancellationToken ct)
    {
        // The linked token still honours caller cancellation, and CancelAfter makes it also fire
        // after ten seconds. The catch filter tells the two apart: if ct is not cancelled the
        // cancellation was the timeout and is wrapped, otherwise it passes through.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(Timeout);
        using var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(printer.Host, printer.Port, limit.Token);
            await using var stream = client.GetStream();
            await stream.WriteAsync(data, limit.Token);
            await stream.FlushAsync(limit.Token);

            // Half-close so a receipt printer knows the job is complete.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception exception) when ((exception is SocketException or IOException)
                                          || (exception is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new PrinterUnavailableException(
                $"A impressora {printer.Describe()} não respondeu ({Reason(exception)}). Confira se está ligada, com papel e na rede.",
                exception);
        }
    }

    private static async Task SendDeviceAsync(PrinterSettings printer, byte[] data, CancellationToken ct)
    {
        // The device is opened for writing only; nothing is read back.
        try
        {
            await using var device = new FileStream(printer.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            await device.WriteAsync(data, ct);
            await device.FlushAsync(ct);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PrinterUnavailableException(
                $"Não foi possível escrever em {printer.Path} ({exception.Message}). Confira o cabo e a permissão do serviço no dispositivo.",
                exception);
        }
    }

    private static async Task SendCupsAsync(PrinterSettings printer, byte[] data, CancellationToken ct)
    {
        // The bytes travel through a pipe, never through a shell, so a queue
        // name with spaces or punctuation cannot escape into another command.
        var info = new ProcessStartInfo("lp")
        {
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // ArgumentList passes each entry as a separate argument, so the queue name arrives as one
        // argument whatever it contains, and "-o raw" asks CUPS to send the bytes without
        // filtering them.
        foreach (var argument in new[] { "-d", printer.Queue, "-o", "raw" })
        {
            info.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(info)
                ?? throw new PrinterUnavailableException("Não foi possível chamar o lp (CUPS).", null);

            await process.StandardInput.BaseStream.WriteAsync(data, ct);
            // Closing standard input is how lp learns the job has ended; without it lp would keep
            // waiting and the reads below would never finish.
            process.StandardInput.Close();
            // Standard error is read to the end before waiting for exit, so its text is available
            // for the refusal message.
            var error = await process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);

            if (process.ExitCode != 0)
            {
                throw new PrinterUnavailableException($"O CUPS recusou o trabalho na fila {printer.Queue}: {error.Trim()}", null);
            }
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Process.Start raises this when the lp executable cannot be started, which this route
            // reports as CUPS not being installed.
            throw new PrinterUnavailableException("O CUPS (comando lp) não está instalado neste computador.", exception);
        }
        catch (IOException exception)
        {
            throw new PrinterUnavailableException(
                $"O lp encerrou antes de receber todo o trabalho da fila {printer.Queue} ({exception.Message}).",
                exception);
        }
    }

    /// <summary>
    /// Cancellation reaching this method is the TCP timeout, so it reads as a timeout; known socket
    /// codes map to short phrases, any other code to its enum name, and other exceptions to their
    /// message.
    /// </summary>
    private static string Reason(Exception exception)
        => exception is OperationCanceledException
            ? "tempo esgotado"
            : exception is SocketException socket
                ? socket.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => "conexão recusada",
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable => "endereço inalcançável",
                    SocketError.TimedOut => "tempo esgotado",
                    var code => code.ToString()
                }
                : exception.Message;
}
