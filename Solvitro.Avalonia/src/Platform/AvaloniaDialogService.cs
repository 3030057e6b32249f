/*
 * Shows modal dialogs for the view models over the desktop main window: a confirmation and a
 * save-file picker. Each returns false or null when no main window exists.
 */
using Avalonia.Platform.Storage;
using Solvitro.ViewModels.Platform;
using Solvitro.Avalonia.Views;

namespace Solvitro.Avalonia.Platform;

internal sealed class AvaloniaDialogService : IDialogService
{
    public async Task<bool> ConfirmAsync(string title, string message)
    {
        var owner = AppWindows.Main;
        if (owner is null)
        {
            return false;
        }

        // The confirm button is always labelled Delete, whatever title and message are passed, and
        // the dialog's bool result is returned as is.
        return await new ConfirmDialog(title, message, "Delete").ShowDialog<bool>(owner);
    }

    /// <summary>The save picker; null when there is no window, saving is
    /// not supported, or the user cancels.</summary>
    public async Task<string?> PickSaveFileAsync(string title, string suggestedFileName,
        IReadOnlyList<FileTypeChoice> fileTypes)
    {
        var storage = AppWindows.Main?.StorageProvider;
        if (storage is null || !storage.CanSave)
        {
            return null;
        }

        // The first file type's first extension becomes the default, and each extension gets a
        // glob pattern, so "md" becomes "*.md".
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = fileTypes.FirstOrDefault()?.Extensions.FirstOrDefault(),
            ShowOverwritePrompt = true,
            FileTypeChoices = fileTypes
                .Select(type => new FilePickerFileType(type.Name)
                {
                    Patterns = type.Extensions.Select(extension => "*." + extension).ToList(),
                })
                .ToList(),
        });
        return file?.TryGetLocalPath();
    }
}
