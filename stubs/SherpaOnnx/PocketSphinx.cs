// Stand-in for sherpa-onnx's .NET binding: the pocketsphinx decoder that its recognizers hand speech to.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>
/// One pocketsphinx decoder (Debian packages libpocketsphinx3 and pocketsphinx-en-us) with the US English
/// acoustic model, language model and dictionary. Calls are serialised, so streams may decode from any thread.
/// </summary>
internal sealed class PocketSphinx : IDisposable
{
    public const string ModelDir = "/usr/share/pocketsphinx/model/en-us";
    private const string Ps = "libpocketsphinx.so.3";
    private const string Base = "libsphinxbase.so.3";

    [DllImport(Base)] private static extern void err_set_logfp(nint stream);
    [DllImport(Base)] private static extern nint cmd_ln_parse_r(nint inout, nint defn, int argc, string[] argv, int strict);
    [DllImport(Base)] private static extern int cmd_ln_free_r(nint config);
    [DllImport(Ps)] private static extern nint ps_args();
    [DllImport(Ps)] private static extern nint ps_init(nint config);
    [DllImport(Ps)] private static extern int ps_free(nint ps);
    [DllImport(Ps)] private static extern int ps_start_utt(nint ps);
    [DllImport(Ps)] private static extern int ps_process_raw(nint ps, short[] data, nuint count, int noSearch, int fullUtt);
    [DllImport(Ps)] private static extern int ps_end_utt(nint ps);
    [DllImport(Ps)] private static extern nint ps_get_hyp(nint ps, out int score);

    private readonly object _gate = new();
    private nint _ps;
    private object? _owner;

    public PocketSphinx()
    {
        foreach (var file in new[] { "en-us/mdef", "en-us.lm.bin", "cmudict-en-us.dict" })
            if (!File.Exists(Path.Combine(ModelDir, file)))
                throw new FileNotFoundException($"pocketsphinx's US English model is missing (install pocketsphinx-en-us): {file}");
        err_set_logfp(0); // no log chatter on stderr
        string[] argv =
        [
            "-hmm", Path.Combine(ModelDir, "en-us"),
            "-lm", Path.Combine(ModelDir, "en-us.lm.bin"),
            "-dict", Path.Combine(ModelDir, "cmudict-en-us.dict"),
            "-samprate", "16000",
        ];
        var config = cmd_ln_parse_r(0, ps_args(), argv.Length, argv, 1);
        if (config == 0) throw new InvalidOperationException("pocketsphinx rejected its configuration.");
        _ps = ps_init(config);
        cmd_ln_free_r(config); // the decoder keeps its own reference
        if (_ps == 0) throw new InvalidOperationException("pocketsphinx failed to load its model.");
    }

    /// <summary>
    /// Feeds 16 kHz audio to the utterance of <paramref name="owner"/> (started on first use) and returns the running
    /// hypothesis. Another owner's open utterance is ended first, so each owner's words come from its own audio.
    /// </summary>
    public string Feed(object owner, ReadOnlySpan<float> samples, bool fullUtterance = false)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ps == 0, this);
            if (!ReferenceEquals(_owner, owner))
            {
                if (_owner is not null) ps_end_utt(_ps);
                if (ps_start_utt(_ps) < 0) throw new InvalidOperationException("pocketsphinx could not start an utterance.");
                _owner = owner;
            }
            var pcm = new short[samples.Length];
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            if (pcm.Length > 0 && ps_process_raw(_ps, pcm, (nuint)pcm.Length, 0, fullUtterance ? 1 : 0) < 0)
                throw new InvalidOperationException("pocketsphinx failed to process audio.");
            return Hypothesis();
        }
    }

    /// <summary>Ends the owner's utterance and returns its final hypothesis ("" when it had none open).</summary>
    public string End(object owner)
    {
        lock (_gate)
        {
            if (_ps == 0 || !ReferenceEquals(_owner, owner)) return string.Empty;
            ps_end_utt(_ps);
            _owner = null;
            return Hypothesis();
        }
    }

    private string Hypothesis() => Marshal.PtrToStringUTF8(ps_get_hyp(_ps, out _)) ?? string.Empty;

    public void Dispose()
    {
        lock (_gate)
        {
            if (_ps == 0) return;
            if (_owner is not null) ps_end_utt(_ps);
            ps_free(_ps);
            _ps = 0;
            _owner = null;
        }
    }
}

/// <summary>Checks that each model file a config names exists; the files themselves are not read.</summary>
internal static class ModelFiles
{
    public static void Require(params string?[] paths)
    {
        foreach (var path in paths)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A model file path is empty.");
            if (!File.Exists(path)) throw new FileNotFoundException($"Model file not found: {path}", path);
        }
    }
}

/// <summary>Brings audio at any rate to the 16 kHz every part of the stand-in works at (linear interpolation).</summary>
internal static class Audio16k
{
    public const int Rate = 16000;

    public static float[] From(int sampleRate, float[] samples)
    {
        if (sampleRate == Rate || samples.Length == 0) return (float[])samples.Clone();
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        var output = new float[(int)((long)samples.Length * Rate / sampleRate)];
        double step = (double)sampleRate / Rate;
        for (int i = 0; i < output.Length; i++)
        {
            double pos = i * step;
            int j = (int)pos;
            float next = j + 1 < samples.Length ? samples[j + 1] : samples[j];
            output[i] = (float)(samples[j] + (next - samples[j]) * (pos - j));
        }
        return output;
    }
}
