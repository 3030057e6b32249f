/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class ToastHost : UserControl
{
    public ToastHost()
    {
        // Loads the XAML, so child controls exist only after this call.
        InitializeComponent();
    }
}
