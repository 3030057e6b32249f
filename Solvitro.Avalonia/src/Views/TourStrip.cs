using Avalonia;
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

/// <summary>The coach-mark strip shown while a tour is running: step counter,
/// title/body and the continue / end controls.</summary>
public partial class TourStrip : UserControl
{
    public TourStrip()
    {
        // Loads the compiled TourStrip.axaml layout; the bindings there expect a
        // MainViewModel.
        InitializeComponent();
    }
}
