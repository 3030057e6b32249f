namespace Solvitro.Core.Llm;

public interface ILlmService
{
    /// <summary>
    /// Yields the answer in pieces as they arrive; cancelling ct ends the stream.
    /// </summary>
    IAsyncEnumerable<string> StreamAnswerAsync(LlmRequest request, CancellationToken ct = default);
}

/// <summary>
/// Why an answer ended: it completed, it was cut short, the model refused, or something else.
/// </summary>
public enum LlmFinishReason
{
    Completed,
    /// <summary>
    /// Cut short before the answer was finished, such as by a length limit.
    /// </summary>
    Truncated,
    Refused,
    Other
}

/// <summary>
/// Where the configured endpoint lives: on this PC, on the local network, in the cloud, or
/// nowhere because none is configured.
/// </summary>
public enum LlmLocality
{
    ThisPc,
    LocalNetwork,
    Cloud,
    /// <summary>
    /// No endpoint is set, so no request can be sent.
    /// </summary>
    NotConfigured
}
