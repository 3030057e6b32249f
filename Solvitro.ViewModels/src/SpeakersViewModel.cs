/*
 * Keeps a live split of talk time between the speakers marked as me and everyone else, computed
 * over the transcript store's segments. Changes to the segment collection start a one-second UI
 * timer whose tick recomputes, so bursts of new lines are handled in one pass; a Reset recomputes
 * at once. Marking me and merging speakers delegate to SpeakerActions and then recompute directly.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;

namespace Solvitro.ViewModels;

public sealed partial class SpeakersViewModel : ObservableObject
{
    private readonly SpeakerRegistry _registry;
    private readonly TranscriptStore _store;
    private readonly IUiTimer _recomputeTimer;

    /// <summary>
    /// Exposes the registry's own collection rather than a copy.
    /// </summary>
    public ObservableCollection<SpeakerProfile> Speakers => _registry.Speakers;

    [ObservableProperty]
    private string _talkSummary = string.Empty;

    [ObservableProperty]
    private string _talkNudge = string.Empty;

    /// <summary>False until enough has been heard.</summary>
    [ObservableProperty]
    private bool _hasTalkData;

    [ObservableProperty]
    private double _myTalkPercent;

    /// <summary>
    /// Your share of talk, in percent, from which a gentle nudge shows
    /// that one voice is taking the floor.
    /// </summary>
    private const double DominatingThreshold = 68;

    public SpeakersViewModel(SpeakerRegistry registry, TranscriptStore store, IUiTimerFactory timers)
    {
        _registry = registry;
        _store = store;
        _recomputeTimer = timers.Create(TimeSpan.FromSeconds(1));
        _recomputeTimer.Tick += () =>
        {
            _recomputeTimer.Stop();
            RecomputeTalkTime();
        };
        _store.Segments.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                RecomputeTalkTime();
                return;
            }

            // The timer starts only if it is idle, so later changes within the second do not push
            // the recompute back; during steady transcription it runs about once a second.
            if (!_recomputeTimer.IsEnabled) _recomputeTimer.Start();
        };
        RecomputeTalkTime();
    }

    public void RefreshColors()
    {
        foreach (var speaker in Speakers) speaker.RefreshColor();
    }

    /// <summary>
    /// Your share of talk time against everyone else's.
    /// </summary>
    public void RecomputeTalkTime()
    {
        // Stopping the timer here means a direct call cancels a pending tick that would only
        // repeat this work.
        _recomputeTimer.Stop();

        // Every profile with IsMe set counts as me, and the segments of all of them are summed
        // together.
        var meIds = new HashSet<string>();

        foreach (var speaker in _registry.Speakers)
        {
            if (speaker.IsMe) meIds.Add(speaker.Id);
        }

        double meSeconds = 0, othersSeconds = 0;

        foreach (var seg in _store.Segments)
        {
            var duration = (seg.EndTime - seg.StartTime).TotalSeconds;
            // Segments with zero or negative length are skipped, and segments with a null or
            // unmatched speaker count toward others.
            if (duration <= 0) continue;

            if (seg.SpeakerId is not null && meIds.Contains(seg.SpeakerId)) meSeconds += duration;
            else othersSeconds += duration;
        }

        var total = meSeconds + othersSeconds;

        // With less than one second of speech in total, the percent, summary and nudge are all
        // reset.
        HasTalkData = total >= 1;

        if (!HasTalkData)
        {
            MyTalkPercent = 0;
            TalkSummary = string.Empty;
            TalkNudge = string.Empty;
            return;
        }

        // For example, 30 s of me and 15 s of others gives a total of 45 s and 66.7%, shown as
        // "You 67% · Others 33%"; that is below 68, so no nudge appears.
        MyTalkPercent = meSeconds / total * 100;

        TalkSummary = $"You {MyTalkPercent:F0}% · Others {100 - MyTalkPercent:F0}%";

        // The nudge waits for enough talk to mean something.
        TalkNudge = total >= 20 && MyTalkPercent >= DominatingThreshold
            ? "You're dominating — pause and let them talk."
            : string.Empty;
    }

    [RelayCommand]
    private void MarkMe(SpeakerProfile? speaker)
    {
        if (speaker is null) return;

        SpeakerActions.MarkMe(_registry, speaker);

        RecomputeTalkTime();
    }

    /// <summary>
    /// Merge one folk into another — the over-segmentation fix.
    /// </summary>
    public void MergeInto(SpeakerProfile source, SpeakerProfile target)
    {
        // This mirrors the check in SpeakerActions.Merge and also skips the recompute.
        if (ReferenceEquals(source, target)) return;

        SpeakerActions.Merge(_registry, _store, source, target);

        RecomputeTalkTime();
    }
}
