namespace Solvitro.Core.Llm;

/// <summary>
/// The language-model service to talk to.
/// </summary>
public enum LlmProvider
{
    /// <summary>
    /// Each value picks which service answers; Custom is a user-supplied endpoint.
    /// </summary>
    Anthropic,
    OpenAI,
    Ollama,
    Gemini,
    LmStudio,
    Custom,
}
