namespace Solvitro.Core.Llm;

/// <summary>
/// Builds the prompts a request turns into, shared by every client so that providers do not drift apart.
/// </summary>
public static class LlmPrompt
{
    /// <summary>Appends the caller's extra context to the system prompt, in its own labelled block.</summary>
    public static string BuildSystem(PromptTemplate template, string extraContext) =>
        string.IsNullOrWhiteSpace(extraContext)
            ? template.SystemPrompt
            : template.SystemPrompt + "\n\nBackground context for this conversation (provided by the user):\n" + extraContext.Trim();

    /// <summary>Renders the template, then appends <see cref="LlmRequest.Directive"/> (when set) so it ends the user message.
    /// Trimmed at the join only.</summary>
    public static string BuildUser(LlmRequest request)
    {
        var rendered = request.Template.Render(request.Transcript, request.Question, request.Notes, request.Anchors);
        // Only the directive is trimmed; the rendered template keeps its own whitespace, and a
        // blank line separates the two.
        return string.IsNullOrWhiteSpace(request.Directive) ? rendered : rendered + "\n\n" + request.Directive.Trim();
    }
}
