namespace Solvitro.Core.Models;

/// <summary>
/// One rule, everywhere a segment's speaker is rendered: a resolved name, the
/// reserved "Me" for the user, or the reserved "Unknown" for a segment that was
/// never attributed — including one whose speaker record is missing. Headers,
/// SRT subtitles and participant summaries all show the same text for the same
/// audio because they all go through here.
/// </summary>
public static class SpeakerLabel
{
    public const string Me = "Me";
    public const string Unknown = "Unknown";

    /// <summary>
    /// Index the speaker records once for a pass over many segments.
    /// </summary>
    public static Dictionary<string, SpeakerProfile> Index(IReadOnlyList<SpeakerProfile> speakers)
    {
        // Sized to the speaker count up front so the index never has to grow while filling.
        var byId = new Dictionary<string, SpeakerProfile>(speakers.Count);
        foreach (var speaker in speakers)
        {
            // Indexer assignment rather than Add: a duplicate Id keeps the last record instead of
            // throwing.
            byId[speaker.Id] = speaker;
        }

        return byId;
    }

    /// <summary>
    /// The full transcript's label: a name, "Me" for the user, or "Unknown" for
    /// a segment that was never attributed or whose record is missing.
    /// </summary>
    public static string For(
        TranscriptSegment segment,
        IReadOnlyDictionary<string, SpeakerProfile> byId)
    {
        // A null id and an id with no record both fall through to the same reserved label, so a
        // deleted speaker reads exactly like an unattributed segment.
        if (segment.SpeakerId == null || !byId.TryGetValue(segment.SpeakerId, out var speaker))
        {
            return Unknown;
        }

        return speaker.IsMe ? Me : speaker.Name;
    }

    /// <summary>
    /// Only Transcription has the two-way "Me / others" setting; the live notes
    /// view always wants real names. Centralised so the live screens and the
    /// transcript don't each re-decide it.
    /// </summary>
    public static string? For(
        TranscriptSegment segment,
        IReadOnlyDictionary<string, SpeakerProfile> byId,
        SpeakerLabelStyle style,
        string othersLabel)
    {
        // MeVsOthers gives a missing or unattributed speaker the others label, not "Unknown"; only
        // the full style tells them apart.
        return style switch
        {
            SpeakerLabelStyle.None => null,
            SpeakerLabelStyle.MeVsOthers =>
                segment.SpeakerId != null
                    && byId.TryGetValue(segment.SpeakerId, out var speaker)
                    && speaker.IsMe
                        ? Me
                        : othersLabel,
            _ => For(segment, byId),
        };
    }
}
