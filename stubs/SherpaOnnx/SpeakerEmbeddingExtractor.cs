// Stand-in for sherpa-onnx's .NET binding: the speaker embedding extractor, computed from the audio's short-time spectrum.
namespace SherpaOnnx;

public class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
    public string Provider { get; set; } = "cpu";
}

/// <summary>
/// A voice vector from the spectrum: the mean log energy of mel bands over the voiced 25 ms frames, less its
/// least-squares line over the bands, so loudness and the tilt every voice shares drop out. What stays is the shape
/// the speaker's vocal tract gives the spectrum: similar from one stretch of their speech to the next, and
/// different for another voice.
/// </summary>
public class SpeakerEmbeddingExtractor : IDisposable
{
    private const int Bands = 32, Window = 400, Hop = 160, Fft = 512;
    /// <summary>Voiced frames needed before a vector is trusted (a quarter second).</summary>
    private const int MinVoicedFrames = 25;
    private static readonly float[][] MelBank = BuildMelBank();

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config) => ModelFiles.Require(config.Model);

    public int Dim => Bands;

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) => VoicedFrames(stream).Count >= MinVoicedFrames;

    public float[] Compute(OnlineStream stream)
    {
        var frames = VoicedFrames(stream);
        if (frames.Count == 0) return new float[Bands];
        var mean = new double[Bands];
        foreach (var f in frames) for (int b = 0; b < Bands; b++) mean[b] += f[b] / frames.Count;
        // Least-squares line over the bands: its height is loudness, its slope the common downward tilt of speech.
        double centre = (Bands - 1) / 2.0, level = mean.Average(), slope = 0, norm = 0;
        for (int b = 0; b < Bands; b++) { slope += (b - centre) * (mean[b] - level); norm += (b - centre) * (b - centre); }
        slope /= norm;
        var vector = new float[Bands];
        for (int b = 0; b < Bands; b++) vector[b] = (float)(mean[b] - level - slope * (b - centre));
        return vector;
    }

    /// <summary>Log mel energies of the frames within 30 dB of the loudest one.</summary>
    private static List<double[]> VoicedFrames(OnlineStream stream)
    {
        var samples = stream.Samples;
        var frames = new List<double[]>();
        var energies = new List<double>();
        var re = new double[Fft];
        var im = new double[Fft];
        for (int start = 0; start + Window <= samples.Count; start += Hop)
        {
            Array.Clear(re);
            Array.Clear(im);
            double energy = 0;
            for (int i = 0; i < Window; i++)
            {
                double x = samples[start + i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Window - 1)));
                re[i] = x;
                energy += x * x;
            }
            Transform(re, im);
            var bands = new double[Bands];
            for (int b = 0; b < Bands; b++)
            {
                double sum = 1e-10;
                for (int k = 0; k < MelBank[b].Length; k++) sum += MelBank[b][k] * (re[k] * re[k] + im[k] * im[k]);
                bands[b] = 10 * Math.Log10(sum);
            }
            frames.Add(bands);
            energies.Add(10 * Math.Log10(energy + 1e-10));
        }
        if (frames.Count == 0) return frames;
        // Absolute floor: -60 dB full scale over a 400-sample window; relative floor: 30 dB under the loudest frame.
        double floor = Math.Max(energies.Max() - 30, 10 * Math.Log10(Window * 1e-6));
        return frames.Where((_, i) => energies[i] >= floor).ToList();
    }

    private static float[][] BuildMelBank()
    {
        static double Mel(double hz) => 2595 * Math.Log10(1 + hz / 700);
        static double Hz(double mel) => 700 * (Math.Pow(10, mel / 2595) - 1);
        double lo = Mel(80), hi = Mel(7600);
        var edges = Enumerable.Range(0, Bands + 2).Select(i => Hz(lo + (hi - lo) * i / (Bands + 1)) * Fft / Audio16k.Rate).ToArray();
        var bank = new float[Bands][];
        for (int b = 0; b < Bands; b++)
        {
            bank[b] = new float[Fft / 2 + 1];
            for (int k = 0; k <= Fft / 2; k++)
            {
                double w = k < edges[b + 1] ? (k - edges[b]) / (edges[b + 1] - edges[b]) : (edges[b + 2] - k) / (edges[b + 2] - edges[b + 1]);
                bank[b][k] = (float)Math.Max(0, w);
            }
        }
        return bank;
    }

    /// <summary>In-place radix-2 FFT.</summary>
    private static void Transform(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2 * Math.PI / len;
            for (int i = 0; i < n; i += len)
                for (int k = 0; k < len / 2; k++)
                {
                    double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                    int a = i + k, b = a + len / 2;
                    double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                }
        }
    }

    public void Dispose() => GC.SuppressFinalize(this);
}
