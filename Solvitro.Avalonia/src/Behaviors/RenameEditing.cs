/*
 * Lets the user rename session list items in place, for any control tree below the root passed to
 * Attach. Double-tap or F2 on a list row or on an element with the sessionTitle class starts
 * renaming. In a rename text box, Enter commits, Escape cancels and losing focus commits. Begin
 * switches the item into rename mode, then focuses and selects the matching text box once the tree
 * has updated.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Behaviors;

public static class RenameEditing
{
    public static void Attach(Control root)
    {
        root.AddHandler(InputElement.DoubleTappedEvent, (_, e) =>
        {
            if (e.Source is not Visual source) return;
            if (ItemAt(source) is ({ IsRenaming: false } item, var host))
            {
                // A double-tap that lands inside a button is left to that button, so it does not
                // also start a rename.
                if (source.FindAncestorOfType<Button>() is not null) return;
                Begin(item, host);
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        // Tunnel routing lets the root see Enter and Escape before the focused text box does.
        root.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Source is not Visual source) return;
            if (source is TextBox b && b.Classes.Contains("rename")
                && b.DataContext is SessionListItem active)
            {
                if (e.Key == Key.Enter)
                {
                    active.CommitRename(); e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    active.CancelRename(); e.Handled = true;
                }
                // Any other key typed in the rename box, F2 included, is left to the box for text
                // editing.
                return;
            }

            if (e.Key == Key.F2 && ItemAt(source) is ({ IsRenaming: false } item, var host))
            {
                Begin(item, host);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, false);

        root.AddHandler(InputElement.LostFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox b && b.Classes.Contains("rename")
                && b.DataContext is SessionListItem item)
                item.CommitRename();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    public static void Begin(SessionListItem item, Control host)
    {
        item.BeginRename();
        // The rename box is searched for after layout, at Loaded priority; if none matches the
        // item, no focus moves.
        Dispatcher.UIThread.Post(() =>
        {
            var box = host.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(b => b.Classes.Contains("rename") && ReferenceEquals(b.DataContext, item));
            if (box is null) return;
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    static (SessionListItem Item, Control Host)? ItemAt(Visual? source)
    {
        // Walks up from the event source, so the nearest row or title element that carries a
        // SessionListItem wins.
        for (var current = source; current is not null; current = current.GetVisualParent())
            if (current is Control host && host.DataContext is SessionListItem item
                && (host is ListBoxItem || host.Classes.Contains("sessionTitle")))
                return (item, host);
        return null;
    }
}
