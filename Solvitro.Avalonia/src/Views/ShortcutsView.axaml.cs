/*
 * Closes the shortcuts overlay when its scrim is pressed by clearing IsShortcutsOpen on the
 * MainViewModel data context.
 */
using Avalonia.Controls;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class ShortcutsView : UserControl
{
    public ShortcutsView()
    {
        InitializeComponent();

        // Subscribed after InitializeComponent, which sets up the named Scrim element; presses
        // without a MainViewModel context are ignored.
        Scrim.PointerPressed += (_, _) =>
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.IsShortcutsOpen = false;
            }
        };
    }
}
