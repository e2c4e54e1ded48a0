using Avalonia;
using Avalonia.Fonts.Inter;
using Avalonia.Media;
using System;

namespace Solretor.Desktop;

internal static class Program
{
    /// <summary>
    /// Single-threaded apartment is required on Windows for clipboard and other COM-based UI
    /// features.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// IBM Plex Sans is the default family and Inter is registered as a fallback, so both font
    /// resources must stay embedded.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new FontManagerOptions
        {
            // Fonte própria da marca (IBM Plex Sans), embutida no executável. A Inter fica como reserva para
            // qualquer caractere ausente, garantindo que nenhum texto apareça com glifo em branco.
            // A lista é tentada em ordem: onde a IBM Plex não está embutida, a Inter é a fonte padrão.
            DefaultFamilyName = "avares://Solretor.Desktop/Assets/fonts#IBM Plex Sans, fonts:Inter#Inter",
            FontFallbacks = [new FontFallback { FontFamily = new FontFamily("fonts:Inter#Inter") }]
        })
        .LogToTrace();
}
