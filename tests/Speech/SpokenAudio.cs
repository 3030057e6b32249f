/*
 * Makes test speech by running espeak-ng into a temporary WAV, then walks that file's chunks and
 * resamples its 16-bit samples to 16 kHz floats; the WAV is deleted whether reading succeeds or
 * throws. Also gives zero-filled silence and empty model files in a fresh temp folder.
 */
using System.Diagnostics;

namespace Solvitro.Tests.Speech;

/// <summary>Speech made at test time with espeak-ng, as 16 kHz mono floats; and empty stand-ins for model files.</summary>
internal static class SpokenAudio
{
    public static float[] Say(string voice, string text)
    {
        // A new GUID per call keeps concurrent calls from writing the same file.
        var wav = Path.Combine(Path.GetTempPath(), $"solvitro-say-{Guid.NewGuid():N}.wav");
        try
        {
            var start = new ProcessStartInfo("espeak-ng") { ArgumentList = { "-v", voice, "-s", "140", "-w", wav, text } };
            using (var process = Process.Start(start)!) process.WaitForExit();
            return Read16k(File.ReadAllBytes(wav));
        }
        finally { File.Delete(wav); }
    }

    public static float[] Silence(double seconds) => new float[(int)(seconds * 16000)];

    /// <summary>Empty files under a fresh temp folder: the stand-in checks only that model files exist.</summary>
    public static string[] ModelFiles(params string[] names)
    {
        var dir = Directory.CreateTempSubdirectory("solvitro-models-").FullName;
        return names.Select(name => { var path = Path.Combine(dir, name); File.WriteAllBytes(path, []); return path; }).ToArray();
    }

    /// <summary>A 16-bit mono PCM WAV, resampled to 16 kHz by linear interpolation.</summary>
    private static float[] Read16k(byte[] wav)
    {
        int rate = 0;
        // Chunks start after the 12-byte RIFF header; the rate is read from the "fmt " chunk,
        // which must come before "data".
        for (int pos = 12; pos + 8 <= wav.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            // The declared length is clamped to the bytes left, so reads stay inside the array.
            int length = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8);
            if (id == "fmt ") rate = BitConverter.ToInt32(wav, pos + 12);
            if (id == "data")
            {
                // For example, 44100 data bytes at 22050 Hz are 22050 samples, giving 22050 ×
                // 16000 / 22050 = 16000 outputs.
                var output = new float[(int)((long)(length / 2) * 16000 / rate)];
                for (int i = 0; i < output.Length; i++)
                {
                    double x = i * (double)rate / 16000;
                    int j = (int)x;
                    float a = BitConverter.ToInt16(wav, pos + 8 + 2 * j) / 32768f;
                    // The last input sample has no successor, so it is paired with itself.
                    float b = j + 1 < length / 2 ? BitConverter.ToInt16(wav, pos + 10 + 2 * j) / 32768f : a;
                    output[i] = (float)(a + (b - a) * (x - j));
                }
                return output;
            }
            pos += 8 + length;
        }
        throw new InvalidDataException("espeak-ng wrote no audio.");
    }
}
