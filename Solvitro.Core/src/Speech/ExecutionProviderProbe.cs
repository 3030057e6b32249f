using System.IO;

namespace Solvitro.Core.Speech;

/// <summary>
/// Which ONNX Runtime execution providers are actually deployed in THIS copy of
/// the app — the seam between the settings UI, the transcription hosts, and the
/// redist they depend on.
///
/// This class deliberately avoids anything that loads native code: it reads file
/// markers beside the bundled <c>onnxruntime.dll</c> only (no P/Invoke, no
/// <c>OrtGetAvailableProviders()</c> call). The CPU provider is always available;
/// the others are offered only while their markers are present.
/// </summary>
public static class ExecutionProviderProbe
{
    /// <summary>
    /// These strings are the persisted setting values and what Coerce returns.
    /// </summary>
    public const string Cpu = "cpu";
    public const string Cuda = "cuda";
    public const string DirectMl = "directml";

    /// <summary>The bundled native runtime the markers below sit beside.</summary>
    private const string RuntimeLibrary = "onnxruntime.dll";

    /// <summary>The CUDA provider library staged beside onnxruntime.dll.</summary>
    private const string CudaMarker = "onnxruntime_providers_cuda.dll";

    /// <summary>The DirectML runtime staged beside onnxruntime.dll.</summary>
    private const string DirectMlMarker = "DirectML.dll";

    /// <summary>The providers available to the app's own installation.</summary>
    public static IReadOnlyList<string> Available() => Detect(AppContext.BaseDirectory);

    /// <summary>Detection over an arbitrary base directory — the seam the tests
    /// use with a fake tree; <see cref="Available"/> pins the app's own.</summary>
    public static IReadOnlyList<string> Detect(string baseDir)
    {
        var providers = new List<string> { Cpu };
        // CPU is returned even for a missing directory, so the list is never empty.
        if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return providers;
        bool cuda = false, directMl = false;
        try
        {
            // Searches all subdirectories, so a runtime staged under a nested folder still counts;
            // a marker only counts when it sits beside an onnxruntime.dll.
            foreach (var ortDir in Directory.EnumerateFiles(baseDir, RuntimeLibrary, SearchOption.AllDirectories)
                .Select(Path.GetDirectoryName).Where(d => d != null).Cast<string>())
            {
                // Any one runtime folder carrying a marker enables that provider.
                cuda |= File.Exists(Path.Combine(ortDir, CudaMarker));
                directMl |= File.Exists(Path.Combine(ortDir, DirectMlMarker));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* probe is best-effort → CPU-only */ }
        // CPU first: the default everywhere, and the one option that can never
        // fail on this machine, so it is the honest first element of the list
        // the settings combo renders.
        if (cuda) providers.Add(Cuda);
        // Order after CPU is fixed: CUDA before DirectML when both are present.
        if (directMl) providers.Add(DirectMl);
        return providers;
    }

    /// <summary>
    /// Coerce a setting the current build cannot honor down to <see cref="Cpu"/> —
    /// a CUDA/DirectML selection the bundled runtime lacks must not reach a
    /// provider, so "option absent" beats "load fails at runtime". The match is
    /// case-insensitive and returns the list's own spelling.
    /// </summary>
    public static string Coerce(string? provider) => Coerce(provider, Available());

    /// <summary><see cref="Coerce(string?)"/> over an explicit provider list —
    /// the param overload the tests drive without touching the real runtime
    /// directory.</summary>
    public static string Coerce(string? provider, IReadOnlyList<string> viable)
    {
        // Null, empty or whitespace input falls straight through to CPU.
        if (!string.IsNullOrWhiteSpace(provider))
        {
            foreach (var candidate in viable)
                if (string.Equals(candidate, provider, StringComparison.OrdinalIgnoreCase)) return candidate;
        }
        // Any unknown name, or one missing from the viable list, becomes CPU.
        return Cpu;
    }
}
