using System.Text.Json;

namespace Solvitro.Core.Llm;

/// <summary>
/// Conventions for the Ollama **server** (`ollama serve`). Host-neutral so a client and a CLI share
/// the details: how a URL becomes Ollama's OpenAI-compatible endpoint, and what `GET /api/tags`
/// answers about which models are installed (the quickest proof a server is reachable at all).
/// </summary>
public static class OllamaServer
{
    /// <summary>Where a bare `ollama serve` listens — what the Settings URL box defaults to.</summary>
    public const string DefaultBaseUrl = "http://localhost:11434";

    /// <summary>
    /// Normalises a user-typed server address to the base URL the framework expects: scheme added,
    /// trailing slash dropped, and a trailing `/v1` tolerated (for users copying Ollama's own docs).
    /// </summary>
    public static string NormalizeBaseUrl(string? baseUrl)
    {
        string normalized = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (normalized.Length == 0) return DefaultBaseUrl;
        if (!normalized.Contains("://", StringComparison.Ordinal)) normalized = "http://" + normalized;
        if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^3].TrimEnd('/');
        return normalized;
    }

    /// <summary>The endpoint Ollama serves its OpenAI-compatible chat API on — <c>{base}/v1</c> — for the chat completions adapter to talk to.</summary>
    public static Uri ChatEndpoint(string? baseUrl)
    {
        string normalized = NormalizeBaseUrl(baseUrl);
        // The base URL is normalised first, so ChatEndpoint always produces exactly one "/v1",
        // even if the user typed it.
        if (!Uri.TryCreate(normalized + "/v1", UriKind.Absolute, out Uri? endpoint))
            throw new InvalidOperationException($"The Ollama server URL \"{normalized}\" isn't a valid URL — fix it in Settings › Assistant.");
        return endpoint;
    }

    /// <summary>
    /// A single shared client with a short timeout, so an unreachable server fails the Settings
    /// check within about 5 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Asks the server what's installed (<c>GET /api/tags</c>) — ok/failure IS the reachability test, and lets Settings offer the real model list.</summary>
    public static async Task<IReadOnlyList<string>> ListModelsAsync(string? baseUrl, CancellationToken ct = default)
    {
        string url = NormalizeBaseUrl(baseUrl) + "/api/tags";
        return ParseTags(await Http.GetStringAsync(url, ct).ConfigureAwait(false));
    }

    /// <summary>Pure `/api/tags` parse → sorted, de-duplicated model names.</summary>
    public static IReadOnlyList<string> ParseTags(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // A reply without a "models" array yields an empty list instead of throwing. Malformed
        // JSON still throws from Parse.
        if (!doc.RootElement.TryGetProperty("models", out JsonElement models) || models.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // Names that differ only in case collapse to one, keeping the first seen. Missing, null or
        // blank names are skipped.
        return models.EnumerateArray()
            .Select(m => m.TryGetProperty("name", out JsonElement n) ? n.GetString() : null)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
