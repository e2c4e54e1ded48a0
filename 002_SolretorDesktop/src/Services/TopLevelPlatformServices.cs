using System.IO;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace Solretor.Desktop.Services;

/// <summary>The clipboard, seen from a view model.</summary>
public interface IClipboardService
{
    Task SetTextAsync(string? text);
}

/// <summary>A file-type choice of a file picker, e.g. <c>new("Texto", ["*.txt"])</c>.</summary>
public sealed record FileTypeFilter(string Name, IReadOnlyList<string> Patterns);

/// <summary>
/// The operator's file pickers, seen from a view model. Every method returns null when the
/// operator cancels; the save methods return the path written.
/// </summary>
public interface IFileDialogService
{
    Task<string?> OpenTextFileAsync(string title, FileTypeFilter filter);

    Task<string?> SaveTextFileAsync(string title, string suggestedName, FileTypeFilter filter, string text);

    Task<byte[]?> OpenBinaryFileAsync(string title, FileTypeFilter filter);

    Task<string?> SaveBinaryFileAsync(string title, string suggestedName, FileTypeFilter filter, byte[] content);
}

/// <summary>
/// Clipboard and file pickers of the main window. The services are created before the window,
/// so they do nothing until <see cref="Attach"/> hands them their window.
/// </summary>
public sealed class TopLevelPlatformServices : IClipboardService, IFileDialogService
{
    private TopLevel? _top;

    public void Attach(Window window) => _top = window;

    public async Task SetTextAsync(string? text)
    {
        if (_top?.Clipboard is not IClipboard clipboard)
        {
            return;
        }

        await clipboard.SetTextAsync(text ?? string.Empty);
    }

    public async Task<string?> OpenTextFileAsync(string title, FileTypeFilter filter)
    {
        var file = await PickOpenAsync(title, filter);
        if (file is null)
        {
            return null;
        }

        await using var stream = await file.OpenReadAsync();
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }

    public async Task<byte[]?> OpenBinaryFileAsync(string title, FileTypeFilter filter)
    {
        var file = await PickOpenAsync(title, filter);
        if (file is null)
        {
            return null;
        }

        await using var stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public async Task<string?> SaveTextFileAsync(string title, string suggestedName, FileTypeFilter filter, string text)
    {
        var file = await PickSaveAsync(title, suggestedName, filter);
        if (file is null)
        {
            return null;
        }

        await using (var stream = await file.OpenWriteAsync())
        await using (var writer = new StreamWriter(stream))
        {
            await writer.WriteAsync(text);
        }

        return PathOf(file);
    }

    public async Task<string?> SaveBinaryFileAsync(string title, string suggestedName, FileTypeFilter filter, byte[] content)
    {
        var file = await PickSaveAsync(title, suggestedName, filter);
        if (file is null)
        {
            return null;
        }

        await using (var stream = await file.OpenWriteAsync())
        {
            await stream.WriteAsync(content);
        }

        return PathOf(file);
    }

    private async Task<IStorageFile?> PickOpenAsync(string title, FileTypeFilter filter)
    {
        if (_top?.StorageProvider is not { CanOpen: true } storage)
        {
            return null;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [ToPicker(filter), FilePickerFileTypes.All],
        });
        return files.Count > 0 ? files[0] : null;
    }

    private async Task<IStorageFile?> PickSaveAsync(string title, string suggestedName, FileTypeFilter filter)
    {
        if (_top?.StorageProvider is not { CanSave: true } storage)
        {
            return null;
        }

        // The extension of the first pattern ("*.txt" → "txt") is added when the operator types a
        // bare name.
        var extension = filter.Patterns.Select(p => p.TrimStart('*', '.')).FirstOrDefault(p => p.Length > 0);
        return await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            ShowOverwritePrompt = true,
            FileTypeChoices = [ToPicker(filter)],
        });
    }

    private static FilePickerFileType ToPicker(FileTypeFilter filter) => new(filter.Name)
    {
        Patterns = filter.Patterns,
    };

    /// <summary>The local path when the file has one; otherwise the name the picker reports.</summary>
    private static string PathOf(IStorageFile file) => file.TryGetLocalPath() ?? file.Name;
}
