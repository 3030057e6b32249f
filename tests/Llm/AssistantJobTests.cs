/*
 * Runs assistant commands through VmHarness with the provider set to Ollama at a locally started
 * chat server. Answering the last question must show a reply that quotes the question and repeats
 * the transcript. Rebuilding notes must keep a stored note expansion when the reply supplies none.
 */
using Solvitro.Core.Llm;
using Solvitro.Core.Persistence;
using Solvitro.Tests.ViewModels;

namespace Solvitro.Tests.Llm;

public class AssistantJobTests
{
    [Test]
    public async Task AnswerLastQuestion_WithOllamaAtTheStandIn_ShowsTheAnswer()
    {
        var (server, url) = await LlmServiceTests.StartStandInAsync();
        await using var _ = server;
        using var h = new VmHarness(s =>
        {
            s.LlmProvider = LlmProvider.Ollama;
            s.OllamaBaseUrl = url;
            VmHarness.SaveSession("Planning", DateTimeOffset.Now.AddMinutes(-5), "We moved the launch.", "When does the beta open?", " ");
        });

        h.Vm.Llm.AnswerLastQuestionCommand.Execute(null);

        // WaitFor polls until the quoted question appears and IsBusy is false, so the next
        // assertion reads the finished answer.
        VmHarness.WaitFor(() => h.Vm.Llm.DisplayedAnswer.Contains("\"When does the beta open?\"") && !h.Vm.Llm.IsBusy);
        Assert.That(h.Vm.Llm.DisplayedAnswer, Does.Contain("We moved the launch."));
    }

    [Test]
    public async Task Rebuilding_notes_keeps_committed_detail_when_the_reply_gives_none()
    {
        var (server, url) = await LlmServiceTests.StartStandInAsync();
        await using var _ = server;
        using var h = new VmHarness(s =>
        {
            s.LlmProvider = LlmProvider.Ollama;
            s.OllamaBaseUrl = url;
            var session = VmHarness.SaveSession("Budget", DateTimeOffset.Now.AddMinutes(-5), "Dana owns the budget.");
            // The expansion is keyed by the single expandable anchor parsed from the same bullet
            // that UserNotes holds, so the rebuild can match it.
            var anchor = NotesAnchorParser.Parse("- Budget review").Single(a => a.IsExpandable);
            SessionLibrary.Save(session with { UserNotes = "- Budget review", AiNotes = "Budget talk.",
                NoteExpansions = new() { [anchor.Key] = ["Dana owns it."] } });
        });

        await h.Vm.Notes.RebuildNotesCommand.ExecuteAsync(null);

        Assert.That(h.Vm.Notes.NotesText, Does.Contain("Dana owns the budget.").And.Contain("- Dana owns it."));
    }
}
