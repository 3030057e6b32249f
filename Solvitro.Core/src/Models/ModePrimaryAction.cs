namespace Solvitro.Core.Models;

/// <summary>
/// The main action a mode offers.
/// </summary>
public enum ModePrimaryAction
{
    /// <summary>
    /// Answers the most recent question in the transcript.
    /// </summary>
    AnswerLastQuestion,
    UpdateNotes,
    ExplainLastTerm,
}
