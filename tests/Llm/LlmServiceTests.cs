/*
 * Drives OpenAiCompatibleLlmService and AnthropicLlmService against a chat server built by
 * StandInServer.Build and hosted in this process on a loopback port. One server with models qwen3
 * and llama3.2 is started once for the class. Tests that need an API key or another model list
 * start their own server and dispose it afterwards. The checks cover streamed order, finish
 * reasons, token-limit truncation, the ANTHROPIC_BASE_URL override, the unreachable message, wrong
 * keys and model listing.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Stubs.LlmServer;

namespace Solvitro.Tests.Llm;

/// <summary>The assistant's clients against stubs/LlmServer, hosted in-process on a free loopback port.</summary>
public class LlmServiceTests
{
    private const string Transcript = "[0:05] Them: Why did you pick Rust?\n[0:12] Me: Speed and safety.";
    private WebApplication _server = null!;
    private string _url = null!;

    internal static async Task<(WebApplication App, string Url)> StartStandInAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port. After StartAsync, app.Urls.Single() reads back the
        // one address actually bound.
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", .. args]);
        await app.StartAsync();
        return (app, app.Urls.Single());
    }

    [OneTimeSetUp]
    public async Task StartServer() => (_server, _url) = await StartStandInAsync("--Models", "qwen3,llama3.2");

    [OneTimeTearDown]
    public async Task StopServer() => await _server.DisposeAsync();

    /// <summary>
    /// Every request uses the first default prompt, the fixed two-line transcript and its first
    /// line as the question. OnFinished receives the finish reason the client reports.
    /// </summary>
    private static LlmRequest Request(Action<LlmFinishReason> onFinished, int? maxTokens = null) =>
        new(DefaultPrompts.All[0], Transcript) { Question = "Why did you pick Rust?", MaxTokens = maxTokens, OnFinished = onFinished };

    private static async Task<List<string>> CollectAsync(ILlmService service, LlmRequest request)
    {
        var chunks = new List<string>();
        // Chunks are kept separately, so tests can count them as well as join them.
        await foreach (var chunk in service.StreamAnswerAsync(request)) chunks.Add(chunk);
        return chunks;
    }

    [Test]
    public async Task Ollama_StreamsTheAnswerInOrder_AndReportsCompleted()
    {
        LlmFinishReason? finish = null;
        var service = new OpenAiCompatibleLlmService(OllamaServer.ChatEndpoint(_url), null, "llama3.2", new AppSettings());

        var chunks = await CollectAsync(service, Request(r => finish = r));

        var answer = string.Concat(chunks);
        Assert.That(chunks, Has.Count.GreaterThan(5));
        Assert.That(answer, Does.Contain("\"Why did you pick Rust?\""));
        // Both transcript lines must come back as bullets, the first before the second. The
        // Positive check makes the first IndexOf be neither -1 nor 0.
        Assert.That(answer.IndexOf("- [0:05] Them: Why did you pick Rust?"), Is.LessThan(answer.IndexOf("- [0:12] Me: Speed and safety.")).And.Positive);
        Assert.That(finish, Is.EqualTo(LlmFinishReason.Completed));
    }

    [Test]
    public async Task TinyMaxTokens_ReportsTruncated()
    {
        LlmFinishReason? finish = null;
        var service = new OpenAiCompatibleLlmService(OpenAiCompatibleServer.ChatEndpoint(_url), null, "qwen3", new AppSettings());

        var chunks = await CollectAsync(service, Request(r => finish = r, maxTokens: 3));

        // Exactly three chunks with MaxTokens 3 means the stream must yield one chunk per token
        // and stop at the limit.
        Assert.That(chunks, Has.Count.EqualTo(3));
        Assert.That(finish, Is.EqualTo(LlmFinishReason.Truncated));
    }

    [Test]
    public async Task Anthropic_StreamsFromAnthropicBaseUrl_AndReportsCompleted()
    {
        LlmFinishReason? finish = null;
        var previous = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        // Setting this variable to the local server's URL makes the Anthropic client send its
        // requests there. The finally block restores the previous value so other tests are
        // unaffected.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _url);
        try
        {
            var chunks = await CollectAsync(new AnthropicLlmService("any key", new AppSettings()), Request(r => finish = r));

            Assert.That(chunks, Has.Count.GreaterThan(5));
            Assert.That(string.Concat(chunks), Does.Contain("- [0:12] Me: Speed and safety."));
            Assert.That(finish, Is.EqualTo(LlmFinishReason.Completed));
        }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", previous); }
    }

    [Test]
    public void UnreachableServer_GivesTheUnreachableMessage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Starting and then stopping a listener leaves a port that was free a moment ago and now
        // has nothing listening, so the connection is refused.
        listener.Stop();
        var service = new OpenAiCompatibleLlmService(OllamaServer.ChatEndpoint($"127.0.0.1:{port}"), null, "llama3.2", new AppSettings(), "Can't reach Ollama.");

        var ex = Assert.ThrowsAsync<HttpRequestException>(() => CollectAsync(service, Request(_ => { })));

        Assert.That(ex!.Message, Is.EqualTo("Can't reach Ollama."));
        // An unreachable server must not count as a configuration failure, unlike the wrong key in
        // the next test.
        Assert.That(LlmFailure.IsConfiguration(ex), Is.False);
    }

    [Test]
    public async Task WrongKey_IsAConfigurationFailure_ForBothClients()
    {
        var (keyed, url) = await StartStandInAsync("--ApiKey", "right key");
        await using var _ = keyed;
        var custom = new OpenAiCompatibleLlmService(OpenAiCompatibleServer.ChatEndpoint(url), "wrong key", "qwen3", new AppSettings(), "Can't reach it.");
        var previous = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", url);
        try
        {
            var openAi = Assert.CatchAsync(() => CollectAsync(custom, Request(_ => { })));
            var anthropic = Assert.CatchAsync(() => CollectAsync(new AnthropicLlmService("wrong key", new AppSettings()), Request(_ => { })));

            Assert.That(LlmFailure.IsConfiguration(openAi!), Is.True, openAi!.ToString());
            Assert.That(LlmFailure.IsConfiguration(anthropic!), Is.True, anthropic!.ToString());
        }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", previous); }
    }

    [Test]
    public async Task ListModels_ReadsOllamasTags_AndTheOpenAiCompatibleList()
    {
        var (keyed, url) = await StartStandInAsync("--ApiKey", "k", "--Models", "qwen3,Llama3.2,llama3.2");
        await using var _ = keyed;

        // Both expected lists are sorted. The keyed server's case-only duplicate appears once,
        // spelled Llama3.2 as it was listed first, and its base URL is given with a trailing
        // "/v1/".
        Assert.That(await OllamaServer.ListModelsAsync(_url), Is.EqualTo(new[] { "llama3.2", "qwen3" }));
        Assert.That(await OpenAiCompatibleServer.ListModelsAsync(url + "/v1/", "k"), Is.EqualTo(new[] { "Llama3.2", "qwen3" }));
        Assert.That(OpenAiCompatibleServer.NormalizeBaseUrl(""), Is.Empty);
    }
}
