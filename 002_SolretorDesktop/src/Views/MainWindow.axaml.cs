using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    public MainWindow()
    {
        // The view model is read on every scan, not captured here, so a DataContext assigned after
        // construction still applies; a null Shell ignores the scan.
        InitializeComponent();

        // Barcode scanner integration: listens on the window and routes
        // scanned order numbers to the shell, only while barcode scanning
        // is enabled there.
        BarcodeCapture.Attach(this, enabled: () =>
            (DataContext as MainWindowViewModel)?.Shell?.BarcodeScannerEnabled == true,
            number => (DataContext as MainWindowViewModel)?.Shell?.OnComandaScannedAsync(number));
    }
}
