using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class TranscriptPanel : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; all behaviour comes from the bound TranscriptLineItem and
    /// its Owner commands.
    /// </summary>
    public TranscriptPanel() => InitializeComponent();
}
