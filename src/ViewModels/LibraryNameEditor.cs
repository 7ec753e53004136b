/*
 * Backs a library name box: each change to Text refreshes the validation Message and the Confirm
 * command's enabled state. Confirm hands the trimmed valid name to the confirm callback, and
 * Cancel calls the cancel callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoDriveViewer.Services;

namespace PhotoDriveViewer.ViewModels;

/// <summary>The name box for adding or renaming a library, checked as the user types.</summary>
public sealed partial class LibraryNameEditor : ObservableObject
{
    private readonly Action<string> _confirm;
    private readonly Action _cancel;

    public LibraryNameEditor(string initialText, Action<string> confirm, Action cancel)
    {
        _confirm = confirm;
        _cancel = cancel;
        // Sets the backing field rather than the property, so no change notifications fire during
        // construction.
        _text = initialText;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Message))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string _text;

    public string? Message => LibraryNameValidator.ValidateMessage(Text);

    private bool CanConfirm() => LibraryNameValidator.TrimmedValidName(Text) is not null;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Checks again because Execute can be called without CanExecute, and an invalid name then
        // does nothing.
        if (LibraryNameValidator.TrimmedValidName(Text) is { } name)
            _confirm(name);
    }

    [RelayCommand]
    private void Cancel() => _cancel();
}
