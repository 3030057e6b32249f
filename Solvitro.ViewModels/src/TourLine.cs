using System;

namespace Solvitro.ViewModels;

/// <summary>One step on the tour rail: when it starts, and whether it is the user's own (<c>IsMe</c>).</summary>
public readonly record struct TourLine(DateTimeOffset Start, bool IsMe);
