/*
 * Pins the behaviour of SessionSummary with hand-built sessions and segment lists. The tests cover
 * markdown snippet extraction, interval merging for recorded time, talk-share maths, the order of
 * snippet sources, calendar grouping and word-boundary truncation. Where a date matters, fixed
 * DateTimeOffsets are used so each expected value can be traced through the code by hand. Only
 * GroupFor reads the machine's local zone; the grouping tests choose instants whose local days
 * come out the same in any zone, or pin the offset directly.
 */
using Solvitro.Core.Persistence;

namespace Solvitro.Core.Tests;

public class SessionSummaryTests
{
    [Test]
    public void FirstProseLine_SkipsHeadingsAndBlanks()
    {
        // Both headings start with '#' and the blank lines trim to empty, so the first bullet is
        // reached; StripListMarker removes "- " and the loop returns before the second bullet.
        var md = "# Summary\n\n## Decisions\n\n- We agreed on the roadmap.\n- We chose Rust.";
        Assert.That(SessionSummary.FirstProseLine(md), Is.EqualTo("We agreed on the roadmap."));
    }

    [Test]
    public void FirstProseLine_StripsBulletsEmphasisQuotesAndOrderedLists()
    {
        // "- " is stripped first, leaving "*a quoted* line"; StripInlineMarkup then drops every
        // '*', giving "a quoted line".
        Assert.That(SessionSummary.FirstProseLine("# T\n\n- *a quoted* line"), Is.EqualTo("a quoted line"));
        // For "3. ", the digit scan stops at index 1 on '.', with a space at index 2, so the text
        // from index 3 is kept; the '**' pairs are then removed.
        Assert.That(SessionSummary.FirstProseLine("3. Third item **here**"), Is.EqualTo("Third item here"));
        Assert.That(SessionSummary.FirstProseLine("plain `code` text"), Is.EqualTo("plain code text"));
    }

    [Test]
    public void FirstProseLine_EmptyOrHeadingsOnly_ReturnsEmpty()
    {
        Assert.That(SessionSummary.FirstProseLine(null), Is.EqualTo(string.Empty));
        // "---" has at least three characters, all '-', so it is a thematic break; the empty
        // string after the final '\n' is skipped as blank.
        Assert.That(SessionSummary.FirstProseLine("# T\n\n## D\n\n---\n"), Is.EqualTo(string.Empty));
    }

    [Test]
    public void RecordedTime_CollapsesOverlappingSpeakers()
    {
        var t0 = new DateTimeOffset(2026, 8, 7, 18, 0, 0, TimeSpan.Zero);
        var segments = new List<PersistedSegment>
        {
            // via runs 0–10s, dani runs 5–12s: overlap counted once → span 0–12.
            new("via", "x", t0, t0.AddSeconds(10), null),
            new("dani", "x", t0.AddSeconds(5), t0.AddSeconds(12), null),
        };
        // After sorting, the second interval starts 5 s, which is earlier than the current end of
        // 10 s; the gap is negative, so the run simply extends to 12 s.
        Assert.That(SessionSummary.RecordedTime(segments), Is.EqualTo(TimeSpan.FromSeconds(12)));
    }

    [Test]
    public void RecordedTime_DropsThePauseBetweenSittings()
    {
        var t0 = new DateTimeOffset(2026, 8, 7, 18, 0, 0, TimeSpan.Zero);
        var segments = new List<PersistedSegment>
        {
            new(null, "x", t0, t0.AddSeconds(60), null),
            // two hours of silence on disk, none of it a conversation:
            new(null, "x", t0.AddHours(2), t0.AddHours(2).AddSeconds(30), null),
        };
        // The 2 h start minus the 60 s end is far above SameSittingGap (10 min), so the first
        // run's 60 s is banked, a new run starts, and 60 + 30 = 90 s.
        Assert.That(SessionSummary.RecordedTime(segments),
            Is.EqualTo(TimeSpan.FromSeconds(60) + TimeSpan.FromSeconds(30)));
    }

    [Test]
    public void RecordedTime_Empty_IsZero()
    {
        // Nothing passes the EndTime >= StartTime filter, so the early return gives zero.
        Assert.That(SessionSummary.RecordedTime([]), Is.EqualTo(TimeSpan.Zero));
    }

    [Test]
    public void Compute_SumsASimpleTwoWayTalk()
    {
        var t0 = new DateTimeOffset(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var session = new PersistedSession(
            Id: "s", Name: "t", CreatedAt: t0, UpdatedAt: t0,
            Gist: null, Notes: null,
            Speakers: [
                new("me-id", "Me", true, "#000", 25, null, 0),
                new("other-id", "Other", false, "#111", 75, null, 0),
            ],
            Segments: [
                new("me-id", "hello", t0, t0.AddSeconds(25), null),
                new("other-id", "hi", t0.AddSeconds(25), t0.AddSeconds(100), null),
            ]);

        var stats = SessionSummary.Compute(session);

        // The segments touch at 25 s (gap 0, not over 10 min), so they merge into one run from 0
        // to 100 s.
        Assert.That(stats.Duration, Is.EqualTo(TimeSpan.FromSeconds(100)));
        // SpeakerCount is the length of the Speakers list; it does not count the distinct speaker
        // ids found in segments.
        Assert.That(stats.SpeakerCount, Is.EqualTo(2));
        Assert.That(stats.SegmentCount, Is.EqualTo(2));
        // me-id is marked IsMe: 25 s of 100 speaking seconds gives 25 / 100 × 100 = 25.0, which is
        // exact in double arithmetic.
        Assert.That(stats.MeTalkShare, Is.EqualTo(25.0));
    }

    [Test]
    public void Compute_NoIsMeSpeaker_YieldsNullShare()
    {
        var t0 = DateTimeOffset.UtcNow;
        var session = new PersistedSession(
            Id: "s", Name: "t", CreatedAt: t0, UpdatedAt: t0,
            Gist: null, Notes: null,
            Speakers: [new("a", "Alice", false, "#1", 0, null, 0)],
            Segments: [new("a", "hello", t0, t0.AddSeconds(10), null)]);

        // No speaker is marked IsMe, so meIds stays empty and the share is null even though 10 s
        // of talk exist.
        Assert.That(SessionSummary.Compute(session).MeTalkShare, Is.Null);
    }

    [Test]
    public void Compute_EmptySession_ZeroesEverything()
    {
        var now = DateTimeOffset.UtcNow;
        var session = new PersistedSession(
            Id: "s", Name: "t", CreatedAt: now, UpdatedAt: now,
            Gist: null, Notes: null, Speakers: null, Segments: null);

        // Null Speakers and Segments fall back to empty lists through ??, so no step sees null.
        var stats = SessionSummary.Compute(session);

        Assert.That(stats.Duration, Is.EqualTo(TimeSpan.Zero));
        Assert.That(stats.SpeakerCount, Is.EqualTo(0));
        Assert.That(stats.SegmentCount, Is.EqualTo(0));
        Assert.That(stats.MeTalkShare, Is.Null);
    }

    [Test]
    public void Compute_ClampsBackwardsSegment_DoesNotGoNegative()
    {
        var t0 = new DateTimeOffset(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var session = new PersistedSession(
            Id: "s", Name: "t", CreatedAt: t0, UpdatedAt: t0,
            Gist: null, Notes: null,
            Speakers: [new("me-id", "Me", true, "#000", 1, null, 0)],
            Segments: [new("me-id", "reversed", t0.AddSeconds(30), t0, null)]);

        // The end comes before the start, so RecordedTime filters the segment out; Compute sees
        // −30 s, skips it, and the 0 speaking seconds stay under MinTalkSeconds (1.0), which makes
        // the share null even with an IsMe speaker.
        var stats = SessionSummary.Compute(session);

        // A reversed segment adds neither recorded time nor talk time.
        Assert.That(stats.Duration, Is.EqualTo(TimeSpan.Zero));
        Assert.That(stats.MeTalkShare, Is.Null);
    }

    [Test]
    public void Snippet_PrefersFirstUsefulNotesLine()
    {
        var session = new PersistedSession(
            Id: "s", Name: "t",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: "the gist", Notes: null, Speakers: null, Segments: null,
            UserNotes: null, AiNotes: "## Decisions\n\n- We agreed on the roadmap.\n- We chose Rust.");

        // AiNotes yields a prose line, so Snippet returns it and never reaches the gist; the line
        // is under 150 characters and is not cut.
        Assert.That(SessionSummary.Snippet(session), Is.EqualTo("We agreed on the roadmap."));
    }

    [Test]
    public void Snippet_SeparateNotesSet_DoesNotSurfaceLegacyNotes()
    {
        // The user has their own notes pane; the AI hasn't produced anything.
        // Legacy `Notes` holds raw transcript captioning and must not be
        // surfaced as "the AI-generated summary."
        var session = new PersistedSession(
            Id: "s", Name: "t",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "[00:00] Hello world",
            Speakers: null, Segments: null, UserNotes: "my notes", AiNotes: null);

        // With no fallback transcript either (Segments null), Snippet should be empty.
        Assert.That(SessionSummary.Snippet(session), Is.EqualTo(string.Empty));
    }

    [Test]
    public void Snippet_LegacyMergedNotes_StillSurfacesAsBackcompat()
    {
        // Pre-split sessions only have Notes set — no UserNotes / AiNotes.
        var session = new PersistedSession(
            Id: "s", Name: "t",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: null, Notes: "merged legacy notes",
            Speakers: null, Segments: null);

        // Notes is read only when AiNotes yields nothing and both UserNotes and AiNotes are null;
        // this call leaves both out, and the test expects the legacy text.
        Assert.That(SessionSummary.Snippet(session), Is.EqualTo("merged legacy notes"));
    }

    [Test]
    public void Snippet_FallsBackToGistWhenNoNotes()
    {
        var session = new PersistedSession(
            Id: "s", Name: "t",
            CreatedAt: DateTimeOffset.UtcNow, UpdatedAt: DateTimeOffset.UtcNow,
            Gist: "pure Windows AVR: three zones, LUFS-normalised",
            
            Notes: null, Speakers: null, Segments: null);

        // No notes of any kind, so the trimmed gist is used; it is shorter than the default 150
        // characters, so it is returned whole.
        Assert.That(SessionSummary.Snippet(session), Does.StartWith("pure Windows AVR"));
    }

    [Test]
    public void Snippet_PrefersGistOverTranscript_WhenNoNotes()
    {
        // A session that starts mid-sentence: with a gist present, the list row
        // reads the gist rather than the transcript's first words.
        var t0 = new DateTimeOffset(2026, 7, 26, 18, 50, 0, TimeSpan.Zero);
        var session = new PersistedSession(
            Id: "s", Name: "t",
            CreatedAt: t0, UpdatedAt: t0,
            Gist: "Summary of technical approaches for Look, pure Windows AVR: three headphone zones, LUFS-normalised",
            
            Notes: null,
            Speakers: null,
            Segments: [
                new(null, "Look, pure Windows AVR: three headphone zones, LUFS-normalised", t0, t0.AddSeconds(6), null),
                new(null, "Like I tested the bit depth work and the destructive mic stuff", t0.AddSeconds(6), t0.AddSeconds(10), null),
            ]);

        // The gist is checked before TranscriptOpening, so the segment text is never read once the
        // gist is not blank.
        Assert.That(
            SessionSummary.Snippet(session),
            Does.StartWith("Summary of technical approaches"));
    }

    [Test]
    public void GroupFor_BucketsByLocalCalendarDay()
    {
        // GroupFor compares local calendar dates, so the instants are stamped with the machine's
        // local offset for that day and stay on the days they name.
        var local = TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 7, 26));
        // With now on 26 July, Today means on or after 26 July, Yesterday means 25 July, This week
        // means 20–24 July (after today − 7 = 19 July), and Earlier means 19 July or before.
        var now = new DateTimeOffset(2026, 7, 26, 14, 0, 0, local);
        // Only the day is taken from the argument. Year, month and the offset are fixed.
        DateTimeOffset At(DateTimeOffset day, int hour) => new(2026, 7, day.Day, hour, 0, 0, local);

        Assert.That(SessionSummary.GroupFor(At(now, 1), now), Is.EqualTo(SessionSummary.GroupToday));
        // 23:59 is the last minute of 25 July, one day before today.
        Assert.That(SessionSummary.GroupFor(new DateTimeOffset(2026, 7, 25, 23, 59, 0, local), now), Is.EqualTo(SessionSummary.GroupYesterday));
        // 21 July is later than 19 July, so it falls in This week.
        Assert.That(SessionSummary.GroupFor(new DateTimeOffset(2026, 7, 21, 10, 0, 0, local), now), Is.EqualTo(SessionSummary.GroupThisWeek));
        // 12 July is not later than 19 July, so it falls in Earlier.
        Assert.That(SessionSummary.GroupFor(new DateTimeOffset(2026, 7, 12, 10, 0, 0, local), now), Is.EqualTo(SessionSummary.GroupEarlier));
    }

    [Test]
    public void GroupFor_AFutureStampLandsInToday()
    {
        // A wall clock that stepped backwards, or a session stamped on another
        // machine, must not orphan the clip.
        var now = new DateTimeOffset(2026, 7, 26, 9, 0, 0, TimeSpan.Zero);
        var ahead = now.AddDays(1);
        // Both instants convert to local time with the same offset, so ahead's local date is one
        // day after now's in any zone, and day >= today puts it in Today.
        Assert.That(SessionSummary.GroupFor(ahead, now), Is.EqualTo(SessionSummary.GroupToday));
    }

    [Test]
    public void WeekSummary_CountsOnlyTheWorkingWeek()
    {
        var now = new DateTimeOffset(2026, 7, 26, 14, 0, 0, TimeSpan.Zero);
        var sessions = new[]
        {
            (new DateTimeOffset(2026, 7, 26, 10, 0, 0, TimeSpan.Zero), TimeSpan.FromMinutes(5)),  // today
            (new DateTimeOffset(2026, 7, 25, 10, 0, 0, TimeSpan.Zero), TimeSpan.FromMinutes(3)),  // yesterday
            (new DateTimeOffset(2026, 7, 12, 10, 0, 0, TimeSpan.Zero), TimeSpan.FromMinutes(10)), // earlier
        };
        // Whatever the local zone, the first two stamps land on today or yesterday relative to
        // now, and 12 July is at least 13 days back, so the last one lands in Earlier; the counts
        // hold in any zone.
        var week = SessionSummary.WeekSummary(sessions, now);
        Assert.That(week.Sessions, Is.EqualTo(2));
        // Only the two non-Earlier sessions add their time: 5 + 3 = 8 minutes.
        Assert.That(week.Captured, Is.EqualTo(TimeSpan.FromMinutes(8)));
    }

    [Test]
    public void Truncate_CutsAtTheLastWord()
    {
        var text = "If the detection scope decomposes cleanly into hot-path and cold-path work, the right route is: deliver codes in milestone order";
        // The first 60 characters end with "and " and the last space is at index 59 (more than
        // 30), so the cut keeps 59 characters and adds "…", for a length of 60.
        var cut = SessionSummary.Truncate(text, 60);
        // At most maxChars characters of text plus the single ellipsis character.
        Assert.That(cut.Length, Is.LessThanOrEqualTo(61));
        Assert.That(cut, Does.EndWith("…"));
        // Cuts on a whole word — no mid-word doubling:
        var body = cut.TrimEnd('…');
        // The cut ends on a whole word, so the kept text plus a space must be a prefix of the
        // original.
        Assert.That(text.StartsWith(body + " "), Is.True);
    }

    [Test]
    public void Truncate_ShortTextIsUntouched()
    {
        // Text no longer than maxChars, or empty, is returned before any cutting happens.
        Assert.That(SessionSummary.Truncate("short", 150), Is.EqualTo("short"));
        Assert.That(SessionSummary.Truncate("", 150), Is.EqualTo(""));
    }
}
