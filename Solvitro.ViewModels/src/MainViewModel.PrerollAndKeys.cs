/*
 * Holds a 90-second preroll limit and a check that returns an API key or fails with a message
 * naming its provider and environment variable.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    private static readonly TimeSpan MaxPreroll = TimeSpan.FromSeconds(90);

    /// <summary>
    /// A whitespace-only key counts as missing; a valid key is returned untrimmed.
    /// </summary>
    internal static string RequireKey(string? key, string provider, string envVar) =>
        !string.IsNullOrWhiteSpace(key)
            ? key
            : throw new InvalidOperationException($"No {provider} API key configured. Set it in Settings, or set the {envVar} environment variable.");
}
