using Solvitro.Core.Llm;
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
            VmHarness.SaveSession("Planning", DateTimeOffset.Now.AddMinutes(-5), "We moved the launch.", "When does the beta open?");
        });

        h.Vm.Llm.AnswerLastQuestionCommand.Execute(null);

        VmHarness.WaitFor(() => h.Vm.Llm.DisplayedAnswer.Contains("When does the beta open?") && !h.Vm.Llm.IsBusy);
        Assert.That(h.Vm.Llm.DisplayedAnswer, Does.Contain("We moved the launch."));
    }
}
