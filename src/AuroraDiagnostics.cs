using System;
using System.Collections.Generic;
using UnityEngine;

// Diagnostic instrument for visual jumps in the aurora. Once per frame it reads a handful of
// material floats, the storm scheduler's state and the meander LUT's upload counter, compares
// them against last frame, and records a line when something jumped.
//
// It costs nothing while its component is disabled.
//
// What each category means, so the log reads:
//
//   "frame hitch"      Time.unscaledDeltaTime was far above its running average.
//   "GC"               GC.CollectionCount(0) went up since last frame.
//   "AnimTime jump"    the material's _AnimTime advanced by more or less than deltaTime x _AnimSpeed.
//   "material jump"    one of the watched material floats moved outside a jitter tolerance in a
//                      single frame.
//   "storm"            the scheduler's phase changed, or its intensity jumped in one frame.
//   "origin shift"     the planet or the camera moved far in one frame.
//   "LUT stale"        the meander LUT has not uploaded for several frames.
//   "LUT slow"         a LUT bake took unusually long.
//   "ApplySettings"    the settings writer was invoked since the last note.
public class AuroraDiagnostics : MonoBehaviour
{
    /// <summary>
    /// Checked first in LateUpdate; while false nothing is read, compared or recorded.
    /// </summary>
    public bool active = true;
    public Material auroraMaterial;
    public Transform planet;
    public Transform cam;
    public AuroraStormScheduler storm;
    public AuroraMeanderTexture meander;

    public int EventCount { get; private set; }
    public readonly List<string> Recent = new List<string>();
    const int MaxRecent = 8;
    const int MaxLogLines = 400;
    const float PerKindGap = 0.5f;        // seconds between two lines of the same kind (counts still rise)

    int logged;
    /// <summary>
    /// Running frame-time average, seeded at 25 ms so the first frames already have a baseline.
    /// </summary>
    float emaDt = 1f / 40f;
    int lastGc = -1;
    bool primed;
    float lastAnim;
    int lastPhase = -1;
    float lastIntensity;
    static readonly string[] Watched = {
        "_Activity", "_AltTop", "_LatCenter", "_BandSpacing", "_LatWidth",
        "_Arc2Fade", "_Arc3Fade", "_NoiseScale", "_FoldStrength" };
    float[] lastWatched = new float[Watched.Length];
    readonly Dictionary<string, float> lastLogAt = new Dictionary<string, float>();
    Vector3 lastPlanet, lastCam;
    bool haveCam;
    int lastUploadSeen;
    int applyCalls;
    int applyLogged;

    /// <summary>Called by an instrumented ApplySettings. Anything that writes pass settings should do.</summary>
    public void NoteApplySettings() { applyCalls++; }

    void LateUpdate()
    {
        // Off, every baseline is dropped, so the first frame back only records them again.
        if (!active || auroraMaterial == null) { primed = haveCam = false; lastGc = -1; return; }
        // Unscaled time keeps pauses and slow motion out of the hitch test. The threshold is the
        // larger of 100 ms and three times the average, so at a 25 ms average a frame must exceed
        // 100 ms.
        float dt = Time.unscaledDeltaTime;

        // frame hitches: against a running average, and with enough margin that an editor load
        // spike at play-mode entry doesn't spam. The line names what was seen, not a cause presented
        // as certain.
        if (primed && dt > Mathf.Max(0.100f, emaDt * 3f))
            Report("frame hitch", string.Format("{0:F0} ms (average {1:F1} ms)", dt * 1000f, emaDt * 1000f));
        // Updated after the test so a hitch is judged against an average that does not yet include
        // it. Each frame moves it 5% of the way: 25 ms followed by a 125 ms frame gives 30 ms.
        emaDt = Mathf.Lerp(emaDt, dt, 0.05f);

        int gc = GC.CollectionCount(0);
        // lastGc starts at -1, so the first frame only records the count.
        if (lastGc >= 0 && gc != lastGc)
            Report("GC", string.Format("collection #{0} this frame ({1:F0} ms)", gc, dt * 1000f));
        lastGc = gc;

        // _AnimTime advance vs. deltaTime x _AnimSpeed
        float anim = auroraMaterial.GetFloat("_AnimTime");
        float spd = auroraMaterial.GetFloat("_AnimSpeed");
        if (primed)
        {
            // Scaled deltaTime is used here because _AnimTime follows game time. The tolerance is
            // half the expected step, with a floor of 1e-4. At 0.02 s x speed 1, anything outside
            // 0.01..0.03 is reported.
            float expect = Time.deltaTime * spd;
            float got = anim - lastAnim;
            if (Mathf.Abs(got - expect) > Mathf.Max(0.5f * Mathf.Abs(expect), 1e-4f))
                Report("AnimTime jump", string.Format("advanced {0:F5}, expected {1:F5} (deltaTime {2:F4} x speed {3:F3}); now {4:F3}",
                    got, expect, Time.deltaTime, spd, anim));
        }
        lastAnim = anim;

        // watched floats: a change beyond the jitter tolerance within one frame
        for (int i = 0; i < Watched.Length; i++)
        {
            float v = auroraMaterial.GetFloat(Watched[i]);
            if (primed)
            {
                float d = Mathf.Abs(v - lastWatched[i]);
                // Both tests must pass: an absolute change above 1e-4, and a change above 5% of
                // the previous magnitude (at least 1e-3). A value of 0.65 needs a change above
                // 0.0325.
                if (d > 1e-4f && d > 0.05f * Mathf.Max(Mathf.Abs(lastWatched[i]), 1e-3f))
                    Report("material jump " + Watched[i], string.Format("{0:F4} -> {1:F4}", lastWatched[i], v));
            }
            lastWatched[i] = v;
        }

        // storm scheduler: phase change, and intensity jumped between frames
        if (storm != null)
        {
            int ph = storm.PhaseIndex;
            // lastPhase is clamped for the name lookup because it may still hold its initial -1.
            if (primed && ph != lastPhase)
                Report("storm", string.Format("phase {0} -> {1}, intensity {2:F3}{3}",
                    AuroraStormScheduler.PhaseNames[Mathf.Clamp(lastPhase, 0, 3)],
                    AuroraStormScheduler.PhaseNames[ph],
                    storm.currentStormIntensity,
                    storm.manualOverride ? " (manual)" : ""));
            if (primed && Mathf.Abs(storm.currentStormIntensity - lastIntensity) > 0.05f)
                Report("storm", string.Format("intensity {0:F3} -> {1:F3} in one frame", lastIntensity, storm.currentStormIntensity));
            lastPhase = ph;
            lastIntensity = storm.currentStormIntensity;
        }

        // origin shifts: the planet or the camera moved more than 2 km in one frame
        if (planet != null)
        {
            var p = planet.position;
            if (primed && (p - lastPlanet).magnitude > 2000f)
                Report("origin shift", string.Format("planet moved {0:F1} km in one frame", (p - lastPlanet).magnitude / 1000f));
            lastPlanet = p;
        }
        if (cam != null)
        {
            var p = cam.position;
            // haveCam, not primed, gates this, so a camera assigned after the first frame gets a
            // baseline before it is compared.
            if (haveCam && (p - lastCam).magnitude > 2000f)
                Report("origin shift", string.Format("camera moved {0:F1} km in one frame", (p - lastCam).magnitude / 1000f));
            lastCam = p;
            haveCam = true;
        }

        // LUT freshness
        if (meander != null)
        {
            int u = meander.LastUploadFrame;
            // Stale only when the counter has not moved since last frame and at least five frames
            // have passed since that upload.
            if (primed && u == lastUploadSeen && Time.frameCount - u >= 5)
                Report("LUT stale", string.Format("no upload for {0} frames (last bake {1:F1} ms)", Time.frameCount - u, meander.LastBakeMs));
            // Not gated by primed or by a change. It repeats every frame while the last bake stays
            // above 50 ms, thinned only by the per-kind gap in Report.
            if (meander.LastBakeMs > 50f)
                Report("LUT slow", string.Format("bake took {0:F0} ms", meander.LastBakeMs));
            lastUploadSeen = u;
        }

        if (applyCalls != applyLogged)
        {
            Report("ApplySettings", string.Format("called {0}x since the last note", applyCalls - applyLogged));
            applyLogged = applyCalls;
        }

        // Set last, so the first active frame only records baselines.
        primed = true;
    }

    void Report(string kind, string detail)
    {
        float now = Time.realtimeSinceStartup;
        float last;
        // Rate limit per kind. Watched floats carry their name in the kind, so each float has its
        // own gap. A call dropped here leaves EventCount unchanged.
        if (lastLogAt.TryGetValue(kind, out last) && now - last < PerKindGap) return;
        lastLogAt[kind] = now;
        EventCount++;
        string line = string.Format("t={0:F2}s f={1} {2}: {3}", now, Time.frameCount, kind, detail);
        // Newest first, trimmed to MaxRecent.
        Recent.Insert(0, line);
        if (Recent.Count > MaxRecent) Recent.RemoveAt(Recent.Count - 1);
        // Only the first MaxLogLines events reach the console. The last of them carries the cap
        // note, and later events appear only in Recent.
        if (logged < MaxLogLines)
        {
            logged++;
            Debug.Log("[RVA:diag] " + line + (logged == MaxLogLines ? " (log cap reached, further events only in the window)" : ""));
        }
    }
}
