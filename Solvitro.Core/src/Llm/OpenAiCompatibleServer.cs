using System.Net.Http.Headers;
using System.Text.Json;

namespace Solvitro.Core.Llm;

/// <summary>
/// Conventions for a generic OpenAI-compatible server (LM Studio, or a custom one such as vLLM or llama.cpp's server), the
/// sibling of <see cref="OllamaServer"/>: how a typed URL becomes the chat endpoint, and what <c>GET /v1/models</c> reports.
/// </summary>
public static class OpenAiCompatibleServer
{
    /// <summary>
    /// <see cref="OllamaServer.NormalizeBaseUrl"/>'s rules, except that blank stays blank (there is no default server). Never
    /// throws: the result goes into messages.
    /// </summary>
    public static string NormalizeBaseUrl(string? baseUrl) =>
        (baseUrl ?? string.Empty).Trim().TrimEnd('/').Length == 0 ? string.Empty : OllamaServer.NormalizeBaseUrl(baseUrl);

    /// <summary>The server's OpenAI-compatible API root, <c>{base}/v1</c>; a blank or invalid URL throws with a message for the user.</summary>
    public static Uri ChatEndpoint(string? baseUrl)
    {
        string normalized = NormalizeBaseUrl(baseUrl);
        if (normalized.Length == 0)
            throw new InvalidOperationException("No server URL is set — set it in Settings › Assistant.");
        if (!Uri.TryCreate(normalized + "/v1", UriKind.Absolute, out Uri? endpoint))
            throw new InvalidOperationException($"The server URL \"{normalized}\" isn't a valid URL — fix it in Settings › Assistant.");
        return endpoint;
    }

    /// <summary>One shared client with a short timeout, so an unreachable server fails the Settings check within about 5 s.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Asks the server which models it serves (<c>GET {base}/v1/models</c>, with the key as a Bearer token when given):
    /// sorted, without duplicates. Any failure throws.</summary>
    public static async Task<IReadOnlyList<string>> ListModelsAsync(string? baseUrl, string? apiKey, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ChatEndpoint(baseUrl).AbsoluteUri + "/models");
        if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (!doc.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return data.EnumerateArray()
            .Select(m => m.TryGetProperty("id", out JsonElement id) ? id.GetString() : null)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
