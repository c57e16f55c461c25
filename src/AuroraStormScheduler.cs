using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Update also runs in the editor outside play mode, so the material follows the inspector values
/// there. The automatic scheduler only advances in play mode.
/// </summary>
[ExecuteAlways]
public class AuroraStormScheduler : MonoBehaviour
{
    public Material auroraMaterial;

    public float worldScale = 1.0f;
    public float baseMatActivity = 0.3f;
    public float baseMatAnimSpeed = 0.35f;
    public float baseMatAltTop = 2.0f;

    public float stormMatActivity = 1.0f;
    public float stormMatAnimSpeed = 0.75f;
    public float stormMatAltTop = 2.3f;

    public float baseLatCenter = 0.65f;
    public float stormLatCenter = 0.65f;
    public float baseBandSpacing = 1.00f;
    public float stormBandSpacing = 1.00f;
    public float baseLatWidth = 0.030f;
    public float stormLatWidth = 0.030f;
    public float baseFoldStrength = 0.12f;
    public float stormFoldStrength = 0.12f;

    /// <summary>
    /// In play mode the scheduler overwrites this every frame unless manualOverride is set. Edits
    /// made here only stick while overriding or outside play mode.
    /// </summary>
    [Range(0f, 1f)] public float currentStormIntensity = 0;

    // Set by SetStormIntensity; while true the automatic scheduler does not run.
    public bool manualOverride = false;

    // Re-shape the oval (_LatCenter / _BandSpacing / _LatWidth / _FoldStrength)
    // with the storm and fade the second and third arcs as it eases off. Off by default.
    public bool driveOval = false;
    // Storm level at which the extra arc is fully shown, 0 = always shown.
    // Below it the arc fades out over the 0.15 that follows.
    public float arc2Threshold = 0f;
    public float arc3Threshold = 0f;

    // Automatic scheduler settings
    public float averageQuietDuration = 2700f; // ~45 minutes
    [Range(0f, 1f)]
    public float minStormPeak = 0.4f;
    [Range(0f, 1f)]
    public float maxStormPeak = 1.0f;

    public float minRampUpDuration = 8f;
    public float maxRampUpDuration = 25f;
    public float minPeakDuration = 4f;
    public float maxPeakDuration = 15f;
    public float minRampDownDuration = 15f;
    public float maxRampDownDuration = 40f;

    private float animTimeAccumulator;
    private bool attached;

    // Scheduler sequence, 4 phases: Quiet then RampUp then Peak then RampDown.
    // Sequences are kept in a static table keyed by seed, so schedulers
    // seeded alike share one state.
    private Sequence seq = new Sequence();
    /// <summary>
    /// Static, so a sequence outlives the component that made it and is shared by every scheduler
    /// given the same seed.
    /// </summary>
    private static readonly Dictionary<int, Sequence> sequences = new Dictionary<int, Sequence>();
    /// <summary>
    /// Indexed by PhaseIndex, so the order must match the StormPhase enum.
    /// </summary>
    public static readonly string[] PhaseNames = { "Quiet", "RampUp", "Peak", "RampDown" };

    public int PhaseIndex { get { return (int)seq.phase; } }

    // Pause clock: while the game is paused we don't accumulate elapsed time
    private static float clockPaused = 0f;
    private static int clockFrame = -1;
    /// <summary>
    /// Several schedulers may call this in one frame. The frame-count guard adds the paused time
    /// only once per frame.
    /// </summary>
    private static void ClockTick()
    {
        if (Time.frameCount == clockFrame) return;
        clockFrame = Time.frameCount;
        if (Time.timeScale <= 0f) clockPaused += Time.unscaledDeltaTime;
    }

    void OnEnable()
    {
        // Once seeded, the shared sequence is kept.
        if (!attached) ResetSchedule();
    }

    // Attaches to the sequence for this seed, creating one that starts with a
    // first quiet wait if none exists yet. The intensity starts at zero.
    public void Seed(int seed)
    {
        if (!sequences.TryGetValue(seed, out seq))
        {
            seq = new Sequence { rng = new System.Random(seed ^ Environment.TickCount) };
            sequences[seed] = seq;
            ResetSchedule();                    // creates state from the current mean, assumes the quiet phase
            // Replaces the wait that ResetSchedule just drew, so a newly created sequence uses the
            // first-wait distribution.
            seq.phaseDuration = SampleFirstWait(averageQuietDuration);
        }
        attached = true;
        currentStormIntensity = 0f;
    }

    // Starts a fresh quiet phase at zero intensity.
    private void ResetSchedule()
    {
        seq.phase = StormPhase.Quiet;
        currentStormIntensity = 0f;
        seq.phaseStart = TimeNow();
        seq.mean = averageQuietDuration;
        seq.phaseDuration = SampleQuietInterval(averageQuietDuration);
    }

    // Ends the current quiet wait so the next update starts a storm, and
    // hands control back to the automatic scheduler.
    public void TriggerStorm()
    {
        if (seq.phase != StormPhase.Quiet) return;          // already ramping, leave the timing alone
        // Makes elapsed equal phaseDuration, which meets the >= test in UpdateStormState, so
        // RampUp starts on the next play-mode update.
        seq.phaseStart = TimeNow() - seq.phaseDuration;     // treat the quiet wait as already used up
        manualOverride = false;
    }

    // Human-readable state of the scheduler.
    public string Status
    {
        get
        {
            float remaining = Mathf.Max(0f, seq.phaseDuration - (TimeNow() - seq.phaseStart));
            switch (seq.phase)
            {
                case StormPhase.Quiet:
                    // Shown in minutes from 120 s up. For example, 1500 s shows "25 min" and 90 s
                    // shows "90 s".
                    return remaining >= 120f ? $"quiet, next storm in {remaining / 60f:F0} min" : $"quiet, next storm in {remaining:F0} s";
                case StormPhase.RampUp:   return $"storm rising to {seq.peak:F2}, at peak in {remaining:F0} s";
                case StormPhase.Peak:     return $"storm at its peak {seq.peak:F2} for {remaining:F0} s more";
                default:                  return $"storm fading, over in {remaining:F0} s";
            }
        }
    }

    void Update()
    {
        if (auroraMaterial != null && transform.parent != null)
        {
            var p = transform.parent.position;
            auroraMaterial.SetVector("_PlanetCenter", new Vector4(p.x, p.y, p.z, 0f));
        }

        // Outside play mode the animation advances by a nominal 0.016 per update.
        float delta = Application.isPlaying ? Time.deltaTime : 0.016f;
        // Reads last frame's intensity, because the scheduler step runs further down.
        // ApplyParameters uses the updated value.
        float targetSpeed = Mathf.Lerp(baseMatAnimSpeed, stormMatAnimSpeed, currentStormIntensity);
        // Integrating speed over time keeps _AnimTime continuous when the speed changes.
        // Multiplying total time by the current speed would jump instead.
        animTimeAccumulator += delta * targetSpeed;

        if (auroraMaterial != null)
        {
            auroraMaterial.SetFloat("_AnimTime", animTimeAccumulator);
        }

        // The automatic scheduler runs only in play mode and while not overridden.
        if (Application.isPlaying)
        {
            ClockTick();
            if (!manualOverride)
                UpdateStormState();
        }

        ApplyParameters(currentStormIntensity);
    }

    private void UpdateStormState()
    {
        float t = TimeNow();
        float elapsed = t - seq.phaseStart;

        switch (seq.phase)
        {
            case StormPhase.Quiet:
                currentStormIntensity = 0f;
                if (averageQuietDuration != seq.mean && averageQuietDuration > 0f && seq.mean > 0f)
                {
                    // A zero duration counts as fully elapsed.
                    float f = seq.phaseDuration > 0f ? Mathf.Clamp01(elapsed / seq.phaseDuration) : 1f;
                    seq.phaseDuration *= averageQuietDuration / seq.mean;
                    // Example: a 3000 s wait with 1500 s gone, and the mean going from 2700 to
                    // 5400. The wait becomes 6000 s with 3000 s counted as gone, still half used.
                    seq.phaseStart = t - f * seq.phaseDuration;     // re-anchor so the fraction elapsed is kept
                    seq.mean = averageQuietDuration;
                    elapsed = t - seq.phaseStart;
                }
                if (elapsed >= seq.phaseDuration)
                {
                    seq.phase = StormPhase.RampUp;
                    // Each new phase starts at this frame's time, so any overshoot past the
                    // previous phase's end is dropped.
                    seq.phaseStart = t;
                    seq.phaseDuration = RandRange(minRampUpDuration, maxRampUpDuration);
                    seq.peak = RandRange(minStormPeak, maxStormPeak);
                }
                break;

            case StormPhase.RampUp:
                float progressUp = Mathf.Clamp01(elapsed / seq.phaseDuration);
                // SmoothStep eases in and out, so the value arrives at seq.peak flat, and Peak
                // holds that same value.
                currentStormIntensity = Mathf.SmoothStep(0f, seq.peak, progressUp);
                if (progressUp >= 1f)
                {
                    seq.phase = StormPhase.Peak;
                    seq.phaseStart = t;
                    seq.phaseDuration = RandRange(minPeakDuration, maxPeakDuration);
                }
                break;

            case StormPhase.Peak:
                currentStormIntensity = seq.peak;
                if (elapsed >= seq.phaseDuration)
                {
                    seq.phase = StormPhase.RampDown;
                    seq.phaseStart = t;
                    seq.phaseDuration = RandRange(minRampDownDuration, maxRampDownDuration);
                }
                break;

            case StormPhase.RampDown:
                float progressDown = Mathf.Clamp01(elapsed / seq.phaseDuration);
                currentStormIntensity = Mathf.SmoothStep(seq.peak, 0f, progressDown);
                if (progressDown >= 1f)
                {
                    seq.phase = StormPhase.Quiet;
                    seq.phaseStart = t;
                    seq.mean = averageQuietDuration;
                    // Stores the mean used for this draw, so the rescale in the Quiet case starts
                    // from it.
                    seq.phaseDuration = SampleQuietInterval(averageQuietDuration);
                }
                break;
        }
    }

    // Activity, animation speed and top altitude are always driven here.
    // The oval shape (_LatCenter, _BandSpacing, etc.) and the arc fades
    // are driven only when driveOval is true.
    private void ApplyParameters(float i)
    {
        if (auroraMaterial != null)
        {
            auroraMaterial.SetFloat("_Activity", Mathf.Lerp(baseMatActivity, stormMatActivity, i));
            auroraMaterial.SetFloat("_AnimSpeed", Mathf.Lerp(baseMatAnimSpeed, stormMatAnimSpeed, i));
            
            float rawTop = Mathf.Lerp(baseMatAltTop, stormMatAltTop, i);
            // Only the top altitude is scaled by worldScale. For example, a storm top of 2.3 with
            // worldScale 0.5 sets 1.15.
            auroraMaterial.SetFloat("_AltTop", rawTop * worldScale);

            if (driveOval)
            {
                auroraMaterial.SetFloat("_LatCenter", Mathf.Lerp(baseLatCenter, stormLatCenter, i));
                auroraMaterial.SetFloat("_BandSpacing", Mathf.Lerp(baseBandSpacing, stormBandSpacing, i));
                auroraMaterial.SetFloat("_LatWidth", Mathf.Lerp(baseLatWidth, stormLatWidth, i));
                auroraMaterial.SetFloat("_FoldStrength", Mathf.Lerp(baseFoldStrength, stormFoldStrength, i));

                // Fade the extra arcs out as the storm eases off.
                auroraMaterial.SetFloat("_Arc2Fade", ArcFade(arc2Threshold, i));
                auroraMaterial.SetFloat("_Arc3Fade", ArcFade(arc3Threshold, i));
            }
        }
    }

    // A threshold of 0 turns the fade off and returns 1.
    public static float ArcFade(float threshold, float intensity)
    {
        // Thresholds up to 0.0005 count as 0, and the arc is always fully shown.
        if (threshold <= 0.0005f) return 1f;
        // Example with threshold 0.6: intensity 0.45 or less gives 0, 0.525 gives 0.5, and 0.6 or
        // more gives 1.
        float f = Mathf.Clamp01((intensity - (threshold - 0.15f)) / 0.15f);
        return f * f * (3f - 2f * f);       // smoothstep
    }

    // Unscaled time minus the time spent paused; 0 outside play mode.
    private static float TimeNow()
    {
        return Application.isPlaying ? (Time.unscaledTime - clockPaused) : 0f;
    }

    private float RandRange(float min, float max)
    {
        return min + (float)seq.rng.NextDouble() * (max - min);
    }

    // Shifted exponential draw with this mean. When the mean changes, the
    // fraction of a quiet wait already elapsed is kept, see UpdateStormState.
    private float SampleQuietInterval(float mean)
    {
        // Clamping u at 0.001 caps -ln(u) near 6.91. The wait then lies between 0.4 and about 4.54
        // times the mean, averaging close to the mean. With 2700 s that is 1080 s to about 12270
        // s.
        float u = Mathf.Max(0.001f, (float)seq.rng.NextDouble());
        return mean * (0.4f + 0.6f * -Mathf.Log(u));
    }

    // The first quiet wait only: 40 percent of the time uniform between 0 and
    // 0.4 of the mean, otherwise the usual quiet draw.
    private float SampleFirstWait(float mean)
    {
        // With a 2700 s mean, 40 percent of first waits fall between 0 and 1080 s. This branch
        // draws from the generator twice.
        if (seq.rng.NextDouble() < 0.4)
            return mean * 0.4f * (float)seq.rng.NextDouble();
        float u = Mathf.Max(0.001f, (float)seq.rng.NextDouble());
        return mean * (0.4f + 0.6f * -Mathf.Log(u));
    }

    public void SetStormIntensity(float i)
    {
        // Values outside 0..1 are clamped. The automatic scheduler stays stopped until
        // ResumeAutomaticScheduler or TriggerStorm is called.
        currentStormIntensity = Mathf.Clamp01(i);
        manualOverride = true;
    }
    
    public void ResumeAutomaticScheduler()
    {
        // Picks up the stored phase and start time. Time that passed during the override still
        // counts, so a phase may end on the first update.
        manualOverride = false;
    }

    private class Sequence
    {
        public StormPhase phase;
        public float phaseStart;
        public float phaseDuration;
        public float peak;
        public float mean;
        /// <summary>
        /// Seed replaces this with a generator seeded from the seed XOR the tick count.
        /// </summary>
        public System.Random rng = new System.Random();
    }

    private enum StormPhase
    {
        Quiet,
        RampUp,
        Peak,
        RampDown
    }
}
