namespace Solvitro.ViewModels;

/// <summary>
/// One interview question and the answer the assistant drafted for it, each holding its own text.
/// <see cref="Title"/> and <see cref="At"/> optionally describe the session it came from.
/// </summary>
public sealed record QaPair(string Question, string Answer, string? Title = null, DateTimeOffset? At = null);
