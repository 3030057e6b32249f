using System.Collections.Concurrent;

namespace Solvitro.Core.Speech;

/// <summary>
/// Computes a speaker embedding - a fixed-length voice feature vector - for one utterance.
/// </summary>
public interface IEmbeddingExtractor : IDisposable
{
    /// <summary>The length of the vectors this model produces.</summary>
    int Dim { get; }

    /// <summary>
    /// samples: one whole utterance, mono PCM in [-1,1]; sampleRate: its rate in samples per second.
    /// </summary>
    float[] Compute(float[] samples, int sampleRate);
}
