namespace Solvitro.Avalonia.Desktop.Platform;

internal static partial class CoreAudio
{
    /// <summary>
    /// Adds up NumberChannels over an AudioBufferList of <paramref name="size"/> bytes, stopping at
    /// the blob's end should the declared buffer count run past it.
    /// </summary>
    public static unsafe int SumChannels(nint blob, uint size)
    {
        if (size < sizeof(uint))
        {
            return 0;
        }
        var head = (AudioBufferListHead*)blob;
        var total = 0;
        for (var i = 0; i < head->NumberBuffers; i++)
        {
            var offset = BufferListFirstBufferOffset + i * sizeof(AudioBuffer);
            if (offset + sizeof(AudioBuffer) > size)
            {
                break;
            }
            total += (int)((AudioBuffer*)(blob + offset))->NumberChannels;
        }
        return total;
    }
}
