using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>Opção de uma lista de escolha fiscal: valor enviado à API e rótulo exibido.</summary>
public sealed record FiscalChoice(string Value, string Label)
{
    /// <summary>
    /// The combo box shows the label while the value is what gets sent.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Linha do log de auditoria da emissão fiscal (REQ-REL-008): mostra número,
/// status, chave de acesso, tentativas e o último erro de retorno.
/// </summary>
public sealed class FiscalDocumentRowViewModel
{
    public FiscalDocumentRowViewModel(FiscalDocumentResponse document)
    {
        Id = document.Id;
        NumberText = $"{document.Series}/{document.Number}";
        StatusText = Labels.FiscalStatus(document.Status);
        IsAuthorized = document.Status == "AUTHORIZED";
        // CONTINGENCY counts as pending, so it is grouped with PENDING and not with the final
        // states.
        IsPending = document.Status is "PENDING" or "CONTINGENCY";
        // AUTHORIZED is the only status among the three named here that offers no retry, and any
        // status not listed gets none either.
        CanRetry = document.Status is "PENDING" or "CONTINGENCY" or "REJECTED";
        DetailsText = Details(document);
    }

    public Guid Id { get; }
    public string NumberText { get; }
    public string StatusText { get; }
    public bool IsAuthorized { get; }

    /// <summary>
    /// PENDING/CONTINGENCY: ainda não houve retorno final da SEFAZ.
    /// </summary>
    public bool IsPending { get; }

    /// <summary>REQ-REL-008: somente PENDING/CONTINGENCY/REJECTED têm "Reenviar".</summary>
    public bool CanRetry { get; }
    public string DetailsText { get; }

    /// <summary>
    /// Builds "date · chave … · N tentativas · error". The date always comes first, and the other
    /// parts appear only when present, so a new document with no key, no attempts and no error
    /// shows just its date.
    /// </summary>
    private static string Details(FiscalDocumentResponse document)
    {
        var parts = new List<string>
        {
            Labels.DateTime(document.CreatedAt),
        };
        if (document.AccessKey is { } key)
        {
            parts.Add($"chave {key}");
        }
        if (document.Attempts > 0)
        {
            // The singular form is used for exactly one attempt, so 3 gives "3 tentativas".
            parts.Add(document.Attempts == 1 ? "1 tentativa" : $"{document.Attempts} tentativas");
        }
        if (document.LastError is { } error)
        {
            parts.Add(error);
        }

        return string.Join(" · ", parts);
    }
}
