namespace Solvitro.Core.Speech;

/// <summary>Restores punctuation and casing on already-recognized text.</summary>
public interface IPunctuator : IDisposable
{
    /// <summary>
    /// Takes recognized text and returns it with punctuation and casing restored.
    /// </summary>
    string Punctuate(string text);
}
