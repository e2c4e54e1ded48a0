using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

/// <summary>
/// Moldura do produto: logótipo, estado do servidor, sessão e navegação
/// principal na vertical à esquerda; cabeçalho, serviços, relógio e
/// accionadores no topo; área da página por baixo.
/// O cabeçalho e os botões de ação de cada página são colocados nas suas
/// zonas reservadas por ShellChrome.Header / ShellChrome.Actions.
/// </summary>
public partial class ShellView : UserControl
{
    private ShellViewModel? _shell;

    // Relógio de 10 s — precisão suficiente para hora:minuto.
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(10) };

    public ShellView()
    {
        InitializeComponent();

        _clock.Tick += (_, _) => ShowTime();
        // Shows the time at once instead of leaving the clock blank for the first 10 seconds.
        ShowTime();

        DataContextChanged += OnDataContextChanged;
        // The clock runs only while the view is on screen.
        AttachedToVisualTree += (_, _) => _clock.Start();
        DetachedFromVisualTree += (_, _) => _clock.Stop();

        // Ao activar um accionador da moldura, o foco volta à página —
        // caso contrário a página mantinha o foco e as teclas de navegação
        // perdiam o efeito.
        HeaderHost.AddHandler(Button.ClickEvent, ReturnFocusToPage, RoutingStrategies.Bubble);
        ActionsHost.AddHandler(Button.ClickEvent, ReturnFocusToPage, RoutingStrategies.Bubble);
    }

    private void ReturnFocusToPage(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no page is shown or the content is not a control.
        if (PageHost.Content is Control page)
            page.Focus();
    }

    private void ShowTime()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm");
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from the old view model before switching, otherwise it would keep calling
        // ShowPage on this view.
        if (_shell is not null)
            _shell.PropertyChanged -= OnShellPropertyChanged;

        _shell = DataContext as ShellViewModel;

        if (_shell is not null)
            _shell.PropertyChanged += OnShellPropertyChanged;

        ShowPage();
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.CurrentPage))
            ShowPage();
    }

    /// <summary>
    /// Mostra a página actual, promovendo o seu cabeçalho e os seus
    /// accionadores para as zonas reservadas da moldura.
    /// </summary>
    private void ShowPage()
    {
        // Both hosts are cleared first so a page without its own header or actions never shows the
        // previous page's ones.
        HeaderHost.Content = null;
        ActionsHost.Content = null;

        var page = _shell?.CurrentPage;

        // A new view is built on every page change, so header and actions attached to it are fresh
        // controls each time, never shared with a previous page.
        Control? view = page is null ? null : new ViewLocator().Build(page);

        if (view is not null)
            view.DataContext = page;

        PageHost.Content = view;

        if (view is null)
            return;

        // Header and actions take the page as their DataContext because, once moved into the frame
        // hosts, they would otherwise inherit the ShellViewModel.
        if (ShellChrome.GetHeader(view) is { } header)
        {
            header.DataContext = page;
            HeaderHost.Content = header;
        }

        if (ShellChrome.GetActions(view) is { } actions)
        {
            actions.DataContext = page;
            ActionsHost.Content = actions;
        }
    }
}
