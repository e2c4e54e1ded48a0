/*
 * Sends a byte array to a named Windows printer as one spooler job. It opens the printer, starts a
 * document and a page, and writes every byte, then ends the page, ends the document and closes the
 * printer. The nested try/finally blocks undo only what was opened. A throw after OpenPrinter
 * still closes the handle, and a throw after StartDocPrinter still ends the document. Each
 * winspool failure becomes a PrinterUnavailableException carrying the Win32 error of the call that
 * failed.
 */
namespace Solretor.Printing;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Hands raw bytes to a Windows printer queue through winspool, bypassing the driver's
/// rendering (data type RAW), so ESC/POS commands reach the printer unchanged.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsSpooler
{
    public static void Send(string printerName, byte[] data)
    {
        // No handle exists when this fails, so it throws before entering the try block that would
        // close one.
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            throw Failure($"Não foi possível abrir a impressora \"{printerName}\" do Windows");
        }

        try
        {
            var document = new DocInfo { Name = "Solretor", DataType = "RAW" };
            if (StartDocPrinter(handle, 1, ref document) == 0)
            {
                throw Failure($"O spooler recusou o trabalho para \"{printerName}\"");
            }

            try
            {
                // The || chain stops at the first failure, so no write is attempted without a
                // page. A write the spooler accepts only in part (written smaller than
                // data.Length) also counts as a failure.
                if (!StartPagePrinter(handle)
                    || !WritePrinter(handle, data, data.Length, out var written)
                    || written != data.Length)
                {
                    throw Failure($"Falha ao enviar os dados para \"{printerName}\"");
                }

                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Must run right after the failing winspool call, because GetLastWin32Error reports the error
    /// saved by the most recent P/Invoke marked SetLastError.
    /// </summary>
    private static PrinterUnavailableException Failure(string what)
    {
        var error = new Win32Exception(Marshal.GetLastWin32Error());
        return new PrinterUnavailableException($"{what} ({error.Message}).", error);
    }

    /// <summary>
    /// Matches DOC_INFO_1, the level 1 passed to StartDocPrinter, with Unicode strings for the W
    /// entry points. A null OutputFile sends the job to the printer's port rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string Name;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);
}
