/*
 * Holds one session's observable state for list display. Each editable field raises change
 * notifications for the computed display strings that read it, so bindings refresh when Name,
 * UpdatedAt, Mode, Duration, Snippet or MeTalkShare change. Apply copies loaded stats into those
 * fields. BeginRename, CommitRename and CancelRename drive an inline rename through RenameText and
 * IsRenaming.
 */
using System.Collections.Generic;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

/// <summary>Lightweight projection of a session for the drawer list and search overlay.</summary>
public sealed partial class SessionListItem : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MetaText)), NotifyPropertyChangedFor(nameof(HeaderMeta))] private string _name = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpdatedText)), NotifyPropertyChangedFor(nameof(Group)), NotifyPropertyChangedFor(nameof(MetaText))] private DateTimeOffset _updatedAt;
    public DateTimeOffset CreatedAt { get; init; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeText)), NotifyPropertyChangedFor(nameof(HeaderMeta)), NotifyPropertyChangedFor(nameof(Profile)), NotifyPropertyChangedFor(nameof(HasTalkShare))]
    private AppMode? _mode;
    /// <summary>
    /// A null Mode falls back to the enum's default value, so a profile is resolved even before a
    /// mode is set.
    /// </summary>
    public ModeProfile Profile => ModeProfile.For(Mode.GetValueOrDefault());

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MetaText)), NotifyPropertyChangedFor(nameof(HeaderMeta))] private TimeSpan _duration;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSnippet))] private string _snippet = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TalkShareText)), NotifyPropertyChangedFor(nameof(HasTalkShare))] private double? _meTalkShare;
    [ObservableProperty] private bool _isRenaming;
    [ObservableProperty] private string _renameText = string.Empty;

    public void BeginRename() { RenameText = Name; IsRenaming = true; }
    public void CommitRename()
    {
        // Repeat commits, or a commit after cancel, do nothing. IsRenaming is cleared before Name
        // changes, so the edit box closes whether or not the name is accepted.
        if (!IsRenaming) return;
        IsRenaming = false;
        var name = (RenameText ?? string.Empty).Trim();
        // Blank input and unchanged names are dropped and the old name is kept. For example, "
        // Notes " becomes "Notes".
        if (name.Length > 0 && name != Name) Name = name;
    }
    public void CancelRename() => IsRenaming = false;

    public string HeaderMeta
    {
        get
        {
            var parts = new List<string> { ModeText };
            // An untitled session already shows its creation time as its name, so the time is not
            // repeated here.
            if (!IsUntitled) parts.Add(CreatedAt.LocalDateTime.ToString("ddd, MMM d, h:mm tt"));
            // Durations under one second are omitted.
            if (Duration >= TimeSpan.FromSeconds(1)) parts.Add(DurationText);
            return string.Join("  ·  ", parts);
        }
    }

    public string Group => SessionSummary.GroupFor(UpdatedAt, DateTimeOffset.Now);

    /// <summary>
    /// Today's and yesterday's sessions show only the time; older ones also show the month and day.
    /// </summary>
    public string UpdatedText => Group is "Today" or "Yesterday"
        ? UpdatedAt.LocalDateTime.ToString("h:mm tt")
        : UpdatedAt.LocalDateTime.ToString("MMM d, h:mm tt");

    public string MetaText
    {
        get
        {
            var hasDuration = Duration >= TimeSpan.FromSeconds(1);
            // An untitled name already carries the time, so only the duration is shown, or nothing
            // at all.
            if (IsUntitled) return hasDuration ? DurationText : string.Empty;
            return hasDuration ? $"{UpdatedText}  ·  {DurationText}" : UpdatedText;
        }
    }
    /// <summary>
    /// A name that exactly equals the local creation time in this format counts as the default
    /// name; any rename breaks the match.
    /// </summary>
    public bool IsUntitled => Name == CreatedAt.LocalDateTime.ToString("MMM d, h:mm tt");

    public bool IsSubstantial => HasSnippet || Duration >= TimeSpan.FromMinutes(1);

    public string ModeText => Profile.SwitcherLabel;

    /// <summary>
    /// 3930 seconds gives "1h 5m", 90 seconds gives "1 min", and 45 seconds gives "45s".
    /// </summary>
    private string DurationText => Duration switch
    {
        { TotalHours: >= 1 } => $"{(int)Duration.TotalHours}h {Duration.Minutes}m",
        { TotalMinutes: >= 1 } => $"{(int)Duration.TotalMinutes} min",
        _ => $"{Duration.Seconds}s",
    };

    public bool HasSnippet => !string.IsNullOrWhiteSpace(Snippet);
    public string TalkShareText => MeTalkShare is { } p ? $"You {p:F0}%" : string.Empty;
    /// <summary>
    /// Shares under 1 percent, and profiles that hide speaker UI, show no talk share; 42.6 renders
    /// as "You 43%".
    /// </summary>
    public bool HasTalkShare => MeTalkShare is >= 1 && Profile.ShowsSpeakerUi;

    public override string ToString()
    {
        var parts = new List<string> { Name };
        if (!string.IsNullOrEmpty(MetaText)) parts.Add(MetaText);
        parts.Add(ModeText);
        if (HasTalkShare) parts.Add(TalkShareText);
        return string.Join(", ", parts);
    }

    public void Apply(SessionStats? stats)
    {
        // Null stats leave the current values unchanged. Each setter below fires its dependent
        // notifications.
        if (stats is null) return;
        Duration = stats.Duration;
        Snippet = stats.Snippet;
        MeTalkShare = stats.MeTalkShare;
    }
}
