/*
 * Pairs recognized text and its time span with the raw audio samples.
 */
using System;

namespace Solvitro.Core.Models;

public sealed record FinalizedUtterance(
    string Text,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    float[] Audio,
    int SampleRate)
{
    /// <summary>
    /// For example, 32000 samples at 16000 Hz give 2.0 seconds.
    /// </summary>
    public double DurationSeconds => (double)Audio.Length / SampleRate;
}
