using System.Text;

namespace Solvitro.Core.Persistence;

/// <summary>Builds the Windows <c>HTML Format</c> clipboard payload ("CF_HTML") — a small ASCII
/// header with byte offsets into a UTF-8 HTML document — so rich-paste targets (Google Docs,
/// Word, Notion) can find <see cref="DataFormats.Html"/> instead of falling back to plain text.
/// Offsets must be byte offsets into the encoded payload, not UTF-16 character offsets.</summary>
public static class ClipboardHtml
{
    private const string HeaderTemplate =
        "Version:0.9\r\n" +
        "StartHTML:{0:D10}\r\n" +
        "EndHTML:{1:D10}\r\n" +
        "StartFragment:{2:D10}\r\n" +
        "EndFragment:{3:D10}\r\n";
    private const string Prefix =
        "<html><head><meta charset=\"utf-8\"></head><body>\r\n<!--StartFragment-->";
    private const string Suffix = "<!--EndFragment-->\r\n</body></html>";

    /// <summary><paramref name="fragment"/> is expected to already be entity-safe HTML.</summary>
    public static string ToCfHtml(string fragment)
    {
        // The header length is fixed because every offset is padded to ten digits, so formatting
        // it with zeros gives the real byte count before the real offsets are known.
        int headerBytes = Encoding.UTF8.GetByteCount(
            string.Format(HeaderTemplate, 0, 0, 0, 0));
        int startHtml = headerBytes;
        int startFragment = startHtml + Encoding.UTF8.GetByteCount(Prefix);
        // A fragment with non-ASCII text is longer in bytes than in characters, for example "é"
        // adds 2 bytes, so every offset is counted in UTF-8.
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(Suffix);
        return string.Format(HeaderTemplate, startHtml, endHtml, startFragment, endFragment)
               + Prefix + fragment + Suffix;
    }
}
