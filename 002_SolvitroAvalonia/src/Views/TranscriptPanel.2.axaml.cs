using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Transcript card; its layout lives in the sibling <c>TranscriptPanel.axaml</c>.
/// </summary>
public partial class TranscriptPanel : UserControl
{
}
