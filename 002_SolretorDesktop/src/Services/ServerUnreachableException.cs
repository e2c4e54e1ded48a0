using System;

namespace Solretor.Desktop.Services;

/// <summary>
/// O caixa não chegou ao servidor — rede ou host caídos, nunca uma resposta HTTP negativa. O aviso de
/// produção depende de os dois casos andarem por trilhos diferentes.
/// </summary>
public sealed class ServerUnreachableException : Exception
{
    /// <summary>
    /// Text shown to the operator when no address or route reaches the server; it is not used for
    /// HTTP error replies.
    /// </summary>
    public const string DefaultMessage = "Sem conexão com o servidor do restaurante — verifique a rede local.";

    public ServerUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}
