using System;
using System.Collections.Generic;

namespace Solretor.Desktop.Services;

/// <summary>
/// Gera a chave do <c>Idempotency-Key</c> de uma ação que o caixa pode repetir (Resgate.md §6.4/§7.1:
/// OK em modo desconectado não é uma ação nova — é a mesma ação ainda pendente). Enquanto o conteúdo da
/// tentativa não muda, a chave é a mesma, então apertar de novo vira retentativa de verdade. Mudou o
/// conteúdo (o operador corrigiu o caixa ou a quantidade), é uma ação diferente e a chave tem de trocar —
/// chave igual com corpo diferente viraria <c>409 IDEMPOTENCY_KEY_REUSED</c> no servidor.
///
/// <para>Quando o servidor responde terminalmente (2xx ou um 4xx de regra, como <c>USER_NOT_FOUND</c>),
/// a tentativa acabou e <see cref="Complete"/> zera a memória: a próxima tentativa, mesmo com o mesmo
/// conteúdo, ganha uma chave nova.</para>
/// </summary>
public sealed class IdempotentAction<TRequest>
{
    private (TRequest Request, Guid Key)? _pending;

    public Guid KeyFor(TRequest request)
    {
        // Comparison uses the type's default equality, so TRequest needs value equality (a record,
        // for example) for a retry to reuse its key.
        if (_pending is var (last, key) && EqualityComparer<TRequest>.Default.Equals(last, request))
        {
            return key;
        }

        var fresh = Guid.NewGuid();
        // Only the latest attempt is remembered; switching back to an older content produces a new
        // key.
        _pending = (request, fresh);
        return fresh;
    }

    public void Complete() => _pending = null;

    /// <summary>
    /// Há uma tentativa enviada sem resposta do servidor (falha de rede): ela pode ter sido aplicada,
    /// e a próxima tentativa com o mesmo conteúdo reusa a chave.
    /// </summary>
    public bool IsUnconfirmed => _pending is not null;
}
