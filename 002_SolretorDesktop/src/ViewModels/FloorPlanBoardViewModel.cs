/*
 * Draws a dining floor plan and lets a manager edit it. In viewing mode the scene comes from the
 * published layout: each placed table is coloured by the matching tile in the FloorViewModel, and
 * a tap is forwarded to that tile's activate command. In edit mode the plan's draft is copied into
 * mutable EditTable and EditStructure lists. Gestures, palette commands and the selection editor
 * change those lists, then call Touch, which marks the plan dirty and calls Rebuild to regenerate
 * the PlanScene. Save, publish and discard send or fetch the whole document and reload the lists
 * through Load, and two flags mute redraws and write-backs while collections and editor fields are
 * being filled.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>The dining floor plan.</summary>
/// <remarks>
/// Everyone sees the published plan with the tables lit by their live status; tapping a table
/// activates its tile. The manager gets an Edit mode working on the plan's draft: saving the draft
/// changes nothing the room sees, publishing does.
/// </remarks>
public sealed partial class FloorPlanBoardViewModel : ViewModelBase, IPlanCanvasHost
{
    /// <summary>
    /// Grid step in plan units. SnapTo rounds positions and sizes to multiples of it, Nudge moves
    /// by exactly one step, and Overlaps uses it as the minimum gap between items.
    /// </summary>
    public const int Snap = 8;

    /// <summary>
    /// Used for every layout and plan request; Edit, Save, Publish, Discard and StopEditing all go
    /// through it.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Supplies the live tiles whose status colours the tables in viewing mode, and is refreshed
    /// after a publish.
    /// </summary>
    private readonly FloorViewModel _floor;
    /// <summary>
    /// Published layout from the last LoadLayoutAsync. It stays null until the first load, and
    /// while it is null AreasOnFloor is empty, so nothing is drawn.
    /// </summary>
    private FloorLayoutResponse? _layout;
    /// <summary>
    /// Bounds of the selected item at the start of a gesture. Drag and Resize add the gesture's
    /// total deltas to it rather than step deltas, so Touch re-captures it when a gesture finishes.
    /// While it is null both gestures do nothing.
    /// </summary>
    private (double X, double Y, double Width, double Height)? _origin;
    /// <summary>
    /// True while LoadLayoutAsync assigns SelectedFloor. The floor-changed handler's Rebuild then
    /// returns early, and the load rebuilds once at the end.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// True while LoadSelection copies the selected item into the editor properties. Their change
    /// handlers run Apply and ApplyStructure, which bail out under this flag so loading does not
    /// write back or mark the plan dirty.
    /// </summary>
    private bool _loadingSelection;

    /// <summary>
    /// Draft tables being edited. They are filled by Load and drawn only while IsEditing.
    /// </summary>
    private readonly List<EditTable> _tables = [];
    /// <summary>
    /// Draft structures (regions, walls, doors, bars, stations), with the same lifetime as _tables.
    /// </summary>
    private readonly List<EditStructure> _structures = [];
    /// <summary>
    /// Table ids that the last loaded plan reports as live. IsSelectedLive checks the selected
    /// table against it, and CanDelete refuses those tables.
    /// </summary>
    private HashSet<Guid> _live = [];

    public FloorPlanBoardViewModel(
        ApiClient api,
        UserContext context,
        FloorViewModel floor)
    {
        _api = api;
        _floor = floor;
        // Fixed for the lifetime of the view model: the permission is read once here.
        CanEdit = context.Can("table.manage");
        // Starts with an empty scene so IsFloorEmpty and Rebuild's readers have shapes to count
        // before the first load.
        Scene = PlanScene.Empty;
        // These setters fire the editor change handlers, but with no SelectedKey, Apply and
        // ApplyStructure find nothing and return.
        Code = string.Empty;
        Label = string.Empty;
        StructureLabel = string.Empty;
        StatusText = string.Empty;
    }

    // ------------------------------------------------------------------
    // State the screen reads
    // ------------------------------------------------------------------

    public ObservableCollection<FloorOption> Floors { get; } = [];

    /// <summary>The selected floor's active areas.</summary>
    public ObservableCollection<AreaOption> FloorAreas { get; } = [];

    /// <summary>Tables of the selected floor that have no position on the plan yet.</summary>
    public ObservableCollection<UnplacedTable> Unplaced { get; } = [];

    /// <summary>
    /// True when the current user may manage the table layout and so gets the Edit mode.
    /// </summary>
    public bool CanEdit { get; }

    /// <summary>
    /// Every change runs OnSelectedFloorChanged, which clears the selection and redraws.
    /// </summary>
    [ObservableProperty]
    public partial FloorOption? SelectedFloor { get; set; }

    [ObservableProperty]
    public partial PlanScene Scene { get; set; }

    /// <summary>
    /// Rebuild draws from the draft lists when this is true and from _layout otherwise, so every
    /// switch of mode is followed by a Rebuild.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewing), nameof(ShowsEditButton))]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    public partial bool IsEditing { get; set; }

    /// <summary>
    /// Negation of IsEditing; it is notified through IsEditing's attribute.
    /// </summary>
    public bool IsViewing => !IsEditing;

    /// <summary>
    /// Kept in sync with IsEditing by the notification attribute above; CanEdit never changes.
    /// </summary>
    public bool ShowsEditButton => CanEdit && !IsEditing;

    /// <summary>
    /// Depends on Scene as well as IsEditing, so Rebuild raises its change notification after
    /// replacing the scene.
    /// </summary>
    public bool IsFloorEmpty => IsViewing && Scene.Shapes.Count == 0;

    /// <summary>
    /// Only users who can edit are told to use the Edit button.
    /// </summary>
    public string EmptyText => !CanEdit
        ? "Nada desenhado neste andar ainda. O gerente desenha a planta nesta aba."
        : "Nada desenhado neste andar ainda. Toque em Editar planta para colocar as regiões e as mesas.";

    /// <summary>
    /// Has no attribute, so LoadLayoutAsync raises its notification by hand.
    /// </summary>
    public bool HasLayout => _layout is not null;

    // ------------------------------------------------------------------

    public Task LoadAsync() => RunAsync(LoadLayoutAsync);

    /// <summary>
    /// Reloads the published layout and rebuilds the floor list from active floors only, ordered by
    /// DisplayOrder then Name. It keeps the previously selected floor by id when that floor is
    /// still listed and falls back to the first one otherwise. For example, a selected floor that
    /// became inactive is missing from Floors, so the first floor is selected.
    /// </summary>
    private async Task LoadLayoutAsync()
    {
        _layout = await _api.GetFloorLayoutAsync();
        // The id is captured before Floors is refilled because the refilled list holds new
        // FloorOption instances; reselection has to match by id.
        var selected = SelectedFloor?.Id;

        Floors.Clear();
        foreach (var floor in _layout.Floors
            .Where(x => x.Active)
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name))
        {
            Floors.Add(new FloorOption(floor.Id, floor.Name));
        }

        // The flag keeps the floor-changed handler from drawing against a half-updated state; one
        // Rebuild follows below.
        _populating = true;
        SelectedFloor = Floors.FirstOrDefault(x => x.Id == selected) ?? Floors.FirstOrDefault();
        _populating = false;

        // HasLayout and HasSeveralFloors are computed without notify attributes, so they are
        // announced here.
        OnPropertyChanged(nameof(HasLayout));
        OnPropertyChanged(nameof(HasSeveralFloors));
        Rebuild();
    }

    /// <summary>
    /// Depends on Floors, so LoadLayoutAsync raises its notification after refilling the list.
    /// </summary>
    public bool HasSeveralFloors => Floors.Count > 1;

    /// <summary>
    /// The live table status changed: redraw the plan, unless the manager is editing it.
    /// </summary>
    internal void OnMapChanged()
    {
        // In edit mode tables are drawn neutral from the draft, so live status changes would add
        // nothing to the scene.
        if (!IsEditing)
        {
            Rebuild();
        }
    }

    /// <summary>
    /// A publish means a new plan may exist: reload the layout. Only when not editing.
    /// </summary>
    internal Task OnPlanPublishedAsync() => IsEditing
        ? Task.CompletedTask
        : RunAsync(LoadLayoutAsync);

    /// <summary>
    /// Active areas whose FloorLevelId equals the selected floor's id. The query is re-run on each
    /// call, so it follows the current _layout and SelectedFloor; RegionAt and NextRegionSpot call
    /// it inside per-structure predicates.
    /// </summary>
    private IEnumerable<AreaResponse> AreasOnFloor() =>
        (_layout?.Areas ?? Array.Empty<AreaResponse>())
            .Where(x => x.Active && x.FloorLevelId == SelectedFloor?.Id);

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    private void Rebuild()
    {
        // Skipped while LoadLayoutAsync is assigning SelectedFloor; the load calls Rebuild itself
        // afterwards.
        if (_populating)
        {
            return;
        }

        // Areas on this floor in display order. Only shapes belonging to these areas are drawn,
        // because a floor is reached only through its areas.
        var areas = AreasOnFloor()
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name)
            .ToList();
        var areaIds = areas.Select(x => x.Id).ToHashSet();
        // Maps each area on this floor to its position in the sorted order. Structures pass that
        // position to PlanShape, structures of unknown areas get 0 from GetValueOrDefault, and
        // tables always pass 0.
        var regionIndex = areas
            .Select((x, i) => (x.Id, Index: i))
            .ToDictionary(x => x.Id, x => x.Index);
        // Built from all areas, not only this floor's, and used as the fallback label of unnamed
        // regions.
        var areaNames = (_layout?.Areas ?? Array.Empty<AreaResponse>())
            .ToDictionary(x => x.Id, x => x.Name);
        var shapes = new List<PlanShape>();

        // Edit mode draws the mutable draft; viewing mode converts the published structures on
        // every call.
        IEnumerable<EditStructure> structures = IsEditing
            ? _structures
            : (_layout?.Structures ?? Array.Empty<StructureElement>()).Select(EditStructure.From);

        foreach (var structure in structures.Where(x => areaIds.Contains(x.AreaId)))
        {
            var kind = KindOf(structure.Kind);
            // A region without its own label takes its area's name. Other kinds keep their own
            // label, which may be null.
            var label = kind != PlanShapeKind.Region
                ? structure.Label
                : structure.Label ?? areaNames.GetValueOrDefault(structure.AreaId);
            // The selection highlight appears only in edit mode, and a region's accessible name
            // gets a region prefix.
            shapes.Add(new PlanShape(
                structure.Key,
                kind,
                structure.X,
                structure.Y,
                structure.Width,
                structure.Height,
                structure.Rotation,
                label,
                null,
                PlanTone.Neutral,
                regionIndex.GetValueOrDefault(structure.AreaId),
                false,
                IsEditing && SelectedKey == structure.Key,
                kind == PlanShapeKind.Region ? "Região " + label : label));
        }

        // Tables come from the same source choice as the structures.
        IEnumerable<EditTable> tables = IsEditing
            ? _tables
            : (_layout?.Tables ?? Array.Empty<TableElement>()).Select(EditTable.From);
        // Live tiles keyed by table id, looked up once per rebuild.
        var tiles = _floor.Tiles.ToDictionary(x => x.Id);

        // Tables without X are not drawn. In edit mode RefreshUnplaced lists them so they can be
        // placed.
        foreach (var table in tables.Where(x => x.X.HasValue && areaIds.Contains(x.AreaId)))
        {
            // Only tables with a server id can have a tile, so tables added in the editor never
            // do.
            var tile = table.TableId is { } tableId ? tiles.GetValueOrDefault(tableId) : null;
            // In viewing mode a table with a tile takes the tile's status colour, status text and
            // selection. Otherwise it is neutral, shows its seat count (6 seats gives "6 lug.")
            // and is selected by key in edit mode.
            var tone = IsEditing || tile is null ? PlanTone.Neutral : ToneOf(tile.Status);
            var detail = !IsEditing && tile is not null ? tile.StatusText : $"{table.Seats} lug.";
            var selected = IsEditing ? SelectedKey == table.Key : tile?.IsSelected ?? false;
            shapes.Add(new PlanShape(
                table.Key,
                PlanShapeKind.Table,
                table.X!.Value,
                table.Y!.Value,
                table.Width,
                table.Height,
                table.Rotation,
                table.Code,
                detail,
                tone,
                0,
                table.Shape == "ROUND",
                selected,
                tile?.AccessibleName ?? $"Mesa {table.Code}, {table.Seats} lugares"));
        }

        // The scene reaches the farthest right and bottom edges plus a margin, with a floor on
        // each dimension. For example, in edit mode with the farthest edge at 500 the width is 500
        // + 160 = 660, raised to 800. An empty scene in viewing mode is 640 by 400.
        var margin = IsEditing ? 160 : 24;
        var width = shapes.Count == 0 ? 640d : shapes.Max(x => x.X + x.Width) + margin;
        var height = shapes.Count == 0 ? 400d : shapes.Max(x => x.Y + x.Height) + margin;
        Scene = new PlanScene(
            shapes,
            IsEditing,
            Math.Max(width, IsEditing ? 800 : 320),
            Math.Max(height, IsEditing ? 480 : 200));

        // IsFloorEmpty depends on the new Scene.
        OnPropertyChanged(nameof(IsFloorEmpty));
        // The unplaced list is refreshed with each draw, so it follows every edit.
        RefreshUnplaced();
    }

    /// <summary>
    /// Any kind not listed, including WAITER_STATION, is drawn as a station.
    /// </summary>
    private static PlanShapeKind KindOf(string kind) => kind switch
    {
        "REGION" => PlanShapeKind.Region,
        "WALL" => PlanShapeKind.Wall,
        "DOOR" => PlanShapeKind.Door,
        "BAR" => PlanShapeKind.Bar,
        _ => PlanShapeKind.Station,
    };

    /// <summary>
    /// Any status not listed is drawn as inactive.
    /// </summary>
    private static PlanTone ToneOf(TableTileStatus status) => status switch
    {
        TableTileStatus.Free => PlanTone.Free,
        TableTileStatus.Occupied => PlanTone.Occupied,
        TableTileStatus.AwaitingPayment => PlanTone.AwaitingPayment,
        TableTileStatus.Late => PlanTone.Late,
        TableTileStatus.Cleaning => PlanTone.Cleaning,
        _ => PlanTone.Inactive,
    };

    // ------------------------------------------------------------------
    // Gestures
    // ------------------------------------------------------------------

    public void Tap(string key)
    {
        // In viewing mode a tap is resolved to a published table through the same KeyOf used to
        // build the shape keys. Its tile is activated only when the command allows it, and the
        // scene is redrawn so the tile's selection shows.
        if (!IsEditing)
        {
            var tableId = (_layout?.Tables ?? Array.Empty<TableElement>())
                .FirstOrDefault(x => EditTable.KeyOf(x) == key)?.TableId;
            var tile = tableId is { } id ? _floor.Tiles.FirstOrDefault(x => x.Id == id) : null;
            if (tile?.ActivateCommand.CanExecute(null) == true)
            {
                tile.ActivateCommand.Execute(null);
            }

            Rebuild();
            return;
        }

        // In edit mode a tap selects the item and captures its bounds, which the Drag and Resize
        // calls that follow are measured from.
        Select(key);
        _origin = Bounds(key);
    }

    public void TapEmpty()
    {
        // Tapping empty space clears the selection only in edit mode; in viewing mode tile
        // selection belongs to the tiles.
        if (IsEditing)
        {
            Select(null);
        }
    }

    public void Drag(string key, double totalDx, double totalDy, bool done)
    {
        // Gestures do nothing outside edit mode or before a tap has captured an origin.
        if (!IsEditing || _origin is not { } origin)
        {
            return;
        }

        // The position is clamped at 0 and then snapped, with midpoints rounding to even. For
        // example, origin 40 with totalDx -13 gives 27, 27 / 8 = 3.375 rounds to 3, so X becomes
        // 24.
        var x = SnapTo(Math.Max(0, origin.X + totalDx));
        var y = SnapTo(Math.Max(0, origin.Y + totalDy));

        var table = FindTable(key);
        if (table is not null)
        {
            table.X = x;
            table.Y = y;
            if (done)
            {
                // On release, the table's centre decides its region. If the centre lands in a
                // region of another area, the table moves to that area and the editor's Area
                // picker is reloaded. A table dropped outside every region keeps its area.
                var region = RegionAt(x + table.Width / 2, y + table.Height / 2);
                if (region is not null && region.AreaId != table.AreaId)
                {
                    table.AreaId = region.AreaId;
                    LoadSelection();
                }
            }
        }
        else if (FindStructure(key) is { } structure)
        {
            structure.X = x;
            structure.Y = y;
        }

        // During the gesture this only redraws. On release it also marks the plan dirty and
        // re-captures the origin.
        Touch(done);
    }

    public void Resize(string key, double totalDx, double totalDy, bool done)
    {
        if (!IsEditing || _origin is not { } origin)
        {
            return;
        }

        // Width and height snap to the grid with a minimum of one Snap. For example, width 72 with
        // totalDx -100 gives -28, which snaps to -32 and is raised to 8. Tables are capped at 2000
        // and structures at 4000.
        var width = Math.Max(Snap, SnapTo(origin.Width + totalDx));
        var height = Math.Max(Snap, SnapTo(origin.Height + totalDy));

        var table = FindTable(key);
        if (table is not null)
        {
            table.Width = Math.Min(width, 2000);
            table.Height = Math.Min(height, 2000);
        }
        else if (FindStructure(key) is { } structure)
        {
            structure.Width = Math.Min(width, 4000);
            structure.Height = Math.Min(height, 4000);
        }

        Touch(done);
    }

    /// <summary>
    /// Tables count only when placed; an unplaced table yields null, so it cannot be dragged.
    /// Structures always have a position.
    /// </summary>
    private (double X, double Y, double Width, double Height)? Bounds(string key)
    {
        var table = FindTable(key);
        if (table is { X: { } x, Y: { } y })
        {
            return (x, y, table.Width, table.Height);
        }

        var structure = FindStructure(key);
        if (structure is null)
        {
            return null;
        }

        return (structure.X, structure.Y, structure.Width, structure.Height);
    }

    /// <summary>
    /// Rounds to the nearest multiple of Snap, with midpoints going to even: 20 gives 2.5, which
    /// rounds to 2, so the result is 16.
    /// </summary>
    private static int SnapTo(double value) => (int)(Math.Round(value / Snap) * Snap);

    /// <summary>
    /// A null key matches nothing, which lets callers pass SelectedKey directly.
    /// </summary>
    private EditTable? FindTable(string? key) =>
        key is null ? null : _tables.FirstOrDefault(x => x.Key == key);

    private EditStructure? FindStructure(string? key) =>
        key is null ? null : _structures.FirstOrDefault(x => x.Key == key);

    /// <summary>
    /// Region of this floor containing the point, with edges inclusive. Where regions overlap, the
    /// later one in _structures wins.
    /// </summary>
    private EditStructure? RegionAt(double x, double y) =>
        _structures
            .Where(s => s.Kind == "REGION" && AreasOnFloor().Any(a => a.Id == s.AreaId))
            .LastOrDefault(s => x >= s.X && x <= s.X + s.Width && y >= s.Y && y <= s.Y + s.Height);

    // ------------------------------------------------------------------
    // EDITING (the plan's own draft)
    // ------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial bool IsDirty { get; set; }

    /// <summary>
    /// Mirrors IsDirty and is notified through IsDirty's attribute.
    /// </summary>
    public bool HasUnsavedChanges => IsDirty;

    [ObservableProperty]
    public partial string StatusText { get; set; }

    /// <summary>
    /// Guards EditCommand; IsEditing's attribute re-queries it on each mode switch.
    /// </summary>
    private bool CanStartEditing() => CanEdit && !IsEditing;

    [RelayCommand(CanExecute = nameof(CanStartEditing))]
    private async Task EditAsync()
    {
        // Edit mode is entered only when the fetch succeeds and returns a plan. The draft is
        // loaded before IsEditing flips, so the first edit-mode Rebuild already sees it.
        FloorPlanResponse? plan = null;
        if (await RunAsync(async () => { plan = await _api.GetFloorPlanAsync(); }, true) && plan is not null)
        {
            Load(plan);
            IsEditing = true;
            Rebuild();
        }
    }

    /// <summary>
    /// Replaces the whole draft state from a server plan. It clears the dirty flag and the
    /// selection and sets the status text for three cases: a saved draft, a published plan, or
    /// neither.
    /// </summary>
    private void Load(FloorPlanResponse plan)
    {
        _tables.Clear();
        _tables.AddRange(plan.Tables.Select(EditTable.From));
        _structures.Clear();
        _structures.AddRange(plan.Structures.Select(EditStructure.From));
        _live = plan.LiveTableIds.ToHashSet();
        IsDirty = false;

        StatusText = plan.Draft
            ? "Rascunho salvo " + Labels.DateTime(plan.DraftSavedAt) + ": o salão ainda vê a planta publicada."
            : plan.PublishedAt is { } publishedAt
                ? "Publicada " + Labels.DateTime(publishedAt) + "."
                : "Ainda não publicada.";
        Select(null);
    }

    /// <summary>
    /// New tables go into the area chosen by AreaForNew. Without any area on the floor an error is
    /// shown and nothing is added.
    /// </summary>
    [RelayCommand]
    private void AddTable(PaletteItem item)
    {
        if (AreaForNew() is not { } areaId)
        {
            ErrorMessage = "Este andar ainda não tem ambiente. Crie um em Gestão › Planta e mesas e coloque-o neste andar.";
            return;
        }

        var (x, y) = FreeSpot(item.Width, item.Height, areaId);
        var code = NextCode();
        // The "new:" key cannot collide with loaded keys, which all start with "t:". Seats default
        // to 6 for rectangles, 1 for counters and 4 otherwise.
        var table = new EditTable
        {
            Key = $"new:{Guid.NewGuid():N}",
            AreaId = areaId,
            Code = code,
            Label = item.Code == "COUNTER" ? "Balcão " + code : "Mesa " + code,
            Seats = item.Code switch
            {
                "RECTANGLE" => 6,
                "COUNTER" => 1,
                _ => 4,
            },
            Shape = item.Code,
            X = x,
            Y = y,
            Width = item.Width,
            Height = item.Height,
        };

        // The new table is selected so the editor shows it at once, and Touch marks the plan
        // dirty.
        _tables.Add(table);
        Select(table.Key);
        Touch(true);
    }

    [RelayCommand]
    private void AddStructure(PaletteItem item)
    {
        // A new region prefers an area that has no region yet, so each area can get its own. If
        // every area already has one, it falls back to the same choice as tables.
        var area = item.Code == "REGION"
            ? AreaWithoutRegion() ?? AreaForNew()
            : AreaForNew();
        if (area is not { } areaId)
        {
            ErrorMessage = "Este andar ainda não tem ambiente. Crie um em Gestão › Planta e mesas e coloque-o neste andar.";
            return;
        }

        // Regions are stacked below the existing regions on this floor; other structures take the
        // first free spot in their area.
        var (x, y) = item.Code == "REGION"
            ? NextRegionSpot()
            : FreeSpot(item.Width, item.Height, areaId);
        // The key is "s:" plus the kind in lower case and eight hex characters; EditStructure.Id
        // strips the "s:" when the document is sent. Only BAR, DOOR and WAITER_STATION get a
        // default label; regions fall back to their area's name when drawn.
        var structure = new EditStructure
        {
            Key = "s:" + item.Code.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N")[..8],
            Kind = item.Code,
            AreaId = areaId,
            X = x,
            Y = y,
            Width = item.Width,
            Height = item.Height,
            Label = item.Code switch
            {
                "BAR" => "Bar",
                "DOOR" => "Entrada",
                "WAITER_STATION" => "Estação",
                _ => null,
            },
        };

        _structures.Add(structure);
        Select(structure.Key);
        Touch(true);
    }

    /// <summary>
    /// Picks the area in this order: the selected region's area, then the selected table's area,
    /// then the first area of this floor. A selected non-region structure is passed over. Returns
    /// null when the floor has no active area.
    /// </summary>
    private Guid? AreaForNew()
    {
        var structure = FindStructure(SelectedKey);
        if (structure is not null && structure.Kind == "REGION")
        {
            return structure.AreaId;
        }

        var table = FindTable(SelectedKey);
        if (table is not null)
        {
            return table.AreaId;
        }

        return AreasOnFloor()
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name)
            .Select(x => (Guid?)x.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// First area of this floor, in display order, that no region in the draft points to.
    /// </summary>
    private Guid? AreaWithoutRegion() =>
        AreasOnFloor()
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name)
            .Where(a => !_structures.Any(s => s.Kind == "REGION" && s.AreaId == a.Id))
            .Select(x => (Guid?)x.Id)
            .FirstOrDefault();

    /// <summary>
    /// New regions sit at the left edge, 32 units below the lowest region bottom on this floor,
    /// snapped. For example, a region at Y 0 with height 320 puts the next one at 352. With no
    /// region on the floor a new one goes to the origin.
    /// </summary>
    private (int X, int Y) NextRegionSpot()
    {
        var regions = _structures
            .Where(s => s.Kind == "REGION" && AreasOnFloor().Any(a => a.Id == s.AreaId))
            .ToList();
        if (regions.Count == 0)
        {
            return (0, 0);
        }

        return (0, SnapTo(regions.Max(s => s.Y + s.Height) + 32));
    }

    /// <summary>
    /// Searches the area's first region for a free spot: 24 in from the left, 32 from the top and
    /// 16 from the right, with the bottom extended 800 past the region. An area without a region
    /// uses a fixed 24..1200 by 24..2400 box. For example, a 72-wide table in a region at (0, 0,
    /// 480, 320) is tried first at (24, 32).
    /// </summary>
    private (int X, int Y) FreeSpot(double width, double height, Guid areaId)
    {
        var region = _structures.FirstOrDefault(s => s.Kind == "REGION" && s.AreaId == areaId);
        var (left, top, right, bottom) = region is not null
            ? (region.X + 24, region.Y + 32, region.X + region.Width - 16, region.Y + region.Height + 800)
            : (24d, 24d, 1200d, 2400d);

        // Occupied rectangles are the placed tables and non-region structures on this floor;
        // regions themselves never block.
        var floorAreas = AreasOnFloor().Select(x => x.Id).ToHashSet();
        var taken = _tables
            .Where(t => t.X.HasValue && floorAreas.Contains(t.AreaId))
            .Select(t => (X: t.X!.Value, Y: t.Y!.Value, t.Width, t.Height))
            .Concat(_structures
                .Where(s => s.Kind != "REGION" && floorAreas.Contains(s.AreaId))
                .Select(s => (s.X, s.Y, s.Width, s.Height)))
            .ToList();

        // Rows go top to bottom and columns left to right in steps of 16, and the first candidate
        // clear of every taken rectangle wins. The inner bound lets an item wider than the region
        // still try one column per row.
        for (var y = top; y < bottom; y += 16)
        {
            for (var x = left; x + width <= Math.Max(right, left + width); x += 16)
            {
                (double X, double Y, double Width, double Height) candidate = (x, y, width, height);
                if (!taken.Any(t => Overlaps(t, candidate)))
                {
                    return (SnapTo(x), SnapTo(y));
                }
            }
        }

        // When nothing is free the item goes to the top-left corner of the search box, overlapping
        // whatever is there.
        return (SnapTo(left), SnapTo(top));
    }

    /// <summary>
    /// Rectangles closer than one Snap count as overlapping. A at X 0 with width 72 and b at X 80
    /// do not overlap, because 80 &lt; 72 + 8 is false; an 8-unit gap is allowed.
    /// </summary>
    private static bool Overlaps(
        (double X, double Y, double Width, double Height) a,
        (double X, double Y, double Width, double Height) b) =>
        a.X < b.X + b.Width + Snap &&
        b.X < a.X + a.Width + Snap &&
        a.Y < b.Y + b.Height + Snap &&
        b.Y < a.Y + a.Height + Snap;

    /// <summary>
    /// One more than the highest numeric code, with non-numeric codes counting as 0. For example,
    /// codes "3", "10" and "B2" give "11". The loop skips any number whose text already exists as a
    /// code.
    /// </summary>
    private string NextCode()
    {
        var next = _tables
            .Select(t => int.TryParse(t.Code, out var number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        while (_tables.Any(t => t.Code == next.ToString()))
        {
            next++;
        }

        return next.ToString();
    }

    /// <summary>
    /// Deletion needs edit mode, a selection, and a selection that is not a live table.
    /// </summary>
    private bool CanDelete() => IsEditing && SelectedKey is not null && !IsSelectedLive;

    /// <summary>The selected table is in use right now, so it cannot be removed.</summary>
    public bool IsSelectedLive =>
        FindTable(SelectedKey) is { TableId: { } tableId } && _live.Contains(tableId);

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void DeleteSelected()
    {
        var table = FindTable(SelectedKey);
        if (table is not null)
        {
            // The item is removed from the draft only; the server sees it on the next save or
            // publish.
            _tables.Remove(table);
        }
        else if (FindStructure(SelectedKey) is { } structure)
        {
            _structures.Remove(structure);
        }

        Select(null);
        Touch(true);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Rotate()
    {
        // Rotation swaps width and height, a quarter turn of the bounding box; the Rotation value
        // is left as it is.
        var table = FindTable(SelectedKey);
        if (table is not null)
        {
            (table.Width, table.Height) = (table.Height, table.Width);
        }
        else if (FindStructure(SelectedKey) is { } structure)
        {
            (structure.Width, structure.Height) = (structure.Height, structure.Width);
        }

        Touch(true);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Nudge(string direction)
    {
        // Any direction other than left, right and up moves down. Each move is one Snap, and
        // positions are clamped at 0.
        var (dx, dy) = direction switch
        {
            "left" => (-Snap, 0),
            "right" => (Snap, 0),
            "up" => (0, -Snap),
            _ => (0, Snap),
        };

        var table = FindTable(SelectedKey);
        // Unplaced tables have no position and are not moved.
        if (table is { X: { } x, Y: { } y })
        {
            table.X = Math.Max(0, x + dx);
            table.Y = Math.Max(0, y + dy);
        }
        else if (FindStructure(SelectedKey) is { } structure)
        {
            structure.X = Math.Max(0, structure.X + dx);
            structure.Y = Math.Max(0, structure.Y + dy);
        }

        Touch(true);
    }

    /// <summary>
    /// Every edit funnels through here. A finished change marks the plan dirty and re-captures
    /// _origin from the selected item so the next gesture starts where this one ended. Every call
    /// redraws.
    /// </summary>
    private void Touch(bool done)
    {
        if (done)
        {
            IsDirty = true;
            StatusText = "Alterações não salvas.";
            _origin = Bounds(SelectedKey ?? string.Empty);
        }

        Rebuild();
    }

    /// <summary>
    /// Converts the draft into the wire document. Sizes and structure positions are truncated to
    /// int, and unplaced tables keep null X and Y. New tables carry a null TableId, and structures
    /// send their key minus "s:" as their id.
    /// </summary>
    private FloorPlanDocument Document() => new(
        _tables
            .Select(t => new TableElement(
                t.TableId,
                t.AreaId,
                t.Code,
                t.Label,
                t.Seats,
                t.Shape,
                t.X is { } x ? (int?)x : null,
                t.Y is { } y ? (int?)y : null,
                (int)t.Width,
                (int)t.Height,
                t.Rotation,
                t.Section))
            .ToList(),
        _structures
            .Select(s => new StructureElement(
                s.Id,
                s.Kind,
                s.AreaId,
                (int)s.X,
                (int)s.Y,
                (int)s.Width,
                (int)s.Height,
                s.Rotation,
                s.Label))
            .ToList());

    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        FloorPlanResponse? saved = null;
        if (await RunAsync(async () => { saved = await _api.SaveFloorPlanDraftAsync(Document()); }, true) && saved is not null)
        {
            // Load clears the selection, so the key is remembered and restored only if the saved
            // plan still has it. Tables added in the editor come back under "t:" keys, never the
            // old "new:" ones, so their selection is dropped.
            var key = SelectedKey;
            Load(saved);
            Select(FindTable(key) is not null || FindStructure(key) is not null ? key : null);
            InfoMessage = "Rascunho salvo. O salão só muda quando a planta for publicada.";
            Rebuild();
        }
    }

    /// <summary>
    /// Publishing leaves edit mode, reloads the published layout and refreshes the floor tiles, so
    /// the viewing scene shows the new plan with current statuses.
    /// </summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        FloorPlanResponse? published = null;
        if (await RunAsync(async () => { published = await _api.PublishFloorPlanAsync(Document()); }, true) && published is not null)
        {
            Load(published);
            IsEditing = false;
            InfoMessage = "Planta publicada: todos os terminais já veem o novo salão.";
            // Called directly, not through RunAsync; it rebuilds the scene itself.
            await LoadLayoutAsync();
            await _floor.RefreshCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The server returns the published plan, which Load puts into the editor; edit mode stays on.
    /// </summary>
    [RelayCommand]
    private async Task DiscardDraftAsync()
    {
        FloorPlanResponse? restored = null;
        if (await RunAsync(async () => { restored = await _api.DiscardFloorPlanDraftAsync(); }, true) && restored is not null)
        {
            Load(restored);
            InfoMessage = "Rascunho descartado: de volta à planta publicada.";
            Rebuild();
        }
    }

    [RelayCommand]
    private async Task StopEditingAsync()
    {
        // Unsaved changes are saved as a draft first. If that fails the method returns, so edit
        // mode stays on with the changes intact. A clean editor just leaves.
        if (IsDirty && !await RunAsync(async () => { Load(await _api.SaveFloorPlanDraftAsync(Document())); }, true))
        {
            return;
        }

        // Back in viewing mode Rebuild draws the published layout, not the draft.
        IsEditing = false;
        Select(null);
        Rebuild();
    }

    // ------------------------------------------------------------------
    // Selection and its editor
    // ------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(IsTableSelected), nameof(IsStructureSelected), nameof(IsRegionSelected), nameof(SelectionTitle), nameof(IsSelectedLive))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedCommand), nameof(RotateCommand), nameof(NudgeCommand))]
    public partial string? SelectedKey { get; private set; }

    /// <summary>
    /// Requires edit mode as well; the other selection flags check only what the key points to.
    /// </summary>
    public bool HasSelection => IsEditing && SelectedKey is not null;

    public bool IsTableSelected => FindTable(SelectedKey) is not null;

    public bool IsStructureSelected => FindStructure(SelectedKey) is not null;

    public bool IsRegionSelected => FindStructure(SelectedKey) is { Kind: "REGION" };

    /// <summary>
    /// A table shows its code; a structure shows its palette label, or its raw kind when the kind
    /// is not in the palette.
    /// </summary>
    public string SelectionTitle
    {
        get
        {
            if (FindTable(SelectedKey) is { } table)
            {
                return "Mesa " + table.Code;
            }

            if (FindStructure(SelectedKey) is not { } structure)
            {
                return "Nada selecionado";
            }

            return StructureItems.FirstOrDefault(x => x.Code == structure.Kind)?.Label ?? structure.Kind;
        }
    }

    /// <summary>
    /// Editor fields for the selected item. Changes made by the user go through the On...Changed
    /// handlers below into the draft.
    /// </summary>
    [ObservableProperty]
    public partial string Code { get; set; }

    [ObservableProperty]
    public partial string Label { get; set; }

    [ObservableProperty]
    public partial decimal? Seats { get; set; }

    [ObservableProperty]
    public partial ShapeOption? Shape { get; set; }

    [ObservableProperty]
    public partial AreaOption? Area { get; set; }

    [ObservableProperty]
    public partial string StructureLabel { get; set; }

    /// <summary>
    /// Always reloads the editor, even when the key is unchanged.
    /// </summary>
    private void Select(string? key)
    {
        SelectedKey = key;
        LoadSelection();
    }

    /// <summary>
    /// Rebuilds the area options each time, since the floor may have changed. Only the fields of
    /// the selected kind are set; the others keep their last values.
    /// </summary>
    private void LoadSelection()
    {
        _loadingSelection = true;

        FloorAreas.Clear();
        foreach (var area in AreasOnFloor().OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name))
        {
            FloorAreas.Add(new AreaOption(area.Id, area.Name));
        }

        var table = FindTable(SelectedKey);
        if (table is not null)
        {
            Code = table.Code;
            Label = table.Label;
            Seats = table.Seats;
            Shape = Shapes.FirstOrDefault(x => x.Code == table.Shape);
            Area = FloorAreas.FirstOrDefault(x => x.Id == table.AreaId);
        }
        else if (FindStructure(SelectedKey) is { } structure)
        {
            StructureLabel = structure.Label ?? string.Empty;
            Area = FloorAreas.FirstOrDefault(x => x.Id == structure.AreaId);
        }

        _loadingSelection = false;
    }

    /// <summary>
    /// Writes a user change into the selected table and marks the plan dirty. It is ignored while
    /// the editor is being filled or when the selection is not a table.
    /// </summary>
    private void Apply(Action<EditTable> change)
    {
        if (_loadingSelection || FindTable(SelectedKey) is not { } table)
        {
            return;
        }

        change(table);
        // SelectionTitle shows the table code, which may just have changed.
        OnPropertyChanged(nameof(SelectionTitle));
        Touch(true);
    }

    /// <summary>
    /// Same as Apply for structures. No title refresh is needed because structure titles depend
    /// only on the kind.
    /// </summary>
    private void ApplyStructure(Action<EditStructure> change)
    {
        if (_loadingSelection || FindStructure(SelectedKey) is not { } structure)
        {
            return;
        }

        change(structure);
        Touch(true);
    }

    /// <summary>
    /// Depends on Unplaced, so RefreshUnplaced raises its notification.
    /// </summary>
    public bool HasUnplaced => IsEditing && Unplaced.Count > 0;

    /// <summary>
    /// Lists only in edit mode, with codes sorted ordinally, so "10" comes before "2".
    /// </summary>
    private void RefreshUnplaced()
    {
        Unplaced.Clear();
        if (IsEditing)
        {
            var areas = AreasOnFloor().Select(x => x.Id).ToHashSet();
            foreach (var table in _tables
                .Where(t => !t.X.HasValue && areas.Contains(t.AreaId))
                .OrderBy(t => t.Code, StringComparer.Ordinal))
            {
                Unplaced.Add(new UnplacedTable(table.Key, "Mesa " + table.Code));
            }
        }

        OnPropertyChanged(nameof(HasUnplaced));
    }

    /// <summary>
    /// Gives an unplaced table the first free spot in its area and selects it.
    /// </summary>
    [RelayCommand]
    private void Place(UnplacedTable item)
    {
        var table = FindTable(item.Key);
        if (table is null)
        {
            return;
        }

        var (x, y) = FreeSpot(table.Width, table.Height, table.AreaId);
        table.X = x;
        table.Y = y;
        Select(table.Key);
        Touch(true);
    }

    /// <summary>
    /// Keys from the previous floor are dropped, and Select reloads FloorAreas for the new floor.
    /// During LoadLayoutAsync the Rebuild here returns early.
    /// </summary>
    partial void OnSelectedFloorChanged(FloorOption? value)
    {
        Select(null);
        Rebuild();
    }

    /// <summary>
    /// Code and label are trimmed before they reach the draft.
    /// </summary>
    partial void OnCodeChanged(string value) => Apply(t => t.Code = value.Trim());

    partial void OnLabelChanged(string value) => Apply(t => t.Label = value.Trim());

    /// <summary>
    /// Seats are clamped to 1..99 and truncated: 3.7 gives 3 and 150 gives 99. A cleared field
    /// keeps the current count.
    /// </summary>
    partial void OnSeatsChanged(decimal? value) =>
        Apply(t => t.Seats = value is { } seats ? (int)Math.Clamp(seats, 1m, 99m) : t.Seats);

    /// <summary>
    /// A cleared shape keeps the current one.
    /// </summary>
    partial void OnShapeChanged(ShapeOption? value) => Apply(t => t.Shape = value?.Code ?? t.Shape);

    /// <summary>
    /// Both calls are made; only the one matching the kind of the selection acts.
    /// </summary>
    partial void OnAreaChanged(AreaOption? value)
    {
        Apply(t => t.AreaId = value?.Id ?? t.AreaId);
        ApplyStructure(s => s.AreaId = value?.Id ?? s.AreaId);
    }

    /// <summary>
    /// A blank label becomes null, so a region falls back to its area's name when drawn.
    /// </summary>
    partial void OnStructureLabelChanged(string value) =>
        ApplyStructure(s => s.Label = string.IsNullOrWhiteSpace(value) ? null : value.Trim());

    // ------------------------------------------------------------------
    // Palettes
    // ------------------------------------------------------------------

    public static IReadOnlyList<PaletteItem> TableItems { get; } =
    [
        new PaletteItem("SQUARE", "Mesa quadrada", 72, 72),
        new PaletteItem("ROUND", "Mesa redonda", 72, 72),
        new PaletteItem("RECTANGLE", "Mesa retangular", 104, 64),
        new PaletteItem("COUNTER", "Lugar no balcão", 120, 40),
    ];

    /// <summary>
    /// The codes are the Kind values that KindOf, AddStructure and SelectionTitle test for; the
    /// sizes are the defaults for new items.
    /// </summary>
    public static IReadOnlyList<PaletteItem> StructureItems { get; } =
    [
        new PaletteItem("REGION", "Região", 480, 320),
        new PaletteItem("BAR", "Balcão / bar", 200, 32),
        new PaletteItem("WALL", "Parede", 160, 8),
        new PaletteItem("DOOR", "Porta", 64, 8),
        new PaletteItem("WAITER_STATION", "Estação do garçom", 48, 48),
    ];

    /// <summary>
    /// Picker options whose codes match EditTable.Shape. Rebuild draws "ROUND" as a round table.
    /// </summary>
    public static IReadOnlyList<ShapeOption> Shapes { get; } =
    [
        new ShapeOption("SQUARE", "Quadrada"),
        new ShapeOption("ROUND", "Redonda"),
        new ShapeOption("RECTANGLE", "Retangular"),
        new ShapeOption("COUNTER", "Balcão"),
    ];

    /// <summary>
    /// Mutable working copy of one table in the draft.
    /// </summary>
    private sealed class EditTable
    {
        /// <summary>
        /// Identity used by shapes, selection and gestures.
        /// </summary>
        public string Key { get; init; } = "";
        /// <summary>
        /// Server id; null for tables added in the editor until a save returns them.
        /// </summary>
        public Guid? TableId { get; init; }
        public Guid AreaId { get; set; }
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public int Seats { get; set; }
        public string Shape { get; set; } = "SQUARE";
        /// <summary>
        /// Null X or Y means the table is not on the plan yet.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Rotation { get; set; }
        public string? Section { get; set; }

        /// <summary>
        /// Keys by server id when there is one and by code otherwise, so two id-less tables with
        /// the same code share a key.
        /// </summary>
        public static string KeyOf(TableElement element) =>
            element.TableId is { } id ? $"t:{id}" : "t:" + element.Code;

        /// <summary>
        /// AreaId is required: Value throws when the element has none. The other missing values
        /// default to 4 seats, a square shape, 72 by 72 and no rotation.
        /// </summary>
        public static EditTable From(TableElement element) => new()
        {
            Key = KeyOf(element),
            TableId = element.TableId,
            AreaId = element.AreaId!.Value,
            Code = element.Code,
            Label = element.Label,
            Seats = element.Seats ?? 4,
            Shape = element.Shape ?? "SQUARE",
            X = element.X,
            Y = element.Y,
            Width = element.Width ?? 72,
            Height = element.Height ?? 72,
            Rotation = element.Rotation ?? 0,
            Section = element.Section,
        };
    }

    /// <summary>
    /// Mutable working copy of one structure in the draft.
    /// </summary>
    private sealed class EditStructure
    {
        public string Key { get; init; } = "";
        public string Kind { get; init; } = "WALL";

        /// <summary>
        /// The server id: the key without its "s:" prefix.
        /// </summary>
        public string Id => Key.StartsWith("s:", StringComparison.Ordinal) ? Key[2..] : Key;

        public Guid AreaId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Rotation { get; set; }
        public string? Label { get; set; }

        /// <summary>
        /// AreaId is required here too. Missing values default to a wall at (0, 0), 40 by 40, with
        /// no rotation.
        /// </summary>
        public static EditStructure From(StructureElement element) => new()
        {
            Key = "s:" + element.Id,
            Kind = element.Kind ?? "WALL",
            AreaId = element.AreaId!.Value,
            X = element.X ?? 0,
            Y = element.Y ?? 0,
            Width = element.Width ?? 40,
            Height = element.Height ?? 40,
            Rotation = element.Rotation ?? 0,
            Label = element.Label,
        };
    }
}
