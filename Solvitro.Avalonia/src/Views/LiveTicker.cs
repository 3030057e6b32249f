using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Shapes;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class LiveTicker : UserControl
{
    public LiveTicker()
    {
        InitializeComponent();
    }
}
