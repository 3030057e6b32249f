using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Read-only window that shows exactly what the assistant was asked and which
/// system message the answer was generated under, so a user can audit the
/// input behind any AI-generated output.
/// </summary>
public partial class PromptViewerWindow : Window
{
	/// <summary>
	/// Parameterless constructor is needed by the XAML loader and previewer.
	/// </summary>
	public PromptViewerWindow()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Null prompt becomes empty text; if the named box is not found, the window still opens but
	/// stays blank.
	/// </summary>
	public PromptViewerWindow(string prompt) : this()
	{
		if (this.FindControl<TextBox>("PromptBox") is { } box)
			box.Text = prompt ?? string.Empty;
	}

	private async void OnCopy(object? sender, RoutedEventArgs e)
	{
		try
		{
			// Clipboard is null when no platform clipboard is available, so Copy silently does
			// nothing then.
			if (Clipboard is { } clipboard && this.FindControl<TextBox>("PromptBox") is { } box)
				await clipboard.SetTextAsync(box.Text ?? string.Empty);
		}
		catch
		{
			// Ignore clipboard failures; the text stays readable in the box.
		}
	}

	private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
