/*
 * Loads the sidebar's XAML layout, then attaches RenameEditing to it.
 */
using Solvitro.Avalonia.Behaviors;
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class SessionsSidebar : UserControl
{
    public SessionsSidebar()
    {
        InitializeComponent();
        // Attached after InitializeComponent, once the XAML-built child controls exist.
        RenameEditing.Attach(this);
    }
}
