using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Solvitro.Core.Models;

/// <summary>One model the pipeline needs, with its path relative to the models root.</summary>
public readonly record struct RequiredModel(string Label, string RelativePath);

/// <summary>
/// Downloads the speech models the pipeline needs and lays them out under the models root.
/// Sources are the public sherpa-onnx GitHub releases. The installer is idempotent: present
/// models are skipped.
/// </summary>
public sealed class ModelInstaller
{
    // The streaming transducer ASR model (English zipformer) as a .tar.bz2 archive.
    private const string AsrTarUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" +
        "sherpa-onnx-streaming-zipformer-en-2023-06-26.tar.bz2";

    // A speaker-embedding model for the voiceprint step, a bare .onnx release asset.
    private const string SpeakerUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/" +
        "wespeaker_en_voxceleb_resnet34_LM.onnx";

    // A GTCRN speech-enhancement (denoise) model — like the speaker model, a bare .onnx
    // release asset rather than an archive.
    private const string DenoiseUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/speech-enhancement-models/" +
        "gtcrn_simple.onnx";

    // A small English punctuation model. It ships as .onnx files plus a bpe vocab inside a
    // .tar.bz2 archive, so install fetches the archive, extracts it with the system tar, and takes
    // the model + vocab out.
    private const string PunctTarUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/punctuation-models/" +
        "sherpa-onnx-online-punct-en-2024-08-06.tar.bz2";

    /// <summary>
    /// Shared by every download this instance makes; an injected client keeps its own timeout.
    /// </summary>
    private readonly HttpClient _http;

    public ModelInstaller(HttpClient? http = null)
    {
        // Thirty minutes rather than the default 100 seconds, since the default would cut off
        // large archives such as the Parakeet one partway through.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>The five models the pipeline actually loads, as settings-relative paths.</summary>
    public static IReadOnlyList<RequiredModel> Required(AppSettings settings) => new[]
    {
        new RequiredModel("ASR encoder", settings.EncoderPath),
        new RequiredModel("ASR decoder", settings.DecoderPath),
        new RequiredModel("ASR joiner", settings.JoinerPath),
        new RequiredModel("tokens", settings.TokensPath),
        new RequiredModel("speaker model", settings.SpeakerModelPath),
    };

    /// <summary>
    /// A path counts as missing only when no file exists there; a truncated or empty file still
    /// counts as present.
    /// </summary>
    public static IReadOnlyList<RequiredModel> MissingRequired(string modelsRoot, AppSettings settings) =>
        Required(settings)
            .Where(m => !File.Exists(ModelPaths.Resolve(modelsRoot, m.RelativePath)))
            .ToList();

    public static bool RequiredModelsPresent(string modelsRoot, AppSettings settings) =>
        MissingRequired(modelsRoot, settings).Count == 0;

    /// <summary>
    /// Download whatever required models are missing into <paramref name="modelsRoot"/>.
    /// Idempotent: a complete set is a no-op. <paramref name="progress"/> receives short phase/percent lines.
    /// </summary>
    public async Task InstallRequiredAsync(
        string modelsRoot,
        AppSettings settings,
        IProgress<string>? progress,
        CancellationToken ct = default)
    {
        // Labels are matched by string below, so they must stay identical to the ones in Required.
        var missing = MissingRequired(modelsRoot, settings).Select(m => m.Label).ToHashSet();
        if (missing.Count == 0)
        {
            progress?.Report("Speech models are already installed.");
            return;
        }

        // The encoder's folder is taken as the ASR folder, and InstallAsrAsync writes all four ASR
        // files there under fixed names, so the decoder, joiner and tokens settings must point
        // into that same folder with those names.
        string asrDir = Path.GetDirectoryName(ModelPaths.Resolve(modelsRoot, settings.EncoderPath))!;
        string speakerPath = ModelPaths.Resolve(modelsRoot, settings.SpeakerModelPath);
        Directory.CreateDirectory(asrDir);
        Directory.CreateDirectory(Path.GetDirectoryName(speakerPath)!);

        // The four ASR files come from one archive, so losing any one of them fetches and rewrites
        // all four.
        bool needsAsr = missing.Contains("ASR encoder") || missing.Contains("ASR decoder")
            || missing.Contains("ASR joiner") || missing.Contains("tokens");
        if (needsAsr)
            await InstallAsrAsync(asrDir, progress, ct).ConfigureAwait(false);

        if (missing.Contains("speaker model"))
        {
            progress?.Report("Downloading speaker model…");
            await DownloadToFileAsync(SpeakerUrl, speakerPath, "speaker model", progress, ct)
                .ConfigureAwait(false);
        }

        progress?.Report("Speech models installed.");
    }

    /// <summary>
    /// The denoise model (GTCRN ONNX) is optional, so it installs through a separate, idempotent
    /// path (the one model not in the speech bundle).
    /// </summary>
    public static bool DenoiseModelPresent(string modelsRoot, AppSettings settings) =>
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.DenoiseModelPath));

    /// <summary>
    /// Unlike the bundled models, the denoise model is a single .onnx file, so it downloads
    /// directly to its destination with no extraction step.
    /// </summary>
    public async Task InstallDenoiseAsync(
        string modelsRoot, AppSettings settings, IProgress<string>? progress, CancellationToken ct = default)
    {
        string dest = ModelPaths.Resolve(modelsRoot, settings.DenoiseModelPath);
        if (File.Exists(dest))
        {
            progress?.Report("Denoise model already installed.");
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        await DownloadToFileAsync(DenoiseUrl, dest, "denoise model", progress, ct).ConfigureAwait(false);
        progress?.Report("Denoise model installed.");
    }

    /// <summary>
    /// The punctuation model is optional like the denoise model. Present means BOTH the .onnx and
    /// the BPE .vocab are on disk — a model without its vocab cannot run.
    /// </summary>
    public static bool PunctuationModelPresent(string modelsRoot, AppSettings settings) =>
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.PunctuationModelPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.PunctuationVocabPath));

    /// <summary>
    /// Download + extract the punctuation archive and copy its model (plain preferred, int8 as
    /// fallback) and its bpe vocab into the two fixed settings paths, so the service finds them
    /// wherever the archive named them.
    /// </summary>
    public async Task InstallPunctuationAsync(
        string modelsRoot, AppSettings settings, IProgress<string>? progress, CancellationToken ct = default)
    {
        // When only one of the pair exists, both are downloaded and copied again.
        if (PunctuationModelPresent(modelsRoot, settings))
        {
            progress?.Report("Punctuation model already installed.");
            return;
        }

        string modelDest = ModelPaths.Resolve(modelsRoot, settings.PunctuationModelPath);
        string vocabDest = ModelPaths.Resolve(modelsRoot, settings.PunctuationVocabPath);
        Directory.CreateDirectory(Path.GetDirectoryName(modelDest)!);

        // A unique temp folder per call keeps concurrent or leftover runs from mixing files.
        string work = Path.Combine(Path.GetTempPath(), "vt-punct-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string archive = Path.Combine(work, "punct.tar.bz2");
            progress?.Report("Downloading punctuation model…");
            await DownloadToFileAsync(PunctTarUrl, archive, "punctuation model", progress, ct)
                .ConfigureAwait(false);
            progress?.Report("Extracting punctuation model…");
            await ExtractTarAsync(archive, work, ct).ConfigureAwait(false);

            // The punctuation model takes the plain file first, which is the opposite order from
            // Parakeet and Whisper.
            var (plain, int8) = SelectVariants(Directory.GetFiles(work, "*.onnx", SearchOption.AllDirectories), "model");
            string model = plain ?? int8 ?? throw new InvalidDataException(
                "The punctuation archive did not contain a model.");
            // When the archive holds several .vocab files, the first one found is used.
            string vocab = Directory.GetFiles(work, "*.vocab", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The punctuation archive did not contain a bpe vocab.");

            // Files are copied out before the finally block deletes the work folder; once the copy
            // succeeds they no longer depend on it.
            File.Copy(model, modelDest, overwrite: true);
            File.Copy(vocab, vocabDest, overwrite: true);
            progress?.Report("Punctuation model installed.");
        }
        finally
        {
            // A failed cleanup is swallowed so that it cannot hide the install result or the
            // original exception.
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    // ---- The Parakeet offline tier: one model folder ----------------------------------------
    // A multi-file offline transducer, installed with the same download/extract recipe as the
    // punctuation tier: fetch one sherpa-onnx .tar.bz2, extract, pick the .onnx per component
    // (int8 variant preferred, plain as fallback), copy model + tokens into settings paths.
    private const string ParakeetTarUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" +
        "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8.tar.bz2";

    /// <summary>
    /// The Parakeet model folder is optional like the denoise and punctuation models. Present
    /// means ALL FOUR files are on disk — a transducer without its tokens cannot run.
    /// </summary>
    public static bool ParakeetModelPresent(string modelsRoot, AppSettings settings) =>
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.ParakeetEncoderPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.ParakeetDecoderPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.ParakeetJoinerPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.ParakeetTokensPath));

    /// <summary>
    /// Download + extract the Parakeet model archive and place the encoder / decoder / joiner ONNX
    /// files (int8 preferred) plus the tokens file into the four fixed settings paths.
    /// Idempotent: all four present = no-op.
    /// </summary>
    public async Task InstallParakeetAsync(
        string modelsRoot, AppSettings settings, IProgress<string>? progress, CancellationToken ct = default)
    {
        // A partial set downloads the whole archive and overwrites all four files.
        if (ParakeetModelPresent(modelsRoot, settings))
        {
            progress?.Report("Parakeet model already installed.");
            return;
        }

        // Only the encoder's folder is created, so the decoder, joiner and tokens paths must sit
        // in that same folder or the copy fails.
        Directory.CreateDirectory(Path.GetDirectoryName(ModelPaths.Resolve(modelsRoot, settings.ParakeetEncoderPath))!);

        string work = Path.Combine(Path.GetTempPath(), "vt-parakeet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string archive = Path.Combine(work, "parakeet.tar.bz2");
            progress?.Report("Downloading Parakeet model (~640 MB)…");
            await DownloadToFileAsync(ParakeetTarUrl, archive, "Parakeet model", progress, ct)
                .ConfigureAwait(false);
            progress?.Report("Extracting Parakeet model…");
            await ExtractTarAsync(archive, work, ct).ConfigureAwait(false);

            var onnxCandidates = Directory.GetFiles(work, "*.onnx", SearchOption.AllDirectories);

            // Tokens are found before any model file is copied, so an archive without them leaves
            // the destination folder unchanged.
            string tokens = Directory.GetFiles(work, "tokens.txt", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The Parakeet archive did not contain tokens.txt.");

            // The int8 variant of each component is preferred; a plain file is the fallback.
            foreach (var (kind, relative) in new[]
            {
                ("encoder", settings.ParakeetEncoderPath),
                ("decoder", settings.ParakeetDecoderPath),
                ("joiner", settings.ParakeetJoinerPath),
            })
            {
                // Kinds are matched as substrings of the file name, so any file whose name
                // contains "decoder" or "joiner" is a candidate.
                var (plain, int8) = SelectVariants(onnxCandidates, kind);
                // Int8 is tried first, so a plain file is used only when the archive holds no int8
                // build of that component.
                string source = int8 ?? plain ?? throw new InvalidDataException(
                    $"The Parakeet archive did not contain a '{kind}' model.");
                File.Copy(source, ModelPaths.Resolve(modelsRoot, relative), overwrite: true);
            }
            File.Copy(tokens, ModelPaths.Resolve(modelsRoot, settings.ParakeetTokensPath), overwrite: true);
            progress?.Report("Parakeet model installed.");
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    // ---- The Whisper offline tier: one model folder ------------------------------------------
    // Whisper ONNX exports — the tiny.en model, English-only: fetch one sherpa-onnx .tar.bz2,
    // extract, pick the .onnx per component (int8 variant preferred for latency, plain as
    // fallback), copy encoder + decoder + tokens into the three settings paths.
    private const string WhisperTarUrl =
        "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" +
        "sherpa-onnx-whisper-tiny.en.tar.bz2";

    /// <summary>
    /// The Whisper model folder is optional like the Parakeet, punctuation and denoise models.
    /// Present means ALL THREE files are on disk — a model without its tokens cannot run.
    /// </summary>
    public static bool WhisperModelPresent(string modelsRoot, AppSettings settings) =>
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.WhisperEncoderPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.WhisperDecoderPath)) &&
        File.Exists(ModelPaths.Resolve(modelsRoot, settings.WhisperTokensPath));

    /// <summary>
    /// Download + extract the Whisper model archive and place the encoder / decoder ONNX files
    /// (int8 preferred) plus the tokens file into the three fixed settings paths.
    /// Idempotent: all three present = no-op. Nothing beyond encoder/decoder/tokens is kept.
    /// </summary>
    public async Task InstallWhisperAsync(
        string modelsRoot, AppSettings settings, IProgress<string>? progress, CancellationToken ct = default)
    {
        if (WhisperModelPresent(modelsRoot, settings))
        {
            progress?.Report("Whisper model already installed.");
            return;
        }

        // Only the encoder's folder is created, so the decoder and tokens paths must sit in that
        // same folder.
        Directory.CreateDirectory(Path.GetDirectoryName(ModelPaths.Resolve(modelsRoot, settings.WhisperEncoderPath))!);

        string work = Path.Combine(Path.GetTempPath(), "vt-whisper-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string archive = Path.Combine(work, "whisper.tar.bz2");
            progress?.Report("Downloading Whisper model (~100 MB)…");
            await DownloadToFileAsync(WhisperTarUrl, archive, "Whisper model", progress, ct)
                .ConfigureAwait(false);
            progress?.Report("Extracting Whisper model…");
            await ExtractTarAsync(archive, work, ct).ConfigureAwait(false);

            var onnxCandidates = Directory.GetFiles(work, "*.onnx", SearchOption.AllDirectories);

            // The tokens file (`tiny.en-tokens.txt`).
            string tokens = Directory.GetFiles(work, "*tokens*.txt", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The Whisper archive did not contain a tokens file.");

            // The int8 variant of each component is preferred; a plain file is the fallback.
            foreach (var (kind, relative) in new[]
            {
                ("encoder", settings.WhisperEncoderPath),
                ("decoder", settings.WhisperDecoderPath),
            })
            {
                // Encoder and decoder follow the same rule as Parakeet, with int8 preferred and
                // plain as the fallback.
                var (plain, int8) = SelectVariants(onnxCandidates, kind);
                string source = int8 ?? plain ?? throw new InvalidDataException(
                    $"The Whisper archive did not contain a '{kind}' model.");
                File.Copy(source, ModelPaths.Resolve(modelsRoot, relative), overwrite: true);
            }
            File.Copy(tokens, ModelPaths.Resolve(modelsRoot, settings.WhisperTokensPath), overwrite: true);
            progress?.Report("Whisper model installed.");
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    // The ASR archive extracts to one folder holding the encoder/decoder/joiner .onnx files and
    // tokens.txt; prefer plain encoder/decoder/joiner and copy the int8 variant too when present.
    private async Task InstallAsrAsync(string asrDir, IProgress<string>? progress, CancellationToken ct)
    {
        // The work folder lives under the system temp path, so extraction needs room for the whole
        // archive there before files are copied out.
        string work = Path.Combine(Path.GetTempPath(), "vt-models-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string archive = Path.Combine(work, "asr.tar.bz2");
            progress?.Report("Downloading ASR model…");
            await DownloadToFileAsync(AsrTarUrl, archive, "ASR model", progress, ct).ConfigureAwait(false);
            progress?.Report("Extracting ASR model…");
            await ExtractTarAsync(archive, work, ct).ConfigureAwait(false);

            var onnxCandidates = Directory.GetFiles(work, "*.onnx", SearchOption.AllDirectories);
            string tokens = Directory.GetFiles(work, "tokens.txt", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The ASR archive did not contain tokens.txt.");

            foreach (string kind in new[] { "encoder", "decoder", "joiner" })
            {
                var (plain, int8) = SelectVariants(onnxCandidates, kind);
                // The streaming model prefers the plain build, and the int8 file is copied as well
                // so either one can be loaded.
                string source = plain ?? int8 ?? throw new InvalidDataException(
                    $"The ASR archive did not contain a '{kind}' model.");
                // Destination names are fixed, whatever the names inside the archive, so they must
                // agree with the ASR settings paths.
                File.Copy(source, Path.Combine(asrDir, $"{kind}.onnx"), overwrite: true);
                if (int8 != null)
                    File.Copy(int8, Path.Combine(asrDir, $"{kind}.int8.onnx"), overwrite: true);
            }

            // Tokens are copied last, so an error partway through can leave new model files next
            // to old or missing tokens.
            File.Copy(tokens, Path.Combine(asrDir, "tokens.txt"), overwrite: true);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Pure: among the ONNX paths whose file name contains <paramref name="kind"/>, pick the first
    /// non-int8 one and the first int8 one (either may be null).
    /// </summary>
    public static (string? plain, string? int8) SelectVariants(IEnumerable<string> onnxPaths, string kind)
    {
        // The match is a case-insensitive substring test on the file name only, so
        // "Encoder.INT8.onnx" matches the kind "encoder".
        var kindFiles = onnxPaths
            .Where(p => Path.GetFileName(p).Contains(kind, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // "First" means the order the caller passed, which here is the file-system enumeration
        // order of the extracted archive.
        string? plain = kindFiles.FirstOrDefault(p => !IsInt8(p));
        string? int8 = kindFiles.FirstOrDefault(IsInt8);
        return (plain, int8);
    }

    /// <summary>
    /// Any file name containing "int8" counts, wherever it appears in the name.
    /// </summary>
    internal static bool IsInt8(string path) =>
        Path.GetFileName(path).Contains("int8", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stream <paramref name="url"/> to <paramref name="destPath"/> via a .part temp file
    /// (rename only on success). No resume — a failed download is just re-run.
    /// </summary>
    private async Task DownloadToFileAsync(
        string url, string destPath, string label, IProgress<string>? progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Fails on a non-2xx status before any file is created.
        response.EnsureSuccessStatusCode();
        // This is null when the server sends no length, and then no percentages are reported.
        long? total = response.Content.Headers.ContentLength;
        // The .part suffix keeps File.Exists checks from seeing a half-written model as installed.
        string tmp = destPath + ".part";
        try
        {
            await using (Stream src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (FileStream dst = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // 81920 bytes matches the default buffer size of Stream.CopyTo.
                byte[] buffer = new byte[81920];
                long read = 0;
                int lastPct = -1;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    read += n;
                    if (total is > 0)
                    {
                        // Done in long arithmetic so large sizes do not overflow; with a total of
                        // 200 bytes and 37 read, this gives 18.
                        int pct = (int)(read * 100 / total.Value);
                        // Reports only at multiples of 5 and each value once, so steady growth
                        // gives at most 21 lines (0 through 100); a single read that jumps past a
                        // multiple of 5 skips it.
                        if (pct != lastPct && pct % 5 == 0)
                        {
                            lastPct = pct;
                            progress?.Report($"Downloading {label}… {pct}%");
                        }
                    }
                }
            }
            // The move runs only after both streams are disposed, so the data has been flushed and
            // the file handle closed before the rename.
            File.Move(tmp, destPath, overwrite: true);
        }
        catch
        {
            // The partial file is removed on any failure, including cancellation, and the original
            // exception is rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>Extract a .tar.bz2 with the system tar (on Windows the built-in tar.exe).</summary>
    private static async Task ExtractTarAsync(string archivePath, string destDir, CancellationToken ct)
    {
        // Prefer the absolute SystemRoot\System32\tar.exe when SystemRoot is set, so bare "tar" is
        // not resolved through a PATH search; otherwise fall back to bare "tar".
        string tarExe = "tar";
        // On Windows, SystemRoot is normally the Windows folder; elsewhere it is usually unset.
        string? systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(systemRoot))
        {
            string system32Tar = Path.Combine(systemRoot, "System32", "tar.exe");
            if (File.Exists(system32Tar))
                tarExe = system32Tar;
        }

        // Only stderr is redirected, so stdout cannot fill a pipe buffer and block tar.
        var psi = new ProcessStartInfo(tarExe)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each path separately, so spaces in the temp folder path stay intact.
        psi.ArgumentList.Add("-xf");
        psi.ArgumentList.Add(archivePath);
        psi.ArgumentList.Add("-C");
        psi.ArgumentList.Add(destDir);
        Process proc;
        try
        {
            proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Could not start 'tar'.");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Could not run 'tar' to extract the model archive. Windows 10 and later include it; " +
                "on this system, install tar and try the download again. (" + ex.Message + ")");
        }
        using var tar = proc;
        // Stderr is read to the end before waiting for exit, so a full pipe cannot deadlock the
        // two processes.
        string stderr = await proc.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // A nonzero exit raises an error that includes tar's own stderr message.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"Extracting the model archive failed (tar exit {proc.ExitCode}). {stderr}".Trim());
    }
}
