using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// A yes/no question: <c>ShowDialog&lt;bool&gt;</c> gives true only when the confirm button is
/// pressed; Cancel, Esc or closing the window give false.
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirmLabel)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmLabel;
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
