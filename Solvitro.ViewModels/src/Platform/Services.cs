namespace Solvitro.ViewModels.Platform;

/// <summary>The inert no-op player.</summary>
#pragma warning disable CA1812
public sealed class NoAudioPlayer : IAudioPlayer // instantiated by the NoAudioPlayer.Instance readonly field below
{
    /// <summary>The shared instance.</summary>
    public static readonly NoAudioPlayer Instance = new();

    /// <inheritdoc />
    public Task<bool> PlayAsync(float[] samples, int sampleRate, CancellationToken ct = default) => Task.FromResult(false);
}
#pragma warning restore CA1812

/// <summary>
/// One typed file-filter choice: a display name plus its extensions.
/// </summary>
public sealed record FileTypeChoice(string Name, IReadOnlyList<string> Extensions);
