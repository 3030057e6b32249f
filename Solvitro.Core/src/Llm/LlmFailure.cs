using System.ClientModel;
using Anthropic.Exceptions;

namespace Solvitro.Core.Llm;

/// <summary>
/// What an exception from a client means for respawning it.
/// </summary>
public static class LlmFailure
{
    /// <summary>
    /// True when the exception, or any inner exception, is an authentication or permission failure (HTTP 401/403) - a bad key
    /// or missing access that retrying will not fix.
    /// </summary>
    public static bool IsConfiguration(System.Exception ex)
    {
        // Walks the whole InnerException chain, so a wrapped 401 or 403 still counts as
        // configuration.
        for (System.Exception e = ex; e != null; e = e.InnerException)
        {
            if (e is AnthropicUnauthorizedException
                || e is AnthropicForbiddenException) return true;
            // ClientResultException is the OpenAI SDK's error; any other status, and any other
            // exception type, returns false and stays retryable.
            if (e is ClientResultException cre && cre.Status is 401 or 403) return true;
        }
        return false;
    }
}
