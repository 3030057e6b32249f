/*
 * Rule tests that need no UI thread. SessionLibraryGrouping is given an inline run-action, and
 * AssistantLocality.Describe runs on hand-built AppSettings. TranscriptViewModel runs over a
 * TranscriptStore with InlineDispatcher, so store changes show in Rows at once.
 */
using System.Collections.ObjectModel;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;

namespace Solvitro.Tests.ViewModels;

/// <summary>The rules the view-model jobs rest on: day groups, assistant placement, row folding.</summary>
public class ViewModelRuleTests
{
    [Test]
    public void Sessions_group_by_day_newest_first_and_regroup_when_touched()
    {
        var now = DateTimeOffset.Now;
        // Each item's Id and Name are its label, so groups read back by name.
        SessionListItem At(string name, DateTimeOffset updated) => new() { Id = name, Name = name, UpdatedAt = updated };
        var items = new ObservableCollection<SessionListItem>
        {
            At("old", now.AddDays(-30)), At("morning", now.Date.AddHours(1)), At("yesterday", now.Date.AddDays(-1)),
            At("now", now), At("tuesday", now.Date.AddDays(-3)),
        };
        // The run-action calls its work inline, so regrouping is expected to happen synchronously
        // when an item changes.
        var library = new SessionLibraryGrouping(items, run => run());

        // Five items fall under four headers, newest first: now and morning in Today, yesterday,
        // three days back in This week, thirty days back in Earlier.
        Assert.That(library.Groups.Select(g => g.Header), Is.EqualTo(new[] { "Today", "Yesterday", "This week", "Earlier" }));
        // Within Today the newer item comes first: now before morning.
        Assert.That(library.Groups[0].GroupedItems.Select(i => i.Id), Is.EqualTo(new[] { "now", "morning" }));

        // Touching old to a minute from now moves it to the top of Today. With Earlier then empty,
        // that header is gone.
        items[0].UpdatedAt = now.AddMinutes(1);
        Assert.That(library.Groups[0].GroupedItems[0].Id, Is.EqualTo("old"));
        Assert.That(library.Groups.Select(g => g.Header), Does.Not.Contain("Earlier"));
    }

    [TestCase(LlmProvider.Ollama, "", LlmLocality.ThisPc)]
    [TestCase(LlmProvider.LmStudio, "http://[::1]:1234", LlmLocality.ThisPc)]
    [TestCase(LlmProvider.Custom, "192.168.1.20:8080/v1", LlmLocality.LocalNetwork)]
    [TestCase(LlmProvider.Custom, "http://gpu-box.local", LlmLocality.LocalNetwork)]
    [TestCase(LlmProvider.Custom, "https://llm.example.com", LlmLocality.Cloud)]
    [TestCase(LlmProvider.Custom, " ", LlmLocality.NotConfigured)]
    public void Local_servers_are_placed_by_their_host(LlmProvider provider, string url, LlmLocality expected)
    {
        // The same URL goes into every provider's field, so the provider alone decides which field
        // is read.
        var placement = AssistantLocality.Describe(new AppSettings
            { LlmProvider = provider, OllamaBaseUrl = url, LmStudioBaseUrl = url, CustomBaseUrl = url });
        // EverythingLocal is expected true exactly when the locality is ThisPc.
        Assert.That((placement.Locality, placement.EverythingLocal), Is.EqualTo((expected, expected == LlmLocality.ThisPc)));
    }

    [Test]
    public void Cloud_providers_are_cloud_only_with_a_key()
    {
        // The environment key is cleared so that only the stored key counts; the finally block
        // restores it.
        var saved = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        try
        {
            var settings = new AppSettings { LlmProvider = LlmProvider.OpenAI };
            Assert.That(AssistantLocality.Describe(settings).Locality, Is.EqualTo(LlmLocality.NotConfigured));
            // With a stored key, OpenAI is placed in the cloud with gpt-4o as its model, and is
            // not all local.
            settings.ProtectedOpenAiKeyBase64 = "stored";
            Assert.That(AssistantLocality.Describe(settings), Is.EqualTo(new AssistantPlacement(LlmLocality.Cloud, "OpenAI", "gpt-4o", false)));
        }
        finally { Environment.SetEnvironmentVariable("OPENAI_API_KEY", saved); }
    }

    [Test]
    public void A_speakers_unfinished_sentence_folds_into_one_row()
    {
        var store = new TranscriptStore();
        var registry = new SpeakerRegistry();
        var dana = registry.CreateSpeaker("Dana");
        var lee = registry.CreateSpeaker("Lee");
        var t0 = DateTimeOffset.Now;
        // Each segment lasts one second from its offset, so Dana's first ends at 1 and her tail
        // starts at 1.5.
        TranscriptSegment Say(SpeakerProfile who, string text, double at) =>
            new() { SpeakerId = who.Id, Text = text, StartTime = t0.AddSeconds(at), EndTime = t0.AddSeconds(at + 1) };
        // Rows are folded from the store's segments and labelled by speaker name.
        var transcript = new TranscriptViewModel(store, registry, new InlineDispatcher(), new FakeClipboard())
            { LabelStyle = SpeakerLabelStyle.Named };

        // The first segment ends with a comma, so Dana's next segment joins its row.
        var first = Say(dana, "So the plan, as agreed,", 0);
        var tail = Say(dana, "ships on Monday.", 1.5);
        store.Segments.Add(first);
        store.Segments.Add(tail);
        store.Segments.Add(Say(dana, "Any questions?", 3));      // a finished sentence starts a new card
        store.Segments.Add(Say(lee, "None from me.", 4.5));      // so does another speaker

        Assert.That(transcript.Rows.Select(r => r.Text),
            Is.EqualTo(new[] { "So the plan, as agreed, ships on Monday.", "Any questions?", "None from me." }));
        Assert.That(transcript.Rows[0].Contains(tail.Id) && transcript.Rows[0].SpeakerName == "Dana", Is.True);
        // Only the last row is marked IsLatest.
        Assert.That(transcript.Rows.Select(r => r.IsLatest), Is.EqualTo(new[] { false, false, true }));

        // Lee's new line follows his finished sentence, and the last row must be flagged IsMinor.
        store.Segments.Add(Say(lee, "[laughs] Sounds good.", 6)); // a tag is no word: still a two-word reply
        Assert.That(transcript.Rows[^1].IsMinor, Is.True);
    }
}
