namespace Solretor.Printing;

/// <summary>
/// The registered printer cannot be used as configured, for example because of
/// an unknown connection type. These are acknowledged instead of leaving the
/// job queued.
/// </summary>
public sealed class PrinterConfigurationException : Exception
{
    public PrinterConfigurationException(string message) : base(message)
    {
    }
}
