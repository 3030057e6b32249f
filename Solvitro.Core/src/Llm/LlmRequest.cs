namespace Solvitro.Core.Llm;

/// <summary>
/// A single prompt to run. <paramref name="Transcript"/> is the context (the whole record, or its tail) and
/// <see cref="Question"/> is what the model is asked about - kept apart (see <see cref="ContextBuilder"/>).
/// <see cref="Notes"/> is the caller's notes (the template's {notes}) and <see cref="Anchors"/> the template's {anchors}.
/// </summary>
public sealed record LlmRequest(PromptTemplate Template, string Transcript)
{
    /// <summary>
    /// An empty question still renders; only the template decides what a blank {question} looks
    /// like.
    /// </summary>
    public string Question { get; init; } = string.Empty;
    /// <summary>
    /// Notes, Anchors, ExtraContext and Directive stay null unless set; the prompt builders treat
    /// null and blank alike for ExtraContext and Directive.
    /// </summary>
    public string Notes { get; init; }
    public string Anchors { get; init; }

    /// <summary>Extra background for this run, added to the system prompt (see <see cref="LlmPrompt.BuildSystem"/>).</summary>
    public string ExtraContext { get; init; }

    /// <summary>Appended, trimmed, after the rendered template in the user message; blank means none.</summary>
    public string Directive { get; init; }

    /// <summary>Asks for a short reasoning pass where the provider offers one. Default on.</summary>
    public bool LowEffort { get; init; } = true;

    /// <summary>The caller's output cap. null leaves the client's own default.</summary>
    public int? MaxTokens { get; init; }

    /// <summary>Told how the provider's turn ended, when the client reports it.</summary>
    public System.Action<LlmFinishReason> OnFinished { get; init; }
}
