namespace Solvitro.Core.Persistence;

/// <summary>
/// One speaker as stored on disk, with its colour and embedding flattened
/// into JSON-friendly primitives.
/// </summary>
public sealed record PersistedSpeaker(
    string Id,
    string Name,
    bool IsMe,
    /// <summary>Hex color like "#7BD4C0".</summary>
    string? ColorHex,
    int SegmentCount,
    /// <summary>Optional embedding centroid.</summary>
    float[]? Centroid,
    int CentroidSampleCount,
    /// <summary>
    /// True when the user has explicitly pinned this speaker's identity.
    /// Defaults to false to keep older sessions loadable.
    /// </summary>
    bool Locked = false
);
