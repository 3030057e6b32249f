namespace Solvitro.Core.Llm;

/// <summary>Which part of the transcript goes along with a request.</summary>
public enum ContextMode
{
    /// <summary>
    /// Only the last N parts of the transcript; N is chosen elsewhere.
    /// </summary>
    LastN,
    WholeTranscript,
    /// <summary>
    /// Only the latest question asked by someone other than the user.
    /// </summary>
    LastQuestionFromOthers,
}
