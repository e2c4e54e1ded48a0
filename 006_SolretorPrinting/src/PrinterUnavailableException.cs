namespace Solretor.Printing;

/// <summary>
/// The printer is configured correctly but could not take the job right now: off, out of
/// paper, unreachable or refused by the spooler.
/// </summary>
public sealed class PrinterUnavailableException : Exception
{
    public PrinterUnavailableException(string message, Exception? inner) : base(message, inner)
    {
    }
}
