/*
 * Maintains dining tables grouped by area. ReloadAsync fetches areas and tables together, sorts
 * them and rebuilds Areas and Items. Picking a row copies that table into the form fields and sets
 * EditingId. Saving sends an update when EditingId is set and a create otherwise, then reloads and
 * reselects the saved row. A table_code_taken error is shown beside the Code field until Code
 * changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class TablesEditorViewModel : ViewModelBase, IPageViewModel
{
    public const string CodeTaken = "table_code_taken";

    private readonly ApiClient _api;

    public TablesEditorViewModel(ApiClient api)
    {
        _api = api;
        Code = string.Empty;
        Label = string.Empty;
        SeatsInput = 4;
        Active = true;
    }

    public ObservableCollection<AreaResponse> Areas { get; } = new();

    public ObservableCollection<TableRowViewModel> Items { get; } = new();

    public string Title => "Mesas";

    [ObservableProperty]
    private TableRowViewModel? _selectedItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    private Guid? _editingId;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private AreaResponse? _selectedArea;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _code;

    [ObservableProperty]
    private string? _label;

    [ObservableProperty]
    private decimal? _seatsInput;

    [ObservableProperty]
    private decimal? _displayOrderInput;

    [ObservableProperty]
    private bool _active;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCodeError))]
    private string? _codeError;

    public bool HasCodeError => !string.IsNullOrEmpty(CodeError);

    public string FormTitle => EditingId.HasValue ? "Editar mesa" : "Nova mesa";

    public Task LoadAsync() => RunAsync(ReloadAsync);

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first makes OnSelectedItemChanged return early, so the form is
        // not refilled from the old row. The chosen area is kept, or the first area is used if
        // none is chosen.
        SelectedItem = null;
        EditingId = null;
        Code = string.Empty;
        Label = string.Empty;
        SeatsInput = 4;
        DisplayOrderInput = null;
        Active = true;
        SelectedArea ??= Areas.FirstOrDefault();
    }

    private bool CanSave() => SelectedArea is not null && !string.IsNullOrWhiteSpace(Code);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // SelectedArea is non-null here because CanSave requires it. A blank label is sent as
        // null, and numeric inputs are truncated, so 4.5 seats becomes 4.
        var request = new TableRequest(
            SelectedArea!.Id,
            Code.Trim(),
            string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
            SeatsInput is { } seats ? (int)seats : null,
            DisplayOrderInput is { } order ? (int)order : null,
            Active);

        TableResponse? saved = null;
        if (await RunAsync(async () =>
            saved = EditingId is { } id
                ? await _api.UpdateTableAsync(id, request)
                : await _api.CreateTableAsync(request), highlight: true) && saved is not null)
        {
            InfoMessage = $"Mesa {saved.Code} salva.";
            await RunAsync(ReloadAsync);
            // Selecting the saved row fires OnSelectedItemChanged, which refills the form from the
            // reloaded data and sets EditingId. As a result, a newly created table switches the
            // form into edit mode.
            SelectedItem = Items.FirstOrDefault(t => t.Id == saved.Id);
        }
    }

    protected override void OnApiError(ApiException ex)
    {
        // Other error codes leave CodeError untouched here.
        if (ex.Code == CodeTaken)
        {
            CodeError = ex.Body.Message;
        }
    }

    private async Task ReloadAsync()
    {
        var areasTask = _api.GetAreasAsync();
        var tablesTask = _api.GetTablesAsync();
        // Both requests run concurrently. Once WhenAll completes, reading Result below does not
        // block.
        await Task.WhenAll(areasTask, tablesTask);

        // The current area's Id is kept before clearing so that the same area can be reselected,
        // falling back to the first area. With no areas, SelectedArea becomes null and saving is
        // disabled.
        var selectedArea = SelectedArea?.Id;
        Areas.Clear();
        foreach (var area in areasTask.Result.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Name))
        {
            Areas.Add(area);
        }

        SelectedArea = Areas.FirstOrDefault(a => a.Id == selectedArea) ?? Areas.FirstOrDefault();

        var names = Areas.ToDictionary(a => a.Id, a => a.Name);
        Items.Clear();
        // Tables are ordered by area name, then display order, then code. A table whose area is
        // missing has a null name, which the default string comparer sorts first, and it is shown
        // with a dash.
        foreach (var table in tablesTask.Result
            .OrderBy(t => names.GetValueOrDefault(t.AreaId))
            .ThenBy(t => t.DisplayOrder)
            .ThenBy(t => t.Code))
        {
            Items.Add(new TableRowViewModel(table, names.GetValueOrDefault(table.AreaId) ?? "—"));
        }
    }

    partial void OnSelectedItemChanged(TableRowViewModel? value)
    {
        if (value is null)
        {
            return;
        }

        EditingId = value.Id;
        SelectedArea = Areas.FirstOrDefault(a => a.Id == value.Table.AreaId);
        Code = value.Table.Code;
        Label = value.Table.Label;
        SeatsInput = value.Table.Seats;
        DisplayOrderInput = value.Table.DisplayOrder;
        Active = value.Table.Active;
    }

    /// <summary>
    /// Any change to Code clears the taken-code error, including a change made by selecting a row.
    /// </summary>
    partial void OnCodeChanged(string value) => CodeError = null;
}

public sealed class TableRowViewModel
{
    public TableRowViewModel(TableResponse table, string areaName)
    {
        Table = table;
        CodeText = table.Code;
        // For example, label A1, area Salão and 4 seats give "A1 · Salão · 4 lugares", while 1
        // seat gives "1 lugar". A null label leaves the first segment empty.
        DetailsText = $"{table.Label} · {areaName} · {(table.Seats == 1 ? "1 lugar" : $"{table.Seats} lugares")}";
        StatusText = table.Active ? "Ativa" : "Inativa";
    }

    public TableResponse Table { get; }

    public Guid Id => Table.Id;

    public string CodeText { get; }

    public string DetailsText { get; }

    public string StatusText { get; }
}
