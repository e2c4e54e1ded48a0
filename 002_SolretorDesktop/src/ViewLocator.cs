/*
 * Gives Avalonia a data template for view models. Match accepts any ViewModelBase, and Build picks
 * a view from the instance's exact runtime type. A view model derived from a registered type finds
 * no entry, because the lookup does not walk base types.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Solretor.Desktop.ViewModels;
using Solretor.Desktop.ViewModels.Management;
using Solretor.Desktop.Views;
using Solretor.Desktop.Views.Management;
using System;
using System.Collections.Generic;

namespace Solretor.Desktop;

/// <summary>
/// Localizador que resolve a View de cada ViewModel a partir de pares registrados explicitamente. Quando falta
/// o par, exibe um texto indicando a tela não encontrada.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Each factory builds a new control on every call, so views are not reused between builds; a
    /// new screen needs its own entry here.
    /// </summary>
    private static readonly Dictionary<Type, Func<Control>> Views = new()
    {
        [typeof(ConnectionViewModel)] = () => new ConnectionView(),
        [typeof(LoginViewModel)] = () => new LoginView(),
        [typeof(SetupViewModel)] = () => new SetupView(),
        [typeof(ShellViewModel)] = () => new ShellView(),
        [typeof(FloorViewModel)] = () => new FloorView(),
        [typeof(SessionListViewModel)] = () => new SessionListView(),
        [typeof(SessionViewModel)] = () => new SessionView(),
        [typeof(DiagnosticsViewModel)] = () => new DiagnosticsView(),
        [typeof(ElsewhereViewModel)] = () => new ElsewhereView(),
        [typeof(LicenseViewModel)] = () => new LicenseView(),
        [typeof(BillViewModel)] = () => new BillView(),
        [typeof(CashViewModel)] = () => new CashView(),
        [typeof(ManagementViewModel)] = () => new ManagementView(),
        [typeof(DayViewViewModel)] = () => new DayView(),
        [typeof(FloorPlanViewModel)] = () => new FloorPlanView(),
        [typeof(FiscalViewModel)] = () => new FiscalView(),
        [typeof(MenuEditorViewModel)] = () => new MenuEditorView(),
        [typeof(PeopleViewModel)] = () => new PeopleView(),
        [typeof(StockViewModel)] = () => new StockView(),
        [typeof(UnitOperationViewModel)] = () => new UnitOperationView()
    };

    /// <summary>
    /// With a null param both the lookup and the name are skipped, leaving the fallback text with
    /// nothing after the colon.
    /// </summary>
    public Control Build(object? param) => param is not null && Views.TryGetValue(param.GetType(), out var factory)
        ? factory()
        : new TextBlock { Text = "Tela não encontrada: " + param?.GetType().Name };

    /// <summary>
    /// Matching the base type rather than the dictionary keys routes unregistered view models to
    /// the fallback text.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
