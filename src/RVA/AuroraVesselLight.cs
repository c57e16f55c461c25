using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RVA
{
    /// <summary>
    /// Lets aurora light the active vessel. Off until lightOn is set; while off, no lights are created
    /// and nothing is evaluated per frame.
    /// Light shadows stay off; per-vertex lighting is the cheaper mode, per-pixel the accurate one.
    /// </summary>
    public class AuroraVesselLight : MonoBehaviour
    {
        private const string LogPrefix = "[RVA:VesselLight]";

        public Transform planet;
        public Material auroraMaterial;
        public float planetRadius = 600000f;
        /// <summary>Optional meander LUT; without it every ribbon follows its base latitude.</summary>
        public AuroraMeanderTexture meander;
        /// <summary>Overall lit intensity.</summary>
        public float intensity = 0.3f;
        /// <summary>Per-pixel lighting is the accurate one. Per-vertex is the cheap fallback.</summary>
        public bool pixelLight = true;
        public bool lightOn;
        /// <summary>1, 2 or 4 lights: with more lights the irradiance is split by direction (east/west, then north/south).</summary>
        public int lightCount = 2;
        /// <summary>Grid nodes per arc side, clamped to 16..128.</summary>
        public int samples = 32;
        /// <summary>
        /// Time constant (seconds) for low-pass filtering the light between evaluations.
        /// 0 applies every new estimate directly.
        /// </summary>
        public float smoothing = 0.25f;

        private const float LightDistance = 50000f;
        private const float AttenCompensation = 2.5625f;
        private const int Quadrants = 4;
        private const float FirstStepDeg = 0.15f;

        public float LastUpdateMs { get; private set; }
        public float CurrentIntensity
        {
            // Slots beyond Count are held at zero, so this sum covers only the active lights.
            get { float s = 0f; for (int i = 0; i < Quadrants; i++) s += curI[i]; return s; }
        }

        private int Count
        {
            // 3 rounds down to 2, values below 2 give 1, and values above 4 give 4.
            get { return lightCount >= 4 ? 4 : lightCount >= 2 ? 2 : 1; }
        }

        /// <summary>Verbose per-frame logging for a few seconds, for debugging</summary>
        public void LogFrames(float seconds)
        {
            // The duration is clamped to 1..60 s and the frame counter restarts.
            logUntil = Time.unscaledTime + Mathf.Clamp(seconds, 1f, 60f);
            logFrames = 0;
            Log(string.Format("logging every frame for {0:F0} s (body radius {1:F0} m, {2} light(s), {3}, {4} steps per side, smoothing {5:F2} s)",
                seconds, planetRadius, Count, pixelLight ? "per pixel" : "per vertex", Mathf.Clamp(samples, 16, 128), smoothing));
        }
        public bool Logging { get { return Time.unscaledTime < logUntil; } }

        /// <summary>Readable status for the UI</summary>
        public string Status
        {
            get
            {
                if (!lightOn) return "off";
                if (lightsOn == 0) return "on, dark (no ribbon above the horizon, or daylight)";
                Vessel vessel = FlightGlobals.ActiveVessel;
                string readout = "";
                if (vessel != null && planet != null)
                {
                    Vector3 up = (vessel.transform.position - planet.position).normalized;
                    for (int i = 0; i < Quadrants; i++)
                    {
                        if (lights[i] == null || !lights[i].enabled) continue;
                        // Elevation of each light above the local horizon, in degrees.
                        float el = Mathf.Asin(Mathf.Clamp(Vector3.Dot(curDir[i], up), -1f, 1f)) * Mathf.Rad2Deg;
                        readout += string.Format("{0}{1:F3} from {2:F0}°", readout.Length > 0 ? ", " : "", curI[i], el);
                    }
                }
                return string.Format("{0} light(s): {1}; {2} arc(s), {3}, {4:F2} ms", lightsOn, readout, arcsLit,
                    pixelLight ? "per pixel" : "per vertex", LastUpdateMs);
            }
        }

        private void OnDisable()
        {
            // Lights are only switched off here and are kept for reuse; OnDestroy removes them.
            SetAllOff();
        }

        private void OnDestroy()
        {
            if (lightsRoot != null)
            {
                // Destroying the root also destroys the child lights. Clearing the array lets
                // EnsureLights rebuild from scratch.
                UnityEngine.Object.Destroy(lightsRoot);
                lightsRoot = null;
                for (int i = 0; i < Quadrants; i++) lights[i] = null;
            }
        }

        private void SetAllOff()
        {
            for (int i = 0; i < Quadrants; i++)
            {
                if (lights[i] != null && lights[i].enabled) lights[i].enabled = false;
                curI[i] = 0f;
            }
            lightsOn = 0;
        }

        private void EnsureLights()
        {
            // All four lights are created once, whatever Count is, so changing the count never
            // allocates. They start disabled at zero intensity.
            if (lightsRoot != null) return;
            lightsRoot = new GameObject("RVA_VesselLights");
            for (int i = 0; i < Quadrants; i++)
            {
                var go = new GameObject("RVA_VesselLight_" + i);
                go.transform.SetParent(lightsRoot.transform, false);
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                l.cullingMask = VesselLayers;
                l.intensity = 0f;
                l.enabled = false;
                lights[i] = l;
            }
            Log("lights created (vessel layers only)");
        }

        /// <summary>
        /// Longitude offsets (radians from the sub-point) over one side of the arc, as a geometrically
        /// graded grid: nodes are densest at the sub-point, grow by one ratio per node and end at 180 degrees.
        /// </summary>
        private void EnsureGrid()
        {
            int n = Mathf.Clamp(samples, 16, 128);
            // The grid is rebuilt only when the clamped node count changes.
            if (stepLon != null && stepCount == n) return;
            stepLon = new float[n];
            stepCount = n;
            // 0.15 degrees in radians.
            const float d0 = FirstStepDeg * Mathf.Deg2Rad;
            // Ratio r from the end condition sum(d0 * r^(j-1)) = 180 deg: a bisection.
            float lo = 1.0001f, hi = 2f;
            for (int i = 0; i < 40; i++)
            {
                float r = 0.5f * (lo + hi);
                // Geometric sum d0·(r^n - 1)/(r - 1). Over 16..128 nodes the bracket 1.0001..2
                // always straddles π; for example, 32 nodes settle near r ≈ 1.18.
                float sum = d0 * (Mathf.Pow(r, n) - 1f) / (r - 1f);
                if (sum < Mathf.PI) lo = r; else hi = r;
            }
            float ratio = 0.5f * (lo + hi);
            float d = d0, acc = 0f;
            for (int j = 0; j < n; j++)
            {
                acc += d;
                // The Min keeps rounding from carrying a node past 180 degrees.
                stepLon[j] = Mathf.Min(acc, Mathf.PI);
                d *= ratio;
            }
            // The last node is forced exactly to π, whatever residue the bisection leaves.
            stepLon[n - 1] = Mathf.PI;
        }

        private void LateUpdate()
        {
            // Any missing input turns every light off on every frame, so a disabled option or a
            // lost material never leaves stale lighting behind.
            if (!lightOn || planet == null || auroraMaterial == null) { SetAllOff(); return; }
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) { SetAllOff(); return; }

            EnsureLights();
            EnsureGrid();
            watch.Restart();

            Vector3 C = planet.position;              // body centre
            Vector3 V = vessel.transform.position - C;
            float R = planetRadius;

            // Emission geometry, mirrored from the aurora shader (_AltBase/_AltTop are metres)
            float altBase = auroraMaterial.GetFloat("_AltBase");      // the band's lower edge
            float altTop = auroraMaterial.GetFloat("_AltTop");
            // Emission is taken at 35% of the band's thickness above its base. For example, base
            // 100 km and top 300 km give hL = 170 km.
            float hL = altBase + 0.35f * Mathf.Max(altTop - altBase, 0f);   // the brightly emitting base
            float arcRad = R + hL;                                    // emission-surface radius
            float latWidth = auroraMaterial.GetFloat("_LatWidth");
            // Softening is the larger of half the band thickness and the ribbon width as arc
            // length, where latWidth 1 is a quarter meridian. For example, latWidth 0.02 on R 600
            // km is about 18.8 km, so a 200 km thick band gives 100 km.
            float latSoft = Mathf.Max(0.5f * Mathf.Max(altTop - altBase, 0f), latWidth * (0.5f * Mathf.PI) * R);
            float eps2 = latSoft * latSoft;           // lateral softening
            float latCenter = auroraMaterial.GetFloat("_LatCenter");
            float bandSpacing = auroraMaterial.GetFloat("_BandSpacing");
            float arc2Fade = auroraMaterial.GetFloat("_Arc2Fade");
            float arc3Fade = auroraMaterial.GetFloat("_Arc3Fade");
            float widthVar = auroraMaterial.GetFloat("_WidthVariance");
            // Maps _Activity 0..1 onto 0.3..1, so quiet activity still gives some light.
            float activity = 0.3f + 0.7f * auroraMaterial.GetFloat("_Activity");
            float daylightFade = auroraMaterial.GetFloat("_DaylightFade");

            Vector4 sunDir = auroraMaterial.GetVector("_SunDir");     // (x, y, z, weight)
            Vector3 sun = new Vector3(sunDir.x, sunDir.y, sunDir.z);
            bool useSun = sunDir.w > 0.001f && daylightFade > 0.001f;

            // Longitude of the sub-point, and a local tangent frame: meridional (north) and zonal (east)
            float lon0 = Mathf.Atan2(V.z, V.x);
            Vector3 vHat = V.normalized;
            Vector3 north = Vector3.up - vHat * Vector3.Dot(Vector3.up, vHat);
            // Over a pole world up is parallel to vHat and the projection vanishes, so forward
            // stands in as the reference direction.
            if (north.sqrMagnitude < 1e-6f) north = Vector3.forward - vHat * Vector3.Dot(Vector3.forward, vHat);
            north.Normalize();
            Vector3 east = Vector3.Cross(north, vHat);

            // The accumulators are per frame and must start at zero before the pole/band sweep.
            for (int l = 0; l < Quadrants; l++) { dirSum[l] = Vector3.zero; wSum[l] = 0f; }

            int nLights = Count;
            arcsLit = 0;
            for (int pole = 0; pole < 2; pole++)
            {
                float pSign = pole == 0 ? 1f : -1f;
                for (int band = 0; band < 3; band++)
                {
                    float bWeight = band == 0 ? 1f : band == 1 ? arc2Fade : arc3Fade;
                    if (bWeight < 0.01f) continue;
                    float lat = latCenter + BandLatOffsets[band] * bandSpacing;

                    float arcSum = 0f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int j = 0; j < stepCount; j++)
                        {
                            // stepLon holds longitude offsets. Node widths
                            // are half the gap between neighbours. The node before the first is
                            // mirrored to -offset and the node after the last is π, so the widths
                            // on one side telescope to exactly π, and both sides together to 2π.
                            float offset = stepLon[j];
                            float prevOffset = j > 0 ? stepLon[j - 1] : -offset;
                            float nextOffset = j + 1 < stepCount ? stepLon[j + 1] : Mathf.PI;
                            float dS = 0.5f * (nextOffset - prevOffset);
                            // Nodes clamped onto π repeat and get zero width, so they are skipped.
                            if (dS <= 0f) continue;

                            // Emission-surface point: the sampled latitude, and the swept longitude on that circle
                            float lon = lon0 + side * offset;
                            float shift = 0f, flare01 = 0.5f, width01 = 0.5f;
                            float gain = 1f;
                            float ribbonLat = lat;
                            // With no meander, shift stays 0 and the ribbon sits at its base
                            // latitude.
                            if (meander == null || !meander.Sample(band, pole, lon, out shift, out flare01, out width01,
                                    out ribbonLat, out gain))
                            {
                                ribbonLat = lat + shift;
                            }
                            if (gain <= 0.001f) continue;
                            // ribbonLat is in units where ±1 is the pole. The clamp keeps the polar
                            // angle within ±90°, and pSign mirrors it into the southern
                            // hemisphere.
                            ribbonLat = Mathf.Clamp(ribbonLat, -1f, 1f);
                            float polarLat = pSign * ribbonLat * Mathf.PI * 0.5f;
                            float cosLat = Mathf.Cos(polarLat);
                            Vector3 Q = new Vector3(
                                cosLat * Mathf.Cos(lon), Mathf.Sin(polarLat), cosLat * Mathf.Sin(lon)) * arcRad;

                            Vector3 D = Q - V;
                            float d2 = D.sqrMagnitude;
                            // Within 1 m, 1/d2 and the division by dist below would blow up.
                            if (d2 < 1f) continue;
                            float dist = Mathf.Sqrt(d2);
                            if (!Visible(V, D, dist, R)) continue;

                            // Emission (the shader's expression) times the ring element seen from V
                            float widthFactor = Mathf.Max(Mathf.Lerp(1f - widthVar, 1f + widthVar, width01), 0.15f);
                            float e = bWeight * Mathf.Lerp(0.7f, 1.6f, flare01) * widthFactor * Mathf.Min(gain, 4f);
                            float fade = 1f;
                            if (useSun)
                            {
                                float cosS = Vector3.Dot(Q / arcRad, sun);
                                // Emission fades on the sunlit side, ramping in as the sun angle's
                                // cosine goes from -0.2 to 0.05. At full ramp it is scaled by 1 -
                                // daylightFade·weight.
                                fade = 1f - daylightFade * sunDir.w * AuroraNoise.SmoothStep(-0.2f, 0.05f, cosS);
                            }
                            // cosLat shrinks the latitude circle toward the pole, so ribbons
                            // at high latitude contribute shorter elements.
                            float ringElement = arcRad * cosLat * dS;               // ring element on a sphere of radius arcRad
                            // eps2 keeps the irradiance finite when the vessel sits inside a
                            // ribbon.
                            float irr = e * fade * ringElement / (d2 + eps2);       // far-point 1/d2 with lateral softening
                            if (irr <= 0f) continue;

                            // This vector has length irr and points from the vessel toward Q.
                            Vector3 contrib = D * (irr / dist);                     // far-point vector, for the axis split
                            if (nLights == 4)
                            {
                                // x: zonal (east), y: meridional (north)
                                float cx = Vector3.Dot(D, east) / dist;
                                float cy = Vector3.Dot(D, north) / dist;
                                // cx and cy lie in -1..1 and map to 0..1 bilinear weights that sum
                                // to 1, so the split conserves irradiance. Slot 0 is west-south, 1
                                // east-south, 2 west-north and 3 east-north. A point due east (cx
                                // 1, cy 0) goes half to slot 1 and half to slot 3.
                                float sx = 0.5f + 0.5f * cx, sy = 0.5f + 0.5f * cy;
                                float w00 = (1f - sx) * (1f - sy), w10 = sx * (1f - sy), w01 = (1f - sx) * sy, w11 = sx * sy;
                                wSum[0] += irr * w00; dirSum[0] += contrib * w00;
                                wSum[1] += irr * w10; dirSum[1] += contrib * w10;
                                wSum[2] += irr * w01; dirSum[2] += contrib * w01;
                                wSum[3] += irr * w11; dirSum[3] += contrib * w11;
                            }
                            else if (nLights == 2)
                            {
                                float cx = Vector3.Dot(D, east) / dist;
                                float s1 = 0.5f + 0.5f * cx;
                                // Slot 0 collects westward light and slot 1 eastward; the two
                                // weights sum to 1.
                                wSum[0] += irr * (1f - s1); dirSum[0] += contrib * (1f - s1);
                                wSum[1] += irr * s1; dirSum[1] += contrib * s1;
                            }
                            else { wSum[0] += irr; dirSum[0] += contrib; }
                            arcSum += irr;
                        }
                    }
                    // arcsLit counts pole/band pairs with any contribution, at most 6.
                    if (arcSum > 0f) arcsLit++;
                }
            }

            // Irradiance to Unity Light intensity
            float a = intensity * activity * Mathf.Sqrt(hL * hL + eps2) / Mathf.PI;
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Exponential filter that is independent of frame rate. For example, dt 0.02 s and
            // smoothing 0.25 s give k ≈ 0.077.
            float k = smoothing > 0.001f ? 1f - Mathf.Exp(-dt / smoothing) : 1f;
            Color col = LightColor();

            lightsOn = 0;
            for (int l = 0; l < Quadrants; l++)
            {
                // Slots above Count are switched off and their intensity zeroed, so raising the
                // count again fades in from zero. haveDir is kept.
                if (l >= nLights)
                {
                    if (lights[l].enabled) lights[l].enabled = false;
                    curI[l] = 0f;
                    targetI[l] = 0f;
                    continue;
                }
                float target = a * wSum[l];
                targetI[l] = target;
                curI[l] = Mathf.Lerp(curI[l], target, k);

                // The direction is updated only while light arrives; otherwise the last direction
                // holds while the intensity fades.
                if (wSum[l] > 0f)
                {
                    // The normalisation runs in double so a very small sum does not underflow to
                    // zero.
                    double sx = dirSum[l].x, sy = dirSum[l].y, sz = dirSum[l].z;
                    double ln = Math.Sqrt(sx * sx + sy * sy + sz * sz);
                    if (ln > 1e-30)
                    {
                        var raw = new Vector3((float)(sx / ln), (float)(sy / ln), (float)(sz / ln));
                        // The first direction is taken as is, and later ones are slerped at the
                        // same rate as the intensity.
                        curDir[l] = haveDir[l] ? Vector3.Slerp(curDir[l], raw, k) : raw;
                        haveDir[l] = true;
                    }
                }

                Light lt = lights[l];
                // A light needs both a visible intensity and a known direction before it is
                // enabled.
                bool lit = curI[l] > 0.002f && haveDir[l];
                if (lt.enabled != lit) lt.enabled = lit;
                if (lit)
                {
                    lightsOn++;
                    // The light sits 50 km from the vessel along the smoothed direction. Its range
                    // is 200 km, so the vessel stays well inside it.
                    lt.transform.position = vessel.transform.position + curDir[l] * LightDistance;
                    lt.range = 4f * LightDistance;
                    lt.intensity = curI[l] * AttenCompensation;
                    lt.color = col;
                    lt.renderMode = pixelLight ? LightRenderMode.ForcePixel : LightRenderMode.ForceVertex;
                    // The mask is reasserted so only vessel layers are lit even if something else
                    // changed it.
                    if (lt.cullingMask != VesselLayers) lt.cullingMask = VesselLayers;
                }
            }

            watch.Stop();
            LastUpdateMs = (float)watch.Elapsed.TotalMilliseconds;

            if (Time.unscaledTime < logUntil)
            {
                logFrames++;
                var sb = new System.Text.StringBuilder(512);
                float altKm = (V.magnitude - R) * 0.001f;
                sb.Append(string.Format("f{0} dt {1:F1}ms vessel alt {2:F1}km lat {3:F2} lon {4:F2} |pos| {5:F0}m",
                    Time.frameCount, dt * 1000f, altKm, Mathf.Asin(Mathf.Clamp(V.y / V.magnitude, -1f, 1f)) * Mathf.Rad2Deg,
                    lon0 * Mathf.Rad2Deg, vessel.transform.position.magnitude));
                sb.Append(string.Format(" | band hL {0:F0}km soft {1:F0}km c0 {2:F4} sp {3:F3} a2 {4:F2} a3 {5:F2} act {6:F3} anim {7:F3} sun.w {8:F2}",
                    hL * 1e-3f, latSoft * 1e-3f, latCenter, bandSpacing, arc2Fade, arc3Fade, activity,
                    auroraMaterial.GetFloat("_AnimTime"), sunDir.w));
                if (meander != null)
                {
                    sb.Append(string.Format(" | lut up f{0} bake {1:F1}ms", meander.LastUploadFrame, meander.LastBakeMs));
                }
                sb.Append(string.Format(" | arcs {0}", arcsLit));
                for (int l = 0; l < nLights; l++)
                {
                    float el = haveDir[l] ? Mathf.Asin(Mathf.Clamp(Vector3.Dot(curDir[l], vHat), -1f, 1f)) * Mathf.Rad2Deg : 0f;
                    float az = haveDir[l] ? Mathf.Atan2(Vector3.Dot(curDir[l], east), Vector3.Dot(curDir[l], north)) * Mathf.Rad2Deg : 0f;
                    sb.Append(string.Format(" | L{0} w {1:E2} tgt {2:F4} cur {3:F4} el {4:F1} az {5:F1} {6}",
                        l, wSum[l], targetI[l], curI[l], el, az, lights[l].enabled ? "on" : "off"));
                }
                Log(sb.ToString());
                // The summary is written on the last frame whose next step would pass the end
                // time.
                if (Time.unscaledTime + Time.unscaledDeltaTime >= logUntil) Log(string.Format("logged {0} frames", logFrames));
            }
        }

        private readonly Light[] lights = new Light[Quadrants];
        private readonly Vector3[] curDir = new Vector3[Quadrants];
        private readonly float[] curI = new float[Quadrants];
        private readonly bool[] haveDir = new bool[Quadrants];
        private readonly Vector3[] dirSum = new Vector3[Quadrants];
        private readonly float[] wSum = new float[Quadrants];
        private readonly float[] targetI = new float[Quadrants];
        private GameObject lightsRoot;
        private float[] stepLon;
        private int stepCount;
        private int arcsLit;
        private int lightsOn;
        private float logUntil = -1f;
        private int logFrames;
        private readonly Stopwatch watch = new Stopwatch();

        /// <summary>Latitude offsets of the three ribbons, scaled by _BandSpacing</summary>
        private static readonly float[] BandLatOffsets = { 0f, -0.05f, 0.04f };

        /// <summary>Layers the lights reach</summary>
        public const int VesselLayers = 1 << 0 | 1 << 16 | 1 << 17 | 1 << 19;

        private Color LightColor()
        {
            var low = auroraMaterial.GetColor("_ColorLow") * Mathf.Max(auroraMaterial.GetFloat("_GainLow"), 0f);
            // Negative gain is clamped to 0, which falls back to green.
            float m = Mathf.Max(low.r, Mathf.Max(low.g, low.b));
            // Normalized so the brightest channel is 1. If the colour is black, fall back to green.
            if (m <= 0.0001f) return new Color(0.4f, 0.9f, 0.5f, 1f);
            // For example, colour (0.2, 0.6, 0.3) with gain 2 becomes (0.33, 1, 0.5).
            return new Color(low.r / m, low.g / m, low.b / m, 1f);
        }

        /// <summary>Line of sight: blocked when the segment's closest point lies inside the body (0.5% slack)</summary>
        private static bool Visible(Vector3 V, Vector3 dv, float d, float R)
        {
            // t is the parameter of the point on the segment nearest the body centre, clamped to
            // the segment.
            float t = Mathf.Clamp(-Vector3.Dot(V, dv) / (d * d), 0f, 1f);
            Vector3 m = V + dv * t;
            // The 0.5% slack lets points grazing the limb still count as visible. For example, 600
            // km becomes 597 km.
            float rs = R * 0.995f;
            return m.sqrMagnitude > rs * rs;
        }

        private static void Log(string m) { Debug.Log(LogPrefix + " " + m); }
    }
}
