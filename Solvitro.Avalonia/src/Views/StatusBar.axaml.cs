/*
 * Defines a status bar user control whose constructor loads its markup-declared content.
 */
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class StatusBar : UserControl
{
    public StatusBar() => InitializeComponent(true);
}
