using System.Text.Json;
using System.Text.Json.Serialization;
using Solvitro.Core.Audio;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Core.Persistence;

public sealed record PersistedSegment(
    string SpeakerId, string Text, DateTimeOffset StartTime, DateTimeOffset EndTime, float[] Embedding);

public sealed record PersistedAnswer(string Question, string Answer, string Title, DateTimeOffset At);

public sealed record PersistedSession(
    string Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    List<PersistedSpeaker> Speakers,
    List<PersistedSegment> Segments,
    AppMode? Mode = null,
    string? Notes = null,
    // Optional user-supplied context for the session; null means "no context".
    string? ConversationContext = null,
    // Display name of the prompt template active when the session ran.
    string? PromptTemplateName = null,
    // Notes split into separate columns. Notes above keeps its legacy
    // single-buffer meaning and is restored as AiNotes for older files.
    string? UserNotes = null,
    string? AiNotes = null,
    // Per-line expansions, stored separately from the note text.
    Dictionary<string, List<string>>? NoteExpansions = null,
    string? Gist = null,
    List<AudioClip>? AudioClips = null,
    // Absent in older files; loads as no answers.
    List<PersistedAnswer>? Answers = null);

/// <summary>
/// Saves and restores a named transcript session as atomic JSON. The live speaker
/// registry and transcript store stay the source of truth while recording; this is
/// just a snapshot you can write down and load back into them.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// One shared options instance is used for both save and load, so the enum converter applies in
    /// both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        // AppMode serializes as its name, not an opaque ordinal.
        Converters = { new JsonStringEnumConverter() },
    };

    public static PersistedSession Capture(SpeakerRegistry registry, TranscriptStore store,
        string id, string name, DateTimeOffset createdAt,
        AppMode mode = AppMode.Interview, string? conversationContext = null,
        string? promptTemplateName = null,
        string? gist = null, IReadOnlyList<AudioClip>? audioClips = null,
        IReadOnlyList<PersistedAnswer>? answers = null)
    {
        var speakers = new List<PersistedSpeaker>();
        foreach (var s in registry.Speakers)
            speakers.Add(new(s.Id, s.Name, s.IsMe, s.ColorHex, s.SegmentCount, s.Centroid, s.CentroidSampleCount, s.Locked));

        var segments = new List<PersistedSegment>();
        foreach (var seg in store.Segments)
            segments.Add(new(seg.SpeakerId, seg.Text, seg.StartTime, seg.EndTime, seg.Embedding));

        // Empty or whitespace-only values are written as null so the file omits meaningless fields
        // and the legacy-notes check on load stays reliable.
        return new PersistedSession(id, name, createdAt, DateTimeOffset.Now, speakers, segments, mode,
            string.IsNullOrEmpty(store.Notes) ? null : store.Notes,
            string.IsNullOrWhiteSpace(conversationContext) ? null : conversationContext,
            string.IsNullOrWhiteSpace(promptTemplateName) ? null : promptTemplateName,
            string.IsNullOrEmpty(store.UserNotes) ? null : store.UserNotes,
            string.IsNullOrEmpty(store.AiNotes) ? null : store.AiNotes,
            store.Expansions.Count == 0 ? null : new Dictionary<string, List<string>>(store.Expansions),
            string.IsNullOrWhiteSpace(gist) ? null : gist,
            audioClips is { Count: > 0 } ? [.. audioClips] : null,
            answers is { Count: > 0 } ? [.. answers] : null);
    }

    /// <summary>
    /// The default name uses local time, for example "Mar 4, 2:05 PM"; the id is a 32-character hex
    /// GUID without dashes.
    /// </summary>
    public static PersistedSession Capture(SpeakerRegistry registry, TranscriptStore store)
        => Capture(registry, store, Guid.NewGuid().ToString("N"),
            DateTimeOffset.Now.LocalDateTime.ToString("MMM d, h:mm tt"), DateTimeOffset.Now);

    /// <summary>
    /// Write <paramref name="session"/> to <paramref name="path"/> atomically,
    /// creating the parent folder if it doesn't exist yet.
    /// </summary>
    public static void Save(string path, PersistedSession session)
    {
        // The full path is resolved first so a bare file name still yields a parent directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        AtomicFile.Write(path, JsonSerializer.Serialize(session, Options));
    }

    public static void Save(string path, SpeakerRegistry registry, TranscriptStore store)
        => Save(path, Capture(registry, store));

    /// <summary>
    /// A JSON literal null deserializes to null and is reported as invalid data; malformed JSON
    /// throws from the serializer instead.
    /// </summary>
    public static PersistedSession Load(string path)
        => JsonSerializer.Deserialize<PersistedSession>(File.ReadAllText(path), Options)
           ?? throw new InvalidDataException("Session file was empty or invalid.");

    public static void Restore(PersistedSession session, SpeakerRegistry registry, TranscriptStore store)
    {
        // Both stores are cleared first so a restore replaces the live session instead of merging
        // into it; a session with null lists leaves them empty.
        registry.Clear();
        store.Clear();
        foreach (var s in session.Speakers ?? [])
            registry.Speakers.Add(new SpeakerProfile
            {
                Id = s.Id, Name = s.Name, IsMe = s.IsMe,
                // Normalize stored colours at the persistence boundary. See SpeakerColors.
                ColorHex = SpeakerColors.Normalize(s.ColorHex),
                SegmentCount = s.SegmentCount,
                Centroid = s.Centroid, CentroidSampleCount = s.CentroidSampleCount, Locked = s.Locked,
            });
        // Restored segments are marked resolved so they are not sent for speaker reassignment
        // again.
        foreach (var seg in session.Segments ?? [])
            store.Segments.Add(new TranscriptSegment
            {
                SpeakerId = seg.SpeakerId, Text = seg.Text,
                StartTime = seg.StartTime, EndTime = seg.EndTime, Embedding = seg.Embedding,
                SpeakerResolved = true // saved from the live UI — already the user's corrected data
            });
        // New sessions write into UserNotes/AiNotes; old files only have the single
        // Notes field, which is restored as the AI notes column.
        bool splitFormat = session.UserNotes != null || session.AiNotes != null;
        // Only when neither split field was written does the legacy Notes value become the AI
        // notes; a file with UserNotes set but AiNotes null restores AI notes as null, not Notes.
        store.RestoreNotes(session.UserNotes, splitFormat ? session.AiNotes : session.Notes,
            session.NoteExpansions);
    }
}
