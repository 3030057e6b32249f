namespace Solvitro.Core.Audio;

/// <summary>
/// Automatic microphone gain control: rides each capture stream up toward a target peak when the
/// input is consistently quiet.
/// </summary>
/// <remarks>
/// This is plain digital gain, and it is the wrong tool for genuinely distant or whispery speech:
/// amplifying a faint voice amplifies the noise under it by the same factor. It earns its keep in
/// the common case instead — quiet microphones where normal speech sits far below the recognizer's
/// comfortable level — and stays neutral on normal-to-loud input, because gain never drops below
/// unity and is clamped to at most <see cref="MaxGain"/>×.
/// <para>
/// Gain tracks a smoothed peak of the signal (<c>smoothing</c> is the per-buffer blend factor)
/// rather than per-buffer levels, so pauses between phrases don't pump the gain up and down.
/// Below the noise floor the gain relaxes back toward unity (no amplifying hiss).
/// </para>
/// </remarks>
public sealed class AutomaticGainControl
{
    // Target: peak well under full scale, so a loud phrase right after gain ramped up slightly
    // doesn't clip. Gain bounds: never attenuate (>= 1×), never amplify more than 6×.
    private const float TargetPeak = 0.30f;
    private const float MinGain = 1.0f;
    private const float MaxGain = 6.0f;

    // Below this peak the signal is treated as silence: gain relaxes toward unity so background
    // noise isn't amplified (and there's no divide-by-near-zero blow-up).
    private const float NoiseFloor = 0.01f;

    private readonly float _smoothing; // blend toward the new peak/gain per buffer
    private float _emaPeak;           // smoothed peak of the signal
    private float _gain = MinGain;    // current applied gain

    /// <summary>
    /// The same factor smooths both the peak and the gain, so it should lie in (0, 1]. At 0 nothing
    /// ever moves. At the default 0.05, gain covers about 5% of the remaining distance per buffer.
    /// </summary>
    public AutomaticGainControl(float smoothing = 0.05f) => _smoothing = smoothing;

    /// <summary>Scale the first <paramref name="count"/> samples of <paramref name="samples"/> by the tracked gain, in place.</summary>
    public void Process(float[] samples, int count)
    {
        // Buffer peak.
        float peak = 0f;
        // count must not exceed samples.Length, or indexing throws.
        for (int i = 0; i < count; i++)
        {
            float a = MathF.Abs(samples[i]);
            if (a > peak) peak = a;
        }

        // Exponential smoothing of the peak, seeded with the first buffer's peak.
        _emaPeak = _emaPeak <= 0f ? peak : _emaPeak + _smoothing * (peak - _emaPeak);

        // Only amplify when there's real signal; otherwise relax back toward unity gain.
        float targetGain = _emaPeak > NoiseFloor
            ? Math.Clamp(TargetPeak / _emaPeak, MinGain, MaxGain)
            : MinGain;

        // Move gain toward target and apply it sample-by-sample, clamping to legal range.
        _gain += _smoothing * (targetGain - _gain);
        // NoiseFloor is reused here as a gain tolerance. Any gain within 0.01 of unity leaves the
        // samples untouched. The updated _gain is still kept for the next buffer.
        if (MathF.Abs(_gain - MinGain) < NoiseFloor) return; // unity gain — skip the multiply loop
        // Clamping to [-1, 1] holds amplified samples at full scale instead of letting them wrap
        // or overshoot.
        for (int i = 0; i < count; i++) samples[i] = Math.Clamp(samples[i] * _gain, -1.0f, 1.0f);
    }

    /// <summary>Reset after an error/stop so a fresh stream doesn't inherit a stale gain.</summary>
    public void Reset()
    {
        // Clearing both fields makes the next buffer reseed the peak and start from unity gain
        // rather than ramping down from an old value.
        _emaPeak = 0f;
        _gain = MinGain;
    }
}
