/*
 * User control whose constructor builds its content through the partial class's
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class LiveTicker : UserControl
{
    public LiveTicker()
    {
        InitializeComponent();
    }
}
