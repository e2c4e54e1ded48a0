/*
 * Backs the floor plan and tables page by holding one editor each for tables, areas and stations,
 * plus flags read from the session's permissions. Loading awaits each permitted editor in turn:
 * areas first, then tables, then stations. An editor without permission is still created but is
 * never loaded.
 */
using System.Threading.Tasks;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed class FloorPlanViewModel : ViewModelBase, IPageViewModel
{
    public FloorPlanViewModel(ApiClient api, UserContext context)
    {
        // Permissions are read only once, here, and the flags are get-only, so a later change in
        // the session's rights does not reach this page.
        CanManageTables = context.Can("table.manage");
        CanManageAreas = context.Can("area.manage");
        CanManageStations = context.Can("station.manage");
        Tables = new TablesEditorViewModel(api);
        Areas = new AreasEditorViewModel(api);
        Stations = new StationsEditorViewModel(api);
        FloorPlanNote = "Desenhe a planta em Salão › Planta › Editar planta: as regiões de cada ambiente, as mesas, as paredes e o balcão, andar por andar.";
    }

    public string Title => "Planta e mesas";
    public TablesEditorViewModel Tables { get; }
    public AreasEditorViewModel Areas { get; }
    public StationsEditorViewModel Stations { get; }
    public bool CanManageTables { get; }
    public bool CanManageAreas { get; }
    public bool CanManageStations { get; }
    public string FloorPlanNote { get; }

    public async Task LoadAsync()
    {
        if (CanManageAreas)
        {
            await Areas.LoadAsync();
        }

        if (CanManageTables)
        {
            await Tables.LoadAsync();
        }

        if (CanManageStations)
        {
            await Stations.LoadAsync();
        }
    }
}
