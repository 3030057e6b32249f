namespace Solvitro.Core.Llm;

/// <summary>
/// A named prompt: the system prompt, and the user message with its single-brace placeholders
/// ({transcript}, {question}, {notes}, {anchors}) filled by <see cref="Render"/>.
/// </summary>
public sealed record PromptTemplate
{
    public PromptTemplate(string name, string systemPrompt, string userTemplate, ContextMode defaultContext, bool includeProfile = false)
    {
        Name = name;
        SystemPrompt = systemPrompt;
        UserTemplate = userTemplate;
        DefaultContext = defaultContext;
        IncludeProfile = includeProfile;
    }

    public string Name { get; init; }
    public string SystemPrompt { get; init; }
    public string UserTemplate { get; init; }
    public ContextMode DefaultContext { get; init; }

    /// <summary>Whether the user's profile goes along as background.</summary>
    public bool IncludeProfile { get; init; }

    /// <summary>The context lines carry <c>[stamp]</c>s that the model may cite (see <see cref="Citations"/>).</summary>
    public bool Cites { get; init; }

    public PromptTemplate WithCitations() => this with { Cites = true };

    public string Render(string transcript, string question, string notes, string anchors) =>
        UserTemplate
            .Replace("{transcript}", transcript ?? string.Empty)
            .Replace("{question}", question ?? string.Empty)
            .Replace("{notes}", notes ?? string.Empty)
            .Replace("{anchors}", anchors ?? string.Empty);
}
