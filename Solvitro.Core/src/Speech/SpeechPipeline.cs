/*
 * Builds the speech stack from settings and a model root folder. The optional denoiser, refiner
 * (Parakeet or Whisper) and punctuator each load only when their toggle is on; a missing file or a
 * load failure becomes a note and leaves that stage null. The recognizer and speaker embedder are
 * the core pair, and their failures are not caught locally. Any exception that reaches the outer
 * catch disposes whatever was already built and rethrows. On success the orchestrator is wrapped
 * in a SpeechPipeline record with attach flags, the embedding size and the combined notes.
 */
using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

/// <summary>Everything that transcribes speech: the orchestrator plus what was attached and any
/// load notes.</summary>
public sealed record SpeechPipeline(TranscriptionOrchestrator Orchestrator, int EmbeddingDim,
    bool RefinerAttached, string RefinerLabel, bool DenoiseAttached, bool PunctuationAttached, string Notes);

public static class SpeechPipelineBuilder
{
    /// <summary>Builds recognizer + embedder + the optional refiner + denoiser + punctuator chain.
    /// Each optional model degrades gracefully: if its files are missing or it fails to load,
    /// the reason is recorded in Notes and that stage is dropped. Throws only when the
    /// core streaming pair (transducer + speaker embedder) can't be loaded.</summary>
    public static SpeechPipeline Build(string root, AppSettings settings, SpeakerRegistry registry,
        TranscriptStore store, Action<Action> uiPost, DiarizationBehavior diarization)
    {
        // Only the three transducer stages go through PrecisionVariant; the tokens file and the
        // speaker model are always used as resolved.
        string encoder = PrecisionVariant(ModelPaths.Resolve(root, settings.EncoderPath), settings.UseFullPrecision);
        string decoder = PrecisionVariant(ModelPaths.Resolve(root, settings.DecoderPath), settings.UseFullPrecision);
        string joiner = PrecisionVariant(ModelPaths.Resolve(root, settings.JoinerPath), settings.UseFullPrecision);
        string tokens = ModelPaths.Resolve(root, settings.TokensPath);
        string speakerModel = ModelPaths.Resolve(root, settings.SpeakerModelPath);

        // These are declared outside the try so the catch can dispose whatever was built before a
        // failure.
        SherpaRecognizer? recognizer = null;
        SherpaSpeakerEmbedder? embedder = null;
        IUtteranceRefiner? refiner = null;
        ISpeechDenoiser? denoiser = null;
        IPunctuator? punctuator = null;
        string refinerNote = string.Empty;
        string denoiseNote = string.Empty;
        string punctuateNote = string.Empty;
        try
        {
            // The denoiser must be built before the recognizer because the recognizer constructor
            // takes it.
            if (settings.UseSpeechDenoise)
            {
                string denoisePath = ModelPaths.Resolve(root, settings.DenoiseModelPath);
                if (File.Exists(denoisePath))
                {
                    try { denoiser = new SherpaSpeechDenoiser(denoisePath, settings.NumThreads, settings.Provider); }
                    catch (Exception ex) { denoiseNote = " (denoise failed to load: " + ex.Message + ")"; }
                }
                else denoiseNote = " (denoise model missing — re-tick it in Settings to download)";
            }
            // The recognizer takes the denoiser (or null when none was attached).
            recognizer = new SherpaRecognizer(new SherpaRecognizerOptions(
                encoder, decoder, joiner, tokens, settings.NumThreads, settings.Provider,
                settings.EndpointTrailingSilence, settings.DecodingMethod,
                settings.FilterNonSpeech, settings.MaxActivePaths), denoiser);
            // An embedder load failure goes straight to the outer catch, which disposes the
            // recognizer it already built, and with it the denoiser.
            embedder = new SherpaSpeakerEmbedder(speakerModel, settings.NumThreads, settings.Provider);

            // The refiner toggle may point at missing files — the missing-file branch records that
            // in Notes instead of throwing.
            if (settings.UseWhisperRefinement)
            {
                // Any engine value other than the Parakeet constant falls through to the Whisper
                // branch.
                if (settings.RefinerEngine == AppSettings.RefinerParakeet)
                {
                    // Parakeet presence is checked through ModelInstaller, while the Whisper
                    // branch below checks its three files directly.
                    if (ModelInstaller.ParakeetModelPresent(root, settings))
                    {
                        try
                        {
                            refiner = new SherpaParakeetRefiner(
                                ModelPaths.Resolve(root, settings.ParakeetEncoderPath),
                                ModelPaths.Resolve(root, settings.ParakeetDecoderPath),
                                ModelPaths.Resolve(root, settings.ParakeetJoinerPath),
                                ModelPaths.Resolve(root, settings.ParakeetTokensPath),
                                settings.NumThreads, settings.Provider);
                        }
                        catch (Exception ex) { refinerNote = " (Parakeet failed to load: " + ex.Message + ")"; }
                    }
                    else refinerNote = " (Parakeet model missing — re-select it in Settings to download)";
                }
                else
                {
                    string whisperEncoder = ModelPaths.Resolve(root, settings.WhisperEncoderPath);
                    string whisperDecoder = ModelPaths.Resolve(root, settings.WhisperDecoderPath);
                    string whisperTokens = ModelPaths.Resolve(root, settings.WhisperTokensPath);
                    if (File.Exists(whisperEncoder) && File.Exists(whisperDecoder) && File.Exists(whisperTokens))
                    {
                        try { refiner = new SherpaWhisperRefiner(whisperEncoder, whisperDecoder, whisperTokens,
                                settings.NumThreads, settings.Provider); }
                        catch (Exception ex) { refinerNote = " (Whisper failed to load: " + ex.Message + ")"; }
                    }
                    else refinerNote = " (Whisper model missing — re-select it in Settings to download)";
                }
            }
            if (settings.UsePunctuation)
            {
                string puncModel = ModelPaths.Resolve(root, settings.PunctuationModelPath);
                string puncVocab = ModelPaths.Resolve(root, settings.PunctuationVocabPath);
                if (File.Exists(puncModel) && File.Exists(puncVocab))
                {
                    try { punctuator = new SherpaPunctuator(puncModel, puncVocab, settings.NumThreads, settings.Provider); }
                    catch (Exception ex) { punctuateNote = " (punctuation failed to load: " + ex.Message + ")"; }
                }
                else punctuateNote = " (punctuation model missing — re-tick it in Settings to download)";
            }

            // The orchestrator receives the refiner and punctuator as they stand, so either may be
            // null here.
            var orch = new TranscriptionOrchestrator(recognizer, embedder, registry, store, settings, uiPost, refiner, punctuator, diarization);
            // The label follows the engine setting even when refinement is off or the refiner
            // failed to load; RefinerAttached is what says whether it loaded.
            string refinerLabel = settings.RefinerEngine == AppSettings.RefinerParakeet ? "Parakeet" : "Whisper";
            // Notes join in refiner, denoise, punctuation order, and each empty note adds nothing.
            // For example, if only punctuation is missing, Notes is " (punctuation model missing —
            // re-tick it in Settings to download)".
            return new SpeechPipeline(orch, embedder.Dim, refiner != null, refinerLabel, denoiser != null,
                punctuator != null, refinerNote + denoiseNote + punctuateNote);
        }
        catch
        {
            // The null-conditional calls skip stages that were never reached or never loaded.
            refiner?.Dispose();
            punctuator?.Dispose();
            embedder?.Dispose();
            // The recognizer owns the denoiser once built.
            if (recognizer != null) recognizer.Dispose();
            else denoiser?.Dispose();
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>Speed-first precision: swaps a streaming transducer stage to its int8 sibling
    /// <c>x.int8.onnx</c> in the same directory as <paramref name="path"/>, when that file exists.</summary>
    private static string PrecisionVariant(string path, bool fullPrecision)
    {
        // With full precision the given path is returned as is, without any file check.
        if (fullPrecision) return path;
        string? dir = Path.GetDirectoryName(path);
        // When no directory can be taken from the path, there is nowhere to look for a sibling, so
        // the path is kept.
        if (dir == null) return path;
        // For example, models/enc.onnx becomes models/enc.int8.onnx, and that path is used only if
        // the file exists.
        string int8 = Path.Combine(dir,
            Path.GetFileNameWithoutExtension(path) + ".int8" + Path.GetExtension(path));
        return File.Exists(int8) ? int8 : path;
    }
}
