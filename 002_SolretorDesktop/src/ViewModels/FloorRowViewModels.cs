/*
 * View models for the floor map, rebuilt from server snapshots. Each table tile is refreshed by
 * Update from one map entry, which turns the raw status strings into a TableTileStatus and derives
 * the tile's display and accessible texts. Areas group tiles and count those in use, legend rows
 * tally each status, and session rows open a service session. The generated property attributes
 * raise change notices for dependent flags and texts as Update assigns each field. Commands only
 * call back into callbacks supplied by the owner: the tile passes itself, and the session row
 * passes its session id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

// A área empilhada no mapa: o título e o resumo de ocupação que vêm do servidor (PRODUCT.md:204).
public sealed partial class FloorAreaViewModel : ObservableObject
{
    // O nome mostrado para a área sem nome (mesas criadas antes da migração), enquanto o cadastro
    // completo de áreas não existe.
    public const string Unnamed = "Sem área";

    public FloorAreaViewModel(Guid areaId, string name)
    {
        AreaId = areaId;
        Name = name;
    }

    public Guid AreaId { get; }

    // O nome muda ao rebatizar uma área, e as mesas de uma área já montada não são recriadas: o
    // título tem que se atualizar sozinho.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeaderText))]
    public partial string Name { get; set; }

    /// <summary>
    /// The singular form is used only for exactly one table, so zero gives "0 mesas". Adding or
    /// removing tables raises nothing for this property, so it refreshes only when Name changes or
    /// UpdateSummary runs.
    /// </summary>
    public string HeaderText => Tables.Count == 1 ? Name + " · 1 mesa" : $"{Name} · {Tables.Count} mesas";

    // Mesas com cliente: o branco não chama atenção (LLD-021).
    [ObservableProperty] public partial string InUseText { get; set; } = string.Empty;

    public ObservableCollection<TableTileViewModel> Tables { get; } = [];

    // InUseText é calculado a partir das mesas desta área.
    internal void UpdateSummary()
    {
        // Every status except Free and Inactive counts as in use, including Cleaning: tables Free,
        // Late and Cleaning give "2 em uso".
        var inUse = Tables.Count(t => t.Status is not (TableTileStatus.Free or TableTileStatus.Inactive));
        InUseText = $"{inUse} em uso";
        // The count in the header depends on Tables, which is not tied to HeaderText, so the
        // notice has to be raised here.
        OnPropertyChanged(nameof(HeaderText));
    }
}

// Uma linha da legenda: o estado e quantas mesas estão nele (LLD-021).
public sealed class StatusTallyViewModel
{
    // A ordem em que os estados aparecem na legenda.
    internal static readonly TableTileStatus[] Order =
    [
        TableTileStatus.Free, TableTileStatus.Occupied, TableTileStatus.AwaitingPayment,
        TableTileStatus.Late, TableTileStatus.Cleaning, TableTileStatus.Inactive
    ];

    public StatusTallyViewModel(TableTileStatus status, int count)
    {
        // Any value not matched above, Inactive included, falls back to "Inativa". These texts
        // repeat TableTileViewModel.StatusLabel and have to stay in step with it.
        Label = status switch
        {
            TableTileStatus.Free => "Livre",
            TableTileStatus.Occupied => "Ocupada",
            TableTileStatus.AwaitingPayment => "Conta pedida",
            TableTileStatus.Late => "Atrasada",
            TableTileStatus.Cleaning => "Em limpeza",
            _ => "Inativa"
        };
        CountText = count.ToString();
        // For each of the six listed statuses exactly one of these flags is true.
        IsFree = status == TableTileStatus.Free;
        IsOccupied = status == TableTileStatus.Occupied;
        IsAwaitingPayment = status == TableTileStatus.AwaitingPayment;
        IsLate = status == TableTileStatus.Late;
        IsCleaning = status == TableTileStatus.Cleaning;
        IsInactive = status == TableTileStatus.Inactive;
    }

    public string Label { get; }
    public string CountText { get; }
    public bool IsFree { get; }
    public bool IsOccupied { get; }
    public bool IsAwaitingPayment { get; }
    public bool IsLate { get; }
    public bool IsCleaning { get; }
    public bool IsInactive { get; }

    public string AccessibleName => Label + ": " + CountText;
}

public sealed partial class OpenSessionRowViewModel(Guid sessionId, long? code,
    string tablesText, string totalText, Action<Guid> open)
{
    /// <summary>
    /// A missing code gives empty text, and code 42 gives "#42".
    /// </summary>
    public string CodeText { get; } = code is long c ? "#" + c : string.Empty;
    public string TablesText { get; } = tablesText;
    public string TotalText { get; } = totalText;
    public bool HasTotal { get; } = !string.IsNullOrEmpty(totalText);
    /// <summary>
    /// For code 7, tables "Mesa 3" and total "10,00", this reads "Atendimento 7, Mesa 3, 10,00".
    /// Without a code it starts with "Atendimento, ", and the total part is dropped when the total
    /// is empty.
    /// </summary>
    public string AccessibleName { get; } = (code is long n ? $"Atendimento {n}, " : "Atendimento, ")
                                            + tablesText + (string.IsNullOrEmpty(totalText) ? string.Empty : ", " + totalText);

    /// <summary>
    /// The generated OpenCommand hands the captured session id to the owner's callback.
    /// </summary>
    [RelayCommand] private void Open() => open(sessionId);
}

public sealed partial class TableTileViewModel : ObservableObject
{
    public Guid Id { get; }

    // The area the table currently sits on (PRODUCT.md:204): set by Update as each map snapshot arrives.
    public string AreaName { get; private set; } = string.Empty;

    public TableTileViewModel(Guid id, Action<TableTileViewModel> activate)
    {
        Id = id;
        // The command can run only while IsEnabled is true, so inactive tiles cannot be activated.
        // OnStatusChanged re-raises CanExecuteChanged, because a status change alters that answer.
        ActivateCommand = new RelayCommand(() => activate(this), () => IsEnabled);
        // Starting every text as empty keeps HasSince, HasTotal, HasDistinctLabel and
        // AccessibleName off null before the first Update.
        Code = string.Empty;
        Label = string.Empty;
        StatusText = string.Empty;
        DetailText = string.Empty;
        SinceText = string.Empty;
        TotalText = string.Empty;
    }

    public IRelayCommand ActivateCommand { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))] public partial string Code { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDistinctLabel), nameof(AccessibleName))] public partial string Label { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFree), nameof(IsOccupied), nameof(IsAwaitingPayment), nameof(IsLate), nameof(IsCleaning), nameof(IsInactive), nameof(IsEnabled))] public partial TableTileStatus Status { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))] public partial string StatusText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))] public partial string DetailText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTotal), nameof(AccessibleName))] public partial string TotalText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccessibleName))] public partial bool IsSelected { get; set; }
    [ObservableProperty] public partial Guid? ServiceSessionId { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSince), nameof(AccessibleName))] public partial string SinceText { get; set; }

    public bool HasSince => !string.IsNullOrEmpty(SinceText);

    public long? SessionCode { get; private set; }

    public Guid AreaId { get; private set; }

    public int Seats { get; private set; }

    /// <summary>
    /// The label is shown only when it adds something to the code: Code "12" with Label "Mesa 12"
    /// gives false, while Label "Varanda" gives true. The comparison ignores case.
    /// </summary>
    public bool HasDistinctLabel => !string.IsNullOrWhiteSpace(Label) && !Label.Contains(Code, StringComparison.OrdinalIgnoreCase);
    public bool HasTotal => !string.IsNullOrEmpty(TotalText);
    public bool IsFree => Status == TableTileStatus.Free;
    public bool IsOccupied => Status == TableTileStatus.Occupied;
    public bool IsAwaitingPayment => Status == TableTileStatus.AwaitingPayment;
    public bool IsLate => Status == TableTileStatus.Late;
    public bool IsCleaning => Status == TableTileStatus.Cleaning;
    public bool IsInactive => Status == TableTileStatus.Inactive;
    public bool IsEnabled => Status != TableTileStatus.Inactive;

    /// <summary>
    /// Only free tables and tables being cleaned can be selected.
    /// </summary>
    public bool IsSelectable => Status is TableTileStatus.Free or TableTileStatus.Cleaning;

    /// <summary>
    /// Optional parts are appended only when present, in the order shown: for example "Mesa 5,
    /// Ocupada, 3 pessoas, desde &lt;time&gt;, selecionada".
    /// </summary>
    public string AccessibleName => "Mesa " + Code + ", " + StatusText
                                    + (HasDistinctLabel ? " (" + Label + ")" : string.Empty)
                                    + (string.IsNullOrEmpty(DetailText) ? string.Empty : ", " + DetailText)
                                    + (HasSince ? ", " + SinceText : string.Empty)
                                    + (HasTotal ? ", total " + TotalText : string.Empty)
                                    + (IsSelected ? ", selecionada" : string.Empty);

    /// <summary>
    /// Status is assigned before StatusText, DetailText and SinceText because they read the Status
    /// property just set. When showValues is false, TotalText is always cleared.
    /// </summary>
    internal void Update(TableMapEntry entry, bool showValues)
    {
        Code = entry.Code;
        Label = entry.Label;
        AreaId = entry.AreaId;
        // An entry without an area name is shown under the shared unnamed-area title.
        AreaName = entry.AreaName ?? FloorAreaViewModel.Unnamed;
        Seats = entry.Seats;
        ServiceSessionId = entry.ServiceSessionId;
        SessionCode = entry.ServiceSessionCode;
        Status = MapStatus(entry);
        StatusText = StatusLabel(Status);
        // Free, cleaning and inactive tables show their seat count (1 gives "1 lugar"). The other
        // statuses show the guest count instead, or nothing when the entry has no guest count.
        DetailText = Status is TableTileStatus.Free or TableTileStatus.Cleaning or TableTileStatus.Inactive
            ? (entry.Seats == 1 ? "1 lugar" : $"{entry.Seats} lugares")
            : (entry.GuestCount is { } g ? (g == 1 ? "1 pessoa" : $"{g} pessoas") : string.Empty);
        // The three occupied-like statuses take OccupiedSince, and Cleaning takes CleaningSince.
        // Any other status, or a missing timestamp, leaves the text empty, which makes HasSince
        // false.
        SinceText = Status is TableTileStatus.Occupied or TableTileStatus.AwaitingPayment or TableTileStatus.Late
            && entry.OccupiedSince is { } occupiedSince
                ? "desde " + Labels.Time(occupiedSince)
                : Status == TableTileStatus.Cleaning && entry.CleaningSince is { } cleaningSince
                    ? "desde " + Labels.Time(cleaningSince)
                    : string.Empty;
        // A total appears only when values are shown, the entry carries cents and a service
        // session is attached.
        TotalText = showValues && entry.TotalCents is { } cents && entry.ServiceSessionId is not null
            ? Money.Format(cents)
            : string.Empty;
    }

    internal static TableTileStatus MapStatus(TableMapEntry entry)
    {
        // Inactivity wins over everything else, whatever the session state or lateness.
        if (!entry.Active || entry.Status == "INACTIVE")
            return TableTileStatus.Inactive;
        // Any status string other than FREE or CLEANING is treated as in use. The bill check comes
        // before the lateness check, so a late table whose bill was requested maps to
        // AwaitingPayment.
        return entry.Status switch
        {
            "FREE" => TableTileStatus.Free,
            "CLEANING" => TableTileStatus.Cleaning,
            _ when entry.SessionStatus == "AWAITING_PAYMENT" => TableTileStatus.AwaitingPayment,
            _ when entry.Late => TableTileStatus.Late,
            _ => TableTileStatus.Occupied
        };
    }

    /// <summary>
    /// Values outside the five named statuses read as "Inativa".
    /// </summary>
    internal static string StatusLabel(TableTileStatus status) => status switch
    {
        TableTileStatus.Free => "Livre",
        TableTileStatus.Occupied => "Ocupada",
        TableTileStatus.AwaitingPayment => "Conta pedida",
        TableTileStatus.Late => "Atrasada",
        TableTileStatus.Cleaning => "Em limpeza",
        _ => "Inativa"
    };

    /// <summary>
    /// Keeps the activate command's enabled state in line with every status change.
    /// </summary>
    partial void OnStatusChanged(TableTileStatus value) => ActivateCommand.NotifyCanExecuteChanged();
}
