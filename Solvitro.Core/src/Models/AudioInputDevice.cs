namespace Solvitro.Core.Models;

/// <summary>A capture device (microphone, line-in, virtual/loopback input, …).</summary>
public sealed record AudioInputDevice(string Id, string Name)
{
    /// <summary>
    /// Combo boxes and bindings show the device by its Name, while Id is what gets stored.
    /// </summary>
    public override string ToString() => Name;
}
