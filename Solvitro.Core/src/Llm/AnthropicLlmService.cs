using System.Runtime.CompilerServices;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// Streams answers from Anthropic's Messages API with the model in <see cref="AppSettings.LlmModel"/>. The SDK's own errors
/// surface unchanged (a bad key is its AnthropicUnauthorizedException, which <see cref="LlmFailure"/> recognises); the SDK
/// also honours ANTHROPIC_BASE_URL.
/// </summary>
public sealed class AnthropicLlmService(string apiKey, AppSettings settings) : ILlmService
{
    public async IAsyncEnumerable<string> StreamAnswerAsync(LlmRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var client = new AnthropicClient(new ClientOptions { ApiKey = apiKey });
        var parameters = new MessageCreateParams
        {
            Model = settings.LlmModel,
            MaxTokens = request.MaxTokens ?? settings.LlmMaxTokens,
            System = LlmPrompt.BuildSystem(request.Template, request.ExtraContext),
            Messages = [new UserMessageParam(LlmPrompt.BuildUser(request))],
        };
        if (request.LowEffort) parameters = parameters with { OutputConfig = new OutputConfig { Effort = Effort.Low } };

        StopReason? stop = null;
        await foreach (var ev in client.Messages.CreateStreaming(parameters, ct).WithCancellation(ct).ConfigureAwait(false))
        {
            if (ev.TryPickContentBlockDelta(out var block) && block.Delta.TryPickText(out var text) && !string.IsNullOrEmpty(text.Text))
                yield return text.Text;
            else if (ev.TryPickDelta(out var message) && message.Delta.StopReason is { } reason)
                stop = reason.Value();
        }
        // Reported before the stream completes, so the caller knows how the turn ended when its loop does.
        if (stop is { } s)
            request.OnFinished?.Invoke(s switch
            {
                StopReason.EndTurn or StopReason.StopSequence => LlmFinishReason.Completed,
                StopReason.MaxTokens or StopReason.ModelContextWindowExceeded => LlmFinishReason.Truncated,
                StopReason.Refusal => LlmFinishReason.Refused,
                _ => LlmFinishReason.Other,
            });
    }
}
