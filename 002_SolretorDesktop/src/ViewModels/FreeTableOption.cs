namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Escolha de mesa LIVRE no seletor de abertura de comanda.
/// </summary>
public sealed record FreeTableOption(Guid TableId, string Code, string? AreaName)
{
    /// <summary>
    /// Without an area the text is just "Mesa 12"; with one it becomes "Mesa 12 · Salão".
    /// </summary>
    public string DisplayText => AreaName is null
        ? $"Mesa {Code}"
        : $"Mesa {Code} · {AreaName}";
}
