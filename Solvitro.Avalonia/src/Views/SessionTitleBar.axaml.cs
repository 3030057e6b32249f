/*
 * A title bar control that starts rename editing for the session item bound to its rename button
 * when that button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solvitro.Avalonia.Behaviors;
using Solvitro.ViewModels;
using Avalonia.Interactivity;

namespace Solvitro.Avalonia.Views;

public partial class SessionTitleBar : UserControl
{
    public SessionTitleBar()
    {
        // Runs first so RenameButton exists before the handler attaches.
        InitializeComponent();
        RenameEditing.Attach(this);
        RenameButton.Click += (_, _) =>
        {
            // A click does nothing unless the button's data context is a SessionListItem.
            if (RenameButton.DataContext is SessionListItem item)
            {
                RenameEditing.Begin(item, this);
            }
        };
    }
}
