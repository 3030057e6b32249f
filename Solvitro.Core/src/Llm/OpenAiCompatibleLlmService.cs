using System.ClientModel;
using System.Runtime.CompilerServices;
using OpenAI;
using OpenAI.Chat;
using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// Streams answers from any server that speaks OpenAI's chat completions API: OpenAI itself (<paramref name="endpoint"/> null),
/// Gemini's compatibility endpoint, Ollama, LM Studio or a custom server. <paramref name="unreachableMessage"/>, when given,
/// replaces the SDK's error when the server can't be reached at all.
/// </summary>
public sealed class OpenAiCompatibleLlmService(
    Uri? endpoint, string? apiKey, string model, AppSettings settings, string? unreachableMessage = null) : ILlmService
{
    /// <summary>Google's OpenAI-compatible base for Gemini models.</summary>
    public static Uri GeminiEndpoint { get; } = new("https://generativelanguage.googleapis.com/v1beta/openai/");

    public async IAsyncEnumerable<string> StreamAnswerAsync(LlmRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var options = new OpenAIClientOptions();
        if (endpoint is not null) options.Endpoint = endpoint;
        // Local servers take no key, but the SDK wants a non-empty credential; they ignore the header.
        var client = new ChatClient(model, new ApiKeyCredential(string.IsNullOrWhiteSpace(apiKey) ? "none" : apiKey.Trim()), options);
        ChatMessage[] messages =
        [
            new SystemChatMessage(LlmPrompt.BuildSystem(request.Template, request.ExtraContext)),
            new UserChatMessage(LlmPrompt.BuildUser(request)),
        ];
        var completion = new ChatCompletionOptions { MaxOutputTokenCount = request.MaxTokens ?? settings.LlmMaxTokens };

        ChatFinishReason? finish = null;
        await using var updates = client.CompleteChatStreamingAsync(messages, completion, ct).GetAsyncEnumerator(ct);
        while (true)
        {
            try
            {
                if (!await updates.MoveNextAsync().ConfigureAwait(false)) break;
            }
            catch (Exception ex) when (unreachableMessage is not null && !ct.IsCancellationRequested && IsUnreachable(ex))
            {
                throw new HttpRequestException(unreachableMessage, ex);
            }
            var update = updates.Current;
            finish = update.FinishReason ?? finish;
            foreach (var part in update.ContentUpdate)
                if (!string.IsNullOrEmpty(part.Text)) yield return part.Text;
        }
        // Reported before the stream completes, so the caller knows how the turn ended when its loop does.
        if (finish is { } reason)
            request.OnFinished?.Invoke(reason switch
            {
                ChatFinishReason.Stop => LlmFinishReason.Completed,
                ChatFinishReason.Length => LlmFinishReason.Truncated,
                ChatFinishReason.ContentFilter => LlmFinishReason.Refused,
                _ => LlmFinishReason.Other,
            });
    }

    /// <summary>No answer from the server at all: a failed connection (the SDK reports it as status 0, after its retries).
    /// A 401/403 or any other HTTP status is left as the SDK's exception.</summary>
    private static bool IsUnreachable(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is HttpRequestException || e is ClientResultException { Status: 0 }) return true;
        return false;
    }
}
