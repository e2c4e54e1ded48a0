namespace Solretor.Printing;

/// <summary>
/// The job names a document type this version cannot render. It is acknowledged as failed
/// instead of blocking the queue.
/// </summary>
public sealed class UnsupportedDocumentException : Exception
{
    public UnsupportedDocumentException(string documentType)
        : base($"O documento \"{documentType}\" não tem modelo de impressão nesta versão.")
    {
    }
}
