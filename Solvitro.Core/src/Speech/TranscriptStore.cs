using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

/// <summary>Holds the running transcript and merges same-speaker segments that are close in time.</summary>
public sealed class TranscriptStore
{
    public ObservableCollection<TranscriptSegment> Segments { get; } = new();

    /// <summary>The manual notes, as last set by the UI (mirrors the notes editor's text).</summary>
    private string _userNotes = string.Empty;

    /// <summary>The AI's timestamped digest (untimed lines), as last set by a generation.</summary>
    private string _aiNotes = string.Empty;

    /// <summary>The AI's <c>@expand</c> sidecars, keyed by digest line.</summary>
    private Dictionary<string, List<string>> _expansions = new();

    /// <summary>The composed body — manual notes, then "AI Notes" plus the digest's expanded lines.</summary>
    private string _notes = string.Empty;

    /// <summary>Raised after the composed body is recomposed (UserNotes, SetAiNotes, RestoreNotes, Clear).</summary>
    public event EventHandler? NotesChanged;

    /// <summary>Replaces the AI's part of the notes; <c>expansions</c> replaces the sidecars when passed.</summary>
    public void SetAiNotes(string body, Dictionary<string, List<string>>? expansions = null)
    {
        var value = body ?? string.Empty;
        bool changed = value != _aiNotes;
        // Sidecars are replaced only when passed and different; passing null leaves the current
        // ones.
        if (expansions != null && !NotesExpansions.Same(expansions, _expansions))
        {
            _expansions = expansions;
            changed = true;
        }
        _aiNotes = value;
        if (changed) Recompose();
    }

    /// <summary>Re-seeds both parts and the sidecars from a persisted body (session load).</summary>
    public void RestoreNotes(string? userNotes, string? aiNotes, Dictionary<string, List<string>>? expansions)
    {
        var user = userNotes ?? string.Empty;
        var ai = aiNotes ?? string.Empty;
        var map = expansions ?? new Dictionary<string, List<string>>();
        // Nothing changes and no NotesChanged is raised when all three parts already match.
        if (user == _userNotes && ai == _aiNotes && NotesExpansions.Same(map, _expansions)) return;
        _userNotes = user;
        _aiNotes = ai;
        _expansions = map;
        Recompose();
    }

    private void Recompose()
    {
        _notes = NotesComposer.Compose(_userNotes, _aiNotes, _expansions);
        NotesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The composed notes body, passed verbatim to every generation mode.</summary>
    public string Notes => _notes;

    /// <summary>The manual notes; setting them recomposes the body when they change.</summary>
    public string UserNotes
    {
        get => _userNotes;
        set
        {
            var text = value ?? string.Empty;
            if (text == _userNotes) return;
            _userNotes = text;
            Recompose();
        }
    }

    /// <summary>The AI's part of the notes.</summary>
    public string AiNotes => _aiNotes;

    /// <summary>The AI's sidecars, keyed by digest line.</summary>
    public IReadOnlyDictionary<string, List<string>> Expansions => _expansions;

    public TranscriptSegment AppendOrMerge(SpeakerProfile speaker, FinalizedUtterance utterance, float[]? embedding, double mergeGapSeconds)
    {
        // Only the most recent segment can take a merge, and only for the same speaker within the
        // gap; BreakMergeChain and Clear force a new segment.
        if (_last != null && _last.SpeakerId == speaker.Id)
        {
            var gap = (utterance.StartTime - _last.EndTime).TotalSeconds;
            if (gap <= mergeGapSeconds)
            {
                // Join with a space, repairing the seam between the two fragments.
                _last.Text = string.IsNullOrEmpty(_last.Text)
                    ? utterance.Text
                    : TranscriptText.JoinContinuation(_last.Text, utterance.Text);
                _last.EndTime = utterance.EndTime;
                // The merged embedding is a plain element-wise mean of old and new, so each later
                // merge weighs the newest utterance by half.
                _last.Embedding = Average(_last.Embedding, embedding);
                return _last;
            }
        }

        var segment = new TranscriptSegment
        {
            SpeakerId = speaker.Id,
            Text = utterance.Text,
            StartTime = utterance.StartTime,
            EndTime = utterance.EndTime,
            Embedding = embedding,
            SpeakerResolved = true
        };
        Segments.Add(segment);
        speaker.SegmentCount++;
        _last = segment;
        // Trimming runs only when a segment is added, since merges do not change the count.
        TrimEmbeddings();
        return segment;
    }

    private TranscriptSegment? _last;  // the segment a new append may merge into

    // Retention: only the newest this-many segments keep their embeddings. 0 disables trimming.
    public int EmbeddingRetention { get; set; } = 0;

    public void TrimEmbeddings()
    {
        if (EmbeddingRetention <= 0) return;
        // Walk back from the newest segment outside the retained range; once one is already
        // null, everything older was trimmed before.
        for (int i = Segments.Count - EmbeddingRetention - 1; i >= 0; i--)
        {
            // Stopping at the first null relies on trimming always going from newer to older, so
            // older entries are already null.
            if (Segments[i].Embedding == null) break;
            Segments[i].Embedding = null;
        }
    }

    /// <summary>Forget the buffered last segment so the next utterance starts a fresh block.</summary>
    public void BreakMergeChain() => _last = null;

    public void Clear()
    {
        Segments.Clear();
        _last = null;
        // Clear also resets the notes through RestoreNotes, raising NotesChanged if any part was
        // set.
        RestoreNotes(null, null, null);
    }

    private static float[]? Average(float[]? a, float[]? b)
    {
        // When the new embedding is missing the old one stays; when the old one is missing or its
        // length differs, the result is a copy of the new one.
        if (b == null) return a;
        if (a == null || a.Length != b!.Length) return (float[])b!.Clone();
        var result = new float[a.Length];
        for (int i = 0; i < a.Length; i++) result[i] = (a[i] + b[i]) / 2f;
        return result;
    }
}
