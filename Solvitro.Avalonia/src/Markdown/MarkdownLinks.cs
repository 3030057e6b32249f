using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Solvitro.Core.Llm;

namespace Solvitro.Avalonia.Markdown;

/// <summary>
/// One link along the underlying text - <see cref="Start"/> inclusive, <see cref="End"/>
/// exclusive - where <see cref="Url"/> is http(s), mailto, or an <c>solvitro:</c> citation.
/// </summary>
public readonly record struct MarkdownLinkSpan(int Start, int End, string Url);

/// <summary>
/// Clickable links inside a <see cref="SelectableTextBlock"/>, hit-tested against the
/// block's own text layout.
/// </summary>
public static class MarkdownLinks
{
    // The hand cursor, once: a link block would otherwise allocate one per bubble.
    private static Cursor? _handCursor;

    /// <summary>
    /// Registered on SelectableTextBlock only. An unset value reads as null, which UrlAt treats as
    /// a block with no links.
    /// </summary>
    public static readonly AttachedProperty<IReadOnlyList<MarkdownLinkSpan>> LinksProperty =
        AvaloniaProperty.RegisterAttached<SelectableTextBlock, IReadOnlyList<MarkdownLinkSpan>>(
            "Links", typeof(MarkdownLinks));

    public static IReadOnlyList<MarkdownLinkSpan> GetLinks(SelectableTextBlock block)
        => block.GetValue(LinksProperty);

    public static void SetLinks(SelectableTextBlock block, IReadOnlyList<MarkdownLinkSpan> value)
        => block.SetValue(LinksProperty, value);

    /// <summary>
    /// Wires link clicks for one whole block. The cursor is only ever touched on a change.
    /// </summary>
    public static void Attach(SelectableTextBlock block, IReadOnlyList<MarkdownLinkSpan> links)
    {
        SetLinks(block, links);

        // Readers find links by where the pointer moves, same as any browser; away from a
        // link the block's own cursor comes back.
        block.PointerMoved += (_, e) =>
        {
            // Null hands the cursor back to the block's own or inherited one. The hand cursor is
            // created once and shared.
            var cursor = UrlAt(block, e.GetPosition(block)) is not null
                ? _handCursor ??= new Cursor(StandardCursorType.Hand)
                : null;
            // Assigning only on a change keeps pointer moves within one state from re-setting the
            // property. Off a link the hand is cleared rather than replaced by a local null, which
            // would hide the block's themed cursor.
            if (cursor is null)
            {
                if (ReferenceEquals(block.Cursor, _handCursor)) block.ClearValue(InputElement.CursorProperty);
            }
            else if (!ReferenceEquals(block.Cursor, cursor)) block.Cursor = cursor;
        };

        block.PointerReleased += (_, e) =>
        {
            // Only left clicks open links, so other buttons keep their usual behaviour.
            if (e.InitialPressMouseButton != MouseButton.Left) return;

            // The release that ends a drag-selection over a link is not a click.
            if (block.SelectionStart != block.SelectionEnd) return;

            if (UrlAt(block, e.GetPosition(block)) is not { } url) return;

            // Marked handled only when a link is hit, so other releases still reach the block.
            e.Handled = true;
            Open(block, url);
        };
    }

    /// <summary>
    /// The URL under <paramref name="point"/>, or <c>null</c> for one inside no link. Glyph
    /// bounds, not the run it belongs to: a link reads only across its own ink.
    /// </summary>
    public static string? UrlAt(SelectableTextBlock block, Point point)
    {
        var links = GetLinks(block);
        if (links is not { Count: > 0 }) return null;

        // Hit-testing runs in the layout's own origin, inside the padding.
        var pad = block.Padding;
        // With padding 8,4 and the pointer at 20,10, the layout point is 12,6.
        var p = new Point(point.X - pad.Left, point.Y - pad.Top);

        // Points in the padding hit no text.
        if (p.X < 0 || p.Y < 0) return null;

        var layout = block.TextLayout;
        var hit = layout.HitTestPoint(in p);
        // The index of the character under the pointer, checked against the link spans below.
        int characterIndex = hit.CharacterHit.FirstCharacterIndex;

        // Past the end of the text, HitTestPoint names the nearest char: a pointer beside or
        // below the text would otherwise read as a link there.
        if (!layout.HitTestTextPosition(characterIndex).Contains(p)) return null;

        for (int i = 0; i < links.Count; i++)
        {
            var link = links[i];
            // The first matching span wins if spans overlap.
            if (characterIndex >= link.Start && characterIndex < link.End) return link.Url;
        }
        return null;
    }

    private static void Open(Visual anchor, string url)
    {
        // A citation raises a routed event for whatever shows the conversation to handle.
        if (Citations.TryParseLink(url, out var messageId))
        {
            // Raised from the block so the event can bubble up to the conversation view. An anchor
            // that is not Interactive drops the citation.
            if (anchor is Interactive routed)
                routed.RaiseEvent(new CitationRequestedEventArgs(messageId));
            return;
        }

        // A relative or malformed URL does nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;

        // A model's output is no more trustworthy than its sources: file:// and anything
        // executable are cut before they ever reach the OS.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
            return;

        // Called, not awaited: the launch is fire and forget and handles its own failures.
        var launcher = TopLevel.GetTopLevel(anchor)?.Launcher;
        // A block that is not in any top level has no launcher, so the click is ignored.
        if (launcher != null) _ = LaunchAsync(launcher, uri);
    }

    // The launcher's failures - no handler registered for the scheme, a refusal - are ignored.
    private static async Task LaunchAsync(global::Avalonia.Platform.Storage.ILauncher launcher, Uri uri)
    {
        try
        {
            // Nothing after the await needs the UI thread.
            await launcher.LaunchUriAsync(uri).ConfigureAwait(false);
        }
        catch
        {
            // A failed launch leaves nothing to do.
        }
    }

}
