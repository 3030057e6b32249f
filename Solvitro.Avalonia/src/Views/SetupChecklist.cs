/*
 * Avalonia user control whose constructor only initializes its generated component.
 */
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class SetupChecklist : UserControl
{
	public SetupChecklist()
	{
		InitializeComponent(true);
	}
}
