/*
 * Shows a clock on the login screen and steers keyboard focus between the login and password
 * boxes. The clock ticks every ten seconds only while the view is attached; detaching also stops
 * it and calls Detach on the view model. Focus moves to the password box after a recent-operator
 * click, a non-blank Login change made outside the login box, or a load with a prefilled login.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

public partial class LoginView : UserControl
{
    private static readonly global::System.Globalization.CultureInfo Br =
        global::System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly DispatcherTimer _clock;

    public LoginView()
    {
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        InitializeComponent();
        _clock.Tick += (_, _) => ShowTime();
        // Drawn once now so the clock is not blank until the first tick.
        ShowTime();

        AttachedToVisualTree += (_, _) => _clock.Start();
        DetachedFromVisualTree += (_, _) =>
        {
            _clock.Stop();
            (DataContext as LoginViewModel)?.Detach();
        };
        // Click bubbles up from any button inside RecentOperators, so one handler covers every
        // entry.
        RecentOperators.AddHandler(Button.ClickEvent,
            (_, _) => PasswordBox.Focus(), RoutingStrategies.Bubble);

        // Once a non-blank login is set (a recent operator picked or a login typed), focus moves to
        // the password box, so the next input goes into the password.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LoginViewModel loginModel)
            {
                loginModel.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(LoginViewModel.Login)
                        && !string.IsNullOrWhiteSpace(loginModel.Login)
                        && !LoginBox.IsFocused)
                        PasswordBox.Focus();
                };
            }
        };
    }

    private void ShowTime()
    {
        // Strips any periods the culture puts in abbreviated day and month names.
        ClockText.Text = global::System.DateTime.Now.ToString("HH:mm · ddd, dd MMM", Br).Replace(".", string.Empty);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (string.IsNullOrWhiteSpace(LoginBox.Text)) LoginBox.Focus();
        else PasswordBox.Focus();
    }
}
