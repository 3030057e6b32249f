namespace Solvitro.Core.Speech;

/// <summary>
/// Cosine similarity between speaker embeddings — the pure core, kept apart from
/// any disk or library so it is unit-testable.
/// </summary>
public static class EmbeddingMath
{
    /// <summary>
    /// Cosine similarity of two embedding vectors — 1.0 identical, ~0 unrelated,
    /// lower for different speakers. Returns -1 for a length mismatch or a
    /// zero-norm vector so a malformed input can never outrank a real candidate.
    /// </summary>
    public static double CosineSimilarity(float[] a, float[] b)
    {
        // A zero-length or mismatched pair scores -1, below any real similarity.
        if (a.Length == 0 || a.Length != b.Length) return -1;
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // Accumulating in double avoids float precision loss over long embeddings.
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        // Example: [1,0] and [1,1] give 1 / (1 × 1.414) ≈ 0.707.
        return na <= 0 || nb <= 0 ? -1 : dot / (Math.Sqrt(na) * Math.Sqrt(nb));
    }
}
