/*
 * Connects the command palette view to the palette on a MainViewModel DataContext. Arrow keys,
 * Enter and Escape in the text box move, run or close the selection. Tapping the list runs the
 * selection, and pressing the scrim closes the palette. Palette property changes refocus the box
 * or scroll the list.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class CommandPaletteView : UserControl
{
	// Removes the handler added for the previous view model's palette.
	private Action? _detach;

	public CommandPaletteView()
	{
		InitializeComponent();

		// A handler is attached to the palette on every DataContext change; _detach removes it on
		// the next one.
		DataContextChanged += (_, _) =>
		{
			_detach?.Invoke();
			_detach = null;
			if (DataContext is not MainViewModel vm) return;
			PropertyChangedEventHandler changed = (_, e) =>
			{
				if (e.PropertyName == nameof(CommandPaletteViewModel.IsOpen) && vm.Palette.IsOpen)
				{
					// Posting at Input priority runs focus and select-all after this
					// property-change handler returns, not inside it.
					Dispatcher.UIThread.Post(() => { PaletteBox.Focus(); PaletteBox.SelectAll(); }, DispatcherPriority.Input);
				}
				else if (e.PropertyName == nameof(CommandPaletteViewModel.Selected) && vm.Palette.Selected is { } p)
				{
					PaletteList.ScrollIntoView(p);
				}
			};
			vm.Palette.PropertyChanged += changed;
			// The lambda captures this vm, so the handler comes off the palette it was added to,
			// even after DataContext changes.
			_detach = () => vm.Palette.PropertyChanged -= changed;
		};

		PaletteBox.KeyDown += OnBoxKeyDown;
		PaletteList.Tapped += (_, _) => (DataContext as MainViewModel)?.Palette.RunSelected();
		Scrim.PointerPressed += (_, _) => (DataContext as MainViewModel)?.Palette.Close();
	}

	private void OnBoxKeyDown(object? sender, KeyEventArgs e)
	{
		if (DataContext is not MainViewModel vm) return;
		switch (e.Key)
		{
			case Key.Down:
				vm.Palette.MoveSelection(1);
				break;
			case Key.Up:
				vm.Palette.MoveSelection(-1);
				break;
			case Key.Enter:
				vm.Palette.RunSelected();
				break;
			case Key.Escape:
				vm.Palette.Close();
				break;
			default:
				// Other keys return before Handled is set, so typed characters still reach the
				// text box.
				return;
		}
		e.Handled = true;
	}
}
