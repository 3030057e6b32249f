namespace Solvitro.Core.Models;

/// <summary>
/// Transcription quality presets, plus Custom for user-chosen settings.
/// </summary>
public enum TranscriptionPreset { Fast, Balanced, Best, Custom }
