/*
 * A plain Button subclass that adds no members of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;

namespace Solvitro.Avalonia.Theming;

public class CaptionButton : Button
{
}
