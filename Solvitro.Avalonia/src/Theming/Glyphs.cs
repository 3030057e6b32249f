/*
 * Holds one-character strings, each a codepoint in the Unicode private-use area that only draws as
 * an icon in a font that defines it, and maps each AppMode to one of them. Callers use the
 * constants directly as text; the mode mapping falls back to Notepad for any mode it does not
 * list.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Theming;

/// <summary>
/// Icon-font codepoints for the app's glyphs, and the glyph for each mode.
/// </summary>
public static class Glyphs
{
    /// <summary>
    /// Every constant below is a single UTF-16 character, so it can be set wherever a string of
    /// text is accepted.
    /// </summary>
    public const string Home = "\uEA32";
    public const string Settings = "\uF00F";

    public const string Close = "\uE6D3";
    public const string Delete = "\uE66D";
    public const string ChevronLeft = "\uE48C";
    public const string ChevronRight = "\uE48E";
    public const string ChevronDown = "\uE488";
    public const string Add = "\uE00D";
    public const string Search = "\uEFD7";
    public const string Copy = "\uE5D7";
    public const string Download = "\uE0DD";
    public const string Refresh = "\uE171";
    public const string Key = "\uEAA7";
    /// <summary>
    /// For also returns Mic for Dictation, so changing this value changes that mode's glyph too.
    /// </summary>
    public const string Mic = "\uEC40";
    public const string Speaker = "\uF109";
    public const string Record = "\uEF3C";
    public const string Play = "\uEE8C";
    public const string Stop = "\uF188";

    /// <summary>The window stays out of screen captures.</summary>
    public const string HideFromShare = "\uE889";

    /// <summary>Collapses the side pane.</summary>
    public const string Compact = "\uE11D";
    /// <summary>
    /// Expand is the counterpart of Compact above.
    /// </summary>
    public const string Expand = "\uE117";
    public const string Pin = "\uEE75";

    public const string Star = "\uF15D";
    public const string Sparkle = "\uF0F7";

    /// <summary>
    /// Notepad is both the MeetingNotes glyph and the fallback for unlisted modes; Presenter and
    /// PersonChat serve Lecture and Interview.
    /// </summary>
    public const string Notepad = "\uECCE";
    public const string Send = "\uEFF7";
    public const string Presenter = "\uEED1";
    public const string PersonChat = "\uEDD1";

    public const string Lightbulb = "\uEB3A";
    public const string Broom = "\uE2EA";
    public const string People = "\uED75";
    public const string Receipt = "\uEF2D";
    public const string Edit = "\uE837";
    public const string QuestionCircle = "\uEF07";
    public const string NoteEdit = "\uECB4";
    public const string DataBar = "\uE621";
    public const string History = "\uEA2E";

    public const string Pause = "\uED5A";

    /// <summary>The glyph shown for each mode.</summary>
    public static string For(AppMode mode) => mode switch
    {
        AppMode.Interview => PersonChat,
        AppMode.MeetingNotes => Notepad,
        AppMode.Lecture => Presenter,
        AppMode.Dictation => Mic,
        _ => Notepad,
    };
}
