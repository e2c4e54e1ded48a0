using System;
using Solretor.Contracts;

namespace Solretor.Desktop.Services;

/// <summary>
/// Uma resposta negativa da API, já traduzida do envelope padrão (<c>{error, code, status}</c>).
/// As telas fazem <c>catch (ApiException ex)</c> para reagir por código — nunca por texto.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// The status and code shown to callers always come from this body, so screens branch on Code
    /// rather than on the message text.
    /// </summary>
    public ApiErrorBody Body { get; }

    public ApiException(ApiErrorBody body) : base(body.Message) => Body = body;

    public int Status => Body.Status;
    public string Code => Body.Code;
}
