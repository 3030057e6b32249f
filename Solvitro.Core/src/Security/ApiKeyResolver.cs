using Solvitro.Core.Llm;
using Solvitro.Core.Models;

namespace Solvitro.Core.Security;

/// <summary>Resolves the active LLM provider's API key: settings first, env var fallback.</summary>
public sealed class ApiKeyResolver
{
    private readonly IKeyProtector _protector;

    public ApiKeyResolver(IKeyProtector protector) => _protector = protector;

    /// <summary>
    /// A stored key that unprotects to null falls through to the environment variable; an empty
    /// string does not, because only null triggers the fallback.
    /// </summary>
    public string? ResolveAnthropic(AppSettings settings) =>
        _protector.Unprotect(settings.ProtectedApiKeyBase64) ??
        Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");

    public string? ResolveOpenAi(AppSettings settings) =>
        _protector.Unprotect(settings.ProtectedOpenAiKeyBase64) ??
        Environment.GetEnvironmentVariable("OPENAI_API_KEY");

    public string? ResolveGemini(AppSettings settings) =>
        _protector.Unprotect(settings.ProtectedGeminiKeyBase64) ??
        Environment.GetEnvironmentVariable("GEMINI_API_KEY");

    /// <summary>
    /// Custom endpoints have no environment fallback, so only the stored key counts.
    /// </summary>
    public string? ResolveCustom(AppSettings settings) =>
        _protector.Unprotect(settings.ProtectedCustomKeyBase64);

    /// <summary>Key for whichever provider <paramref name="settings"/> selects (null for local models).</summary>
    public string? Resolve(AppSettings settings) => settings.LlmProvider switch
    {
        LlmProvider.OpenAI => ResolveOpenAi(settings),
        LlmProvider.Gemini => ResolveGemini(settings),
        LlmProvider.Custom => ResolveCustom(settings),
        LlmProvider.Ollama or LlmProvider.LmStudio => null,
        _ => ResolveAnthropic(settings),
    };

    /// <summary>A key that lets the current agent start — a key for the selected provider, no
    /// key at all for the local providers (Ollama/LM Studio key optionally).</summary>
    public bool HasKey(AppSettings settings) =>
        settings.LlmProvider is LlmProvider.Ollama or LlmProvider.LmStudio ||
        !string.IsNullOrWhiteSpace(Resolve(settings));
}
