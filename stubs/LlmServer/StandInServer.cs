// Stands in for the language-model servers Solvitro's assistant talks to, since no model can be had here:
//   * Ollama:                      GET /api/tags (the installed-model list OllamaServer.ListModelsAsync reads);
//   * any OpenAI-compatible server (Ollama's /v1, LM Studio, Custom): GET /v1/models and POST /v1/chat/completions,
//     streamed as server-sent events when "stream" is true, one JSON reply otherwise;
//   * Anthropic's Messages API:     POST /v1/messages, streamed as its events (point the Anthropic SDK here with
//     ANTHROPIC_BASE_URL=http://127.0.0.1:11434; any key will do).
// The reply is computed from the request, never canned: a short Markdown answer naming the question it was asked (the
// last quoted line of the user message, else its last instruction line) and listing, as bullets, the transcript lines it
// was given ("Speaker: text", keeping any [m:ss] stamp so citation links work). Each word is one token: a reply longer than
// the request's max tokens is cut there and ends with the length finish reason; otherwise it ends with a normal stop.
// Options (ASP.NET Core configuration, e.g. command line):
//   --urls http://127.0.0.1:PORT   where to listen (default http://127.0.0.1:11434); loopback hosts only;
//   --Models a,b                   the model names the lists report (default llama3.2); any model name is answered;
//   --ApiKey KEY                   when set, /v1/* requests must carry KEY ("Authorization: Bearer KEY" or "x-api-key: KEY")
//                                  and get 401 otherwise, as a real server does for a wrong key.
// Run: dotnet run --project stubs/LlmServer -- --urls http://127.0.0.1:11434
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Solvitro.Stubs.LlmServer;

public static partial class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:11434";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string host = new Uri(url.Replace("://*", "://any")).Host;
            if (host != "localhost" && !(IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
                throw new ArgumentException($"The stand-in listens on loopback only, not {url}.");
        }
        builder.WebHost.UseUrls(urls);

        var app = builder.Build();
        string[] models = (app.Configuration["Models"] ?? "llama3.2").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? apiKey = app.Configuration["ApiKey"];

        app.Use(async (ctx, next) =>
        {
            var req = ctx.Request;
            if (string.IsNullOrEmpty(apiKey) || !req.Path.StartsWithSegments("/v1")
                || req.Headers.Authorization == "Bearer " + apiKey || req.Headers["x-api-key"] == apiKey)
            {
                await next();
                return;
            }
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(req.Path.StartsWithSegments("/v1/messages")
                ? (object)new { type = "error", error = new { type = "authentication_error", message = "invalid x-api-key" } }
                : new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } });
        });

        app.MapGet("/api/tags", () => Results.Text(
            JsonSerializer.Serialize(new { models = models.Select(m => new { name = m, model = m }) }), "application/json"));
        app.MapGet("/v1/models", () => Results.Text(
            JsonSerializer.Serialize(new { @object = "list", data = models.Select(m => new { id = m, @object = "model", created = 0, owned_by = "stand-in" }) }),
            "application/json"));
        app.MapPost("/v1/chat/completions", ChatCompletionsAsync);
        app.MapPost("/v1/messages", MessagesAsync);
        return app;
    }

    /// <summary>OpenAI's chat completions: system and user text from "messages", the cap from max_completion_tokens or max_tokens.</summary>
    private static async Task ChatCompletionsAsync(HttpContext ctx)
    {
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var root = body.RootElement;
        var messages = root.GetProperty("messages").EnumerateArray().ToList();
        string system = string.Join("\n", messages.Where(m => Role(m) is "system" or "developer").Select(m => Text(m.GetProperty("content"))));
        string user = string.Join("\n", messages.Where(m => Role(m) == "user").Select(m => Text(m.GetProperty("content"))));
        int? max = Int(root, "max_completion_tokens") ?? Int(root, "max_tokens");
        var (pieces, truncated) = Answer(system, user, max);
        string model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
        string finish = truncated ? "length" : "stop";
        string id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var usage = new { prompt_tokens = Words(system + " " + user), completion_tokens = pieces.Count, total_tokens = Words(system + " " + user) + pieces.Count };

        if (!(root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True))
        {
            await ctx.Response.WriteAsJsonAsync(new
            {
                id, @object = "chat.completion", created, model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Concat(pieces) }, finish_reason = finish } },
                usage,
            });
            return;
        }

        StartEvents(ctx);
        object Chunk(object delta, string? reason) => new
        {
            id, @object = "chat.completion.chunk", created, model,
            choices = new[] { new { index = 0, delta, finish_reason = reason } },
        };
        await SendAsync(ctx, null, Chunk(new { role = "assistant", content = "" }, null));
        foreach (var piece in pieces) await SendAsync(ctx, null, Chunk(new { content = piece }, null));
        await SendAsync(ctx, null, Chunk(new { }, finish));
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>Anthropic's Messages API: "system" as text or blocks, the user turns from "messages", the cap from max_tokens.</summary>
    private static async Task MessagesAsync(HttpContext ctx)
    {
        using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
        var root = body.RootElement;
        string system = root.TryGetProperty("system", out var sys) ? Text(sys) : "";
        string user = string.Join("\n", root.GetProperty("messages").EnumerateArray()
            .Where(m => Role(m) == "user").Select(m => Text(m.GetProperty("content"))));
        var (pieces, truncated) = Answer(system, user, Int(root, "max_tokens"));
        string model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
        string stop = truncated ? "max_tokens" : "end_turn";
        string id = "msg_" + Guid.NewGuid().ToString("N");
        int inputTokens = Words(system + " " + user);

        if (!(root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True))
        {
            await ctx.Response.WriteAsJsonAsync(new
            {
                id, type = "message", role = "assistant", model,
                content = new[] { new { type = "text", text = string.Concat(pieces) } },
                stop_reason = stop, stop_sequence = (string?)null,
                usage = new { input_tokens = inputTokens, output_tokens = pieces.Count },
            });
            return;
        }

        StartEvents(ctx);
        await SendAsync(ctx, "message_start", new
        {
            type = "message_start",
            message = new
            {
                id, type = "message", role = "assistant", model, content = Array.Empty<object>(),
                stop_reason = (string?)null, stop_sequence = (string?)null,
                usage = new { input_tokens = inputTokens, output_tokens = 0 },
            },
        });
        await SendAsync(ctx, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } });
        foreach (var piece in pieces)
            await SendAsync(ctx, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } });
        await SendAsync(ctx, "content_block_stop", new { type = "content_block_stop", index = 0 });
        await SendAsync(ctx, "message_delta", new
        {
            type = "message_delta",
            delta = new { stop_reason = stop, stop_sequence = (string?)null },
            usage = new { output_tokens = pieces.Count },
        });
        await SendAsync(ctx, "message_stop", new { type = "message_stop" });
    }

    /// <summary>
    /// The answer, one word (with its trailing space) a token, cut at <paramref name="maxTokens"/>; true when it was cut.
    /// </summary>
    private static (List<string> Pieces, bool Truncated) Answer(string system, string user, int? maxTokens)
    {
        var lines = user.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var transcript = lines.Where(l => TranscriptLine().IsMatch(l)).ToList();
        string? question = lines.LastOrDefault(l => l.Length > 2 && l[0] == '"' && l[^1] == '"')?.Trim('"')
                           ?? lines.LastOrDefault(l => !TranscriptLine().IsMatch(l));

        var reply = new StringBuilder();
        reply.Append(string.IsNullOrWhiteSpace(question) ? "You asked nothing in particular." : $"**You asked:** \"{question}\"").Append("\n\n");
        if (transcript.Count == 0) reply.Append("I was given no transcript lines.");
        else
        {
            reply.Append($"The transcript I was given ({transcript.Count} line{(transcript.Count == 1 ? "" : "s")}):\n");
            foreach (var line in transcript) reply.Append("- ").Append(line).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(system)) reply.Append($"\n_Answered under a {Words(system)}-word system prompt._");

        var pieces = Regex.Matches(reply.ToString().TrimEnd(), @"\S+\s*").Select(x => x.Value).ToList();
        if (maxTokens is { } cap && pieces.Count > cap) return (pieces.Take(Math.Max(cap, 0)).ToList(), true);
        return (pieces, false);
    }

    /// <summary>"Speaker: text", optionally led by a [m:ss] or [h:mm:ss] stamp, as ContextBuilder writes the transcript.</summary>
    [GeneratedRegex(@"^(\[\d+(:\d{2}){1,2}\] )?[^\s:""][^:""]{0,39}: \S")]
    private static partial Regex TranscriptLine();

    private static string? Role(JsonElement message) =>
        message.TryGetProperty("role", out var r) ? r.GetString() : null;

    /// <summary>Message content as text: a plain string, or the "text" of each block in an array.</summary>
    private static string Text(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString() ?? "",
        JsonValueKind.Array => string.Join("\n", content.EnumerateArray()
            .Select(b => b.TryGetProperty("text", out var t) ? t.GetString() : null).Where(t => t != null)),
        _ => "",
    };

    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static void StartEvents(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
    }

    private static async Task SendAsync(HttpContext ctx, string? eventName, object data)
    {
        if (eventName != null) await ctx.Response.WriteAsync($"event: {eventName}\n");
        await ctx.Response.WriteAsync($"data: {JsonSerializer.Serialize(data)}\n\n");
        await ctx.Response.Body.FlushAsync();
    }
}
