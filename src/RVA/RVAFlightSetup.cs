/*
 * Builds and drives the aurora for the active vessel's main body in the flight scene, plus a
 * map-view instance for each other configured body. Start waits for shaders, bodies and a main
 * body, then calls Rebuild once, subscribes to vessel and SOI events and adds the tuning window.
 * The events and a 60-frame poll only record a pending body; LateUpdate performs the rebuild,
 * which tears everything down before building anew. Each frame it then feeds camera altitude,
 * render scale, cloud and planet-model gating and the sun direction to the renderer and material.
 * ApplySettings is public and re-pushes the current config to every instance, and the static Push
 * and Configure helpers are public too.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RVA
{
    /// <summary>
    /// once: false makes KSP create a fresh instance for every flight scene load, so all state here
    /// lives for one scene and OnDestroy has to release it.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, once: false)]
    public class RVAFlightSetup : MonoBehaviour
    {
        private const string LogPrefix = "[RVA:Flight]";
        /// <summary>
        /// The radius the storm altitudes are expressed against: worldScale is the body radius
        /// divided by it, and ConfigureStorm multiplies altitude fractions by it, so a fraction sum
        /// of 0.15 becomes 1.5 units.
        /// </summary>
        private const float UnityTestRadius = 10f;

        // The main (local) aurora. Null while the body carries no config.
        private GameObject auroraGO;
        /// <summary>
        /// Created per build and destroyed in TearDownLocal; a runtime material is not owned by
        /// auroraGO, so destroying the object alone would leave it alive.
        /// </summary>
        private Material material;
        private CelestialBody body;
        private AuroraRenderer renderer;
        private AuroraStormScheduler storm;
        private AuroraMeanderTexture meander;
        private AuroraTuningWindow window;
        private ScaledAuroraDriver scaled;
        private AuroraDiagnostics diag;
        private AuroraVesselLight vesselLight;
        /// <summary>
        /// Body radius in metres, set by BuildAurora; worldScale is radius / 10, so a 600 km body
        /// gives 60000. TearDownLocal does not reset either value, so both keep the last built
        /// body's numbers.
        /// </summary>
        private float radius;
        private float worldScale;
        /// <summary>
        /// Set once Start has finished waiting; until then LateUpdate does nothing and
        /// ApplySettings leaves the distant instances alone. If the shader wait gives up it stays
        /// false for the whole scene.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Lets OnDestroy remove the event handlers only when Start got far enough to add them.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Recorded by the events or the poll and consumed by the next LateUpdate, so the rebuild
        /// runs there rather than inside an event callback; a later request in the same frame
        /// replaces an earlier one.
        /// </summary>
        private CelestialBody pendingBody;
        /// <summary>
        /// Frame counter for the 60-frame main-body poll in LateUpdate.
        /// </summary>
        private int bodyPoll;
        private bool eclipsed;          // last seen shadow state of the main body, for the log
        /// <summary>
        /// Last logged planet-model state and its note, compared each frame so the log line is
        /// written only on a change.
        /// </summary>
        private bool planetModelLogged;
        private string planetModelNote = "";

        /// <summary>
        /// Per-body config when the current body has one, otherwise the global config; with no body
        /// it is also the global config.
        /// </summary>
        public AuroraSettings Settings =>
            body != null && AuroraConfigs.Has(body.bodyName)
                ? AuroraConfigs.Get(body.bodyName) : AuroraConfigs.Global;

        public string BodyName => body == null ? null : body.bodyName;

        public CelestialBody Body => body;
        public AuroraRenderer Renderer => renderer;
        public AuroraStormScheduler Storm => storm;
        public AuroraMeanderTexture Meander => meander;
        public ScaledAuroraDriver Scaled => scaled;
        public AuroraDiagnostics Diag => diag;
        public AuroraVesselLight VesselLight => vesselLight;

        public float Radius => radius;
        public float WorldScale => worldScale;

        /// <summary>
        /// True only while a local aurora exists; a main body without config leaves it false even
        /// after a rebuild.
        /// </summary>
        public bool Built => auroraGO != null;

        // One entry per configured body other than the main one, keyed by body name.
        private readonly Dictionary<string, ScaledAuroraInstance> distant =
            new Dictionary<string, ScaledAuroraInstance>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The distant GameObjects, kept apart from the dictionary so TearDownDistant can destroy
        /// each object even if its component reference has gone null.
        /// </summary>
        private readonly List<GameObject> distantObjects = new List<GameObject>();
        // The distant instance of a body, by name; null when there is none.
        public ScaledAuroraInstance DistantFor(string b)
        {
            ScaledAuroraInstance s;
            // A null name and a missing entry both give null; the lookup ignores case as the
            // dictionary does.
            return b == null || !distant.TryGetValue(b, out s) ? null : s;
        }
        /// <summary>
        /// Live view of the dictionary's values, so it changes whenever the distant set is built or
        /// torn down.
        /// </summary>
        public IEnumerable<ScaledAuroraInstance> Distant => distant.Values;

        /// <summary>
        /// Shaders get 600 frames before setup gives up for this scene, leaving ready false so
        /// nothing else runs. Bodies are waited for without limit, and the main body for at most
        /// 599 frames, after which Rebuild copes with it still being null. Events are subscribed
        /// only after the first build, so no handler can request a body before it.
        /// </summary>
        private IEnumerator Start()
        {
            Log("Flight scene Start, waiting for shaders and bodies");
            int waitFrames = 0;
            while (!RVABootstrap.ShaderLoaded)
            {
                if (++waitFrames > 600) { LogError("Shaders never loaded, aborting"); yield break; }
                yield return null;
            }
            while (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
                yield return null;

            // The main body can take a few frames to resolve after the scene loads.
            waitFrames = 0;
            while (CurrentMainBody() == null && ++waitFrames < 600)
                yield return null;

            ready = true;
            Rebuild(CurrentMainBody());

            GameEvents.onVesselSOIChanged.Add(OnSOIChanged);
            GameEvents.onVesselChange.Add(OnVesselChange);
            subscribed = true;

            window = gameObject.AddComponent<AuroraTuningWindow>();
            window.owner = this;
            Log("Flight setup done, Alt+" + AuroraConfigs.Global.toggleKey + " opens the tuning window");
        }

        // The active vessel's main body, falling back to the current main body of the flight scene.
        private static CelestialBody CurrentMainBody()
        {
            // A vessel with a body wins; otherwise the scene's current main body is used, which
            // can still be null early in the scene.
            Vessel v = FlightGlobals.ActiveVessel;
            return v != null && v.mainBody != null ? v.mainBody : FlightGlobals.currentMainBody;
        }

        // A body by name. A configured world that is not in this solar system is simply not found.
        private static CelestialBody FindBody(string name)
        {
            // Linear, case-insensitive search that returns the first match.
            if (FlightGlobals.Bodies == null)
                return null;
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b != null && string.Equals(b.bodyName, name, System.StringComparison.OrdinalIgnoreCase))
                    return b;
            return null;
        }

        /// <summary>
        /// Only the active vessel's SOI change matters; other vessels crossing a boundary are
        /// ignored.
        /// </summary>
        private void OnSOIChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> a)
        {
            if (a.host != null && a.host == FlightGlobals.ActiveVessel)
                RequestRebuild(a.to);
        }

        private void OnVesselChange(Vessel v)
        {
            // Switching vessels requests the new vessel's body; RequestRebuild drops it if that is
            // already the current body.
            if (v != null)
                RequestRebuild(v.mainBody);
        }

        private void RequestRebuild(CelestialBody b)
        {
            // A request for the current body is dropped, so repeated events cause no rebuild; any
            // other request only records the body for LateUpdate.
            if (b != null && b != body)
                pendingBody = b;
        }

        // Tear down and rebuild for a new main body.
        private void Rebuild(CelestialBody newBody)
        {
            // Both teardowns run first, so nothing of the previous body survives even when the new
            // body is null or has no config. The distant set is rebuilt too, because it excludes
            // the main body and each instance takes the main body as occluder.
            TearDownLocal();
            TearDownDistant();
            body = newBody;
            if (body == null)
            { Log("No main body yet, nothing built"); return; }

            // No config for the main body -> no local aurora.
            if (AuroraConfigs.Has(body.bodyName))
            {
                Log($"Main body {body.bodyName}: radius={body.Radius}m, building the local aurora");
                BuildAurora(body);
            }
            else
                Log($"Main body {body.bodyName}: no RVA_AURORA config, no local aurora");

            // Runs whether or not the main body got a local aurora.
            BuildDistant();
        }

        // --- Distant auroras, the bodies OTHER than the main one ------------------

        private void BuildDistant()
        {
            // Returns when instances already exist, so a second call cannot double them; a rebuild
            // has to tear down first.
            if (distant.Count > 0)
                return;
            if (!AuroraConfigs.Global.mapView)
                return;

            // Example: with configs for three bodies and the vessel orbiting one of them, two
            // instances are built, provided both are found and have a scaled-space object, each
            // occluded by the main body.
            foreach (string name in AuroraConfigs.Bodies)
            {
                if (body != null && string.Equals(name, body.bodyName, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                CelestialBody b = FindBody(name);
                if (b == null)
                { Log($"  {name}: configured but not in this solar system, skipped"); continue; }
                // A body without a scaled-space object is skipped without a log line.
                if (b.scaledBody == null)
                    continue;
                GameObject go = new GameObject("RVA_distant_" + name);
                ScaledAuroraInstance sa = go.AddComponent<ScaledAuroraInstance>();
                // The occluder is assigned before Build, so it is already in place when Build
                // runs.
                sa.occluder = body;
                sa.Build(b, AuroraConfigs.Get(name), true);
                distant[name] = sa;
                distantObjects.Add(go);
            }
        }

        private void TearDownDistant()
        {
            // Each instance is shut down before its object is destroyed, and both collections are
            // cleared so BuildDistant's count check lets the next build through.
            foreach (ScaledAuroraInstance sa in distant.Values)
                if (sa != null)
                    sa.Shutdown();
            foreach (GameObject go in distantObjects)
                if (go != null)
                    Destroy(go);
            distant.Clear();
            distantObjects.Clear();
        }

        // Every per-body thing Rebuild would otherwise leak. Called before the body is swapped and on
        // teardown, so nothing of the old planet survives. Renderer, storm and meander are components
        // destroyed along with auroraGO; only their references are dropped here.
        private void TearDownLocal()
        {
            // The scaled driver is a component on auroraGO, but it is shut down explicitly first
            // because destroying the object would not call Shutdown.
            if (scaled != null)
            {
                scaled.Shutdown();
                scaled = null;
            }

            if (auroraGO != null)
            {
                Destroy(auroraGO);
                auroraGO = null;
            }
            // Unity defers Destroy to the end of the frame; the fields are nulled at once so Built
            // and LateUpdate see the teardown immediately.
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
            renderer = null;
            storm = null;
            meander = null;
            diag = null;
            vesselLight = null;
        }

        // --- Build ----------------------------------------------------------------

        private void BuildAurora(CelestialBody body)
        {
            // The order matters: the transform, then the material, then the components that take
            // the material, each wired before ApplySettings pushes the full config at the end.
            AuroraSettings s = AuroraConfigs.Get(body.bodyName);
            radius = (float)body.Radius;
            worldScale = radius / UnityTestRadius;

            // Any child already carrying this name is destroyed so two auroras do not render
            // together; Destroy is deferred, so that child lingers until the end of the frame
            // beside the new one.
            Transform stale = body.transform.Find("RVA_" + body.bodyName);
            if (stale != null)
            { Log("  Removing stale aurora object"); Destroy(stale.gameObject); }

            auroraGO = new GameObject("RVA_" + body.bodyName);
            // worldPositionStays false and the reset local transform put the object at the body's
            // centre, so it moves and turns with the body.
            auroraGO.transform.SetParent(body.transform, false);
            auroraGO.transform.localPosition = Vector3.zero;
            auroraGO.transform.localRotation = Quaternion.identity;
            auroraGO.transform.localScale = Vector3.one;

            material = new Material(RVABootstrap.AuroraShader);
            material.SetFloat("_SphereRadius", radius);
            // Example: radius 600000 m with altBaseFraction 0.1 and altTopFraction 0.05 gives
            // _AltBase 60000 and _AltTop 90000.
            material.SetFloat("_AltBase", radius * s.altBaseFraction);
            material.SetFloat("_AltTop", radius * (s.altBaseFraction + s.altTopFraction));
            material.SetFloat("_Activity", s.baseActivity);
            material.SetFloat("_AnimSpeed", s.baseAnimSpeed);
            material.SetFloat("_AnimTime", 0f);
            // Written once here; nothing in this class updates _PlanetCenter later.
            material.SetVector("_PlanetCenter", body.transform.position);
            Log("  Material created");

            // Meander first: the vessel light references it.
            meander = auroraGO.AddComponent<AuroraMeanderTexture>();
            meander.auroraMaterial = material;
            // The initial resolution is taken as configured; ApplySettings later clamps it to
            // 32..1024.
            meander.resolution = s.meanderResolution;
            Log($"  AuroraMeanderTexture attached ({s.meanderResolution} longitudes x 6 rows)");

            renderer = auroraGO.AddComponent<AuroraRenderer>();
            renderer.auroraMaterial = material;
            renderer.planetBody = body;
            renderer.blitShader = RVABootstrap.BlitShader;
            Log("  AuroraRenderer attached");

            storm = auroraGO.AddComponent<AuroraStormScheduler>();
            storm.auroraMaterial = material;
            storm.worldScale = worldScale;
            // The game seed is XORed with the body name's hash; with no game loaded the seed is
            // just the hash.
            int seed = (HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Seed : 0)
                       ^ body.bodyName.GetHashCode();
            storm.Seed(seed);
            Log($"  AuroraStormScheduler attached (worldScale={worldScale}, seed={seed})");

            scaled = auroraGO.AddComponent<ScaledAuroraDriver>();
            // Given the same material instance as the other components on this object.
            scaled.Build(body, material, null, s);
            Log("  Scaled-space (map view) aurora attached");

            vesselLight = auroraGO.AddComponent<AuroraVesselLight>();
            vesselLight.planet     = body.transform;
            vesselLight.auroraMaterial = material;
            vesselLight.meander    = meander;
            vesselLight.planetRadius = radius;
            Log("  AuroraVesselLight attached");


            // Diagnostics comes after storm and meander because it holds references to both.
            diag = auroraGO.AddComponent<AuroraDiagnostics>();
            diag.auroraMaterial = material;
            diag.planet         = body.transform;
            diag.storm          = storm;
            diag.meander        = meander;
            Log("  Diagnostics attached");

            Log("  " + AuroraCloudTops.Describe(s, body.bodyName));

            // BuildAurora set only the geometry and animation floats; this pushes everything else
            // now that the components exist.
            ApplySettings();
        }

        // --- Apply per-body settings to the material and components ---------

        // Push the tunable material floats. radiusUnits is the body radius in the material's units;
        // unitsPerMetre converts the cloud altitudes from metres into those units.
        public static void PushMaterial(AuroraSettings s, Material material, float radiusUnits,
                                        float unitsPerMetre, string bodyName = null)
        {
            // _AltTop is not pushed here; BuildAurora sets it once, and ConfigureStorm gives the
            // storm scheduler its own top values.
            material.SetFloat("_AltBase", radiusUnits * s.altBaseFraction);
            material.SetFloat("_NoiseScale", s.noiseScale);
            material.SetFloat("_LatCenter", s.latCenter);
            material.SetFloat("_LatWidth", s.latWidth);
            material.SetFloat("_WidthVariance", s.widthVariance);
            material.SetFloat("_HeightVariance", s.heightVariance);
            material.SetFloat("_Spikiness", s.spikiness);
            material.SetFloat("_SpikeThreshold", s.spikeThreshold);
            material.SetFloat("_GreenSpikes", s.greenSpikes);
            // Blue-noise texture when available; the flag tells the shader whether it is there.
            Texture2D blue = AuroraBlueNoise.Texture;
            if (blue != null) material.SetTexture("_BlueNoise", blue);
            material.SetFloat("_BlueNoiseOn", blue != null ? 1f : 0f);
            // Cloud layer: km in the config, converted to the material's units.
            material.SetFloat("_CloudTopAlt", AuroraCloudTops.EffectiveKm(s, bodyName) * 1000f * unitsPerMetre);
            // Example with unitsPerMetre 1: an effective cloud base of 2 km becomes 2000, and the
            // top above goes through the same km to metres to units conversion.
            material.SetFloat("_CloudBaseAlt", AuroraCloudTops.EffectiveBaseKm(s, bodyName) * 1000f * unitsPerMetre);
            // Volumetric march settings, clamped to a safe range.
            material.SetFloat("_StepLength", s.stepLength);
            // The clamps bound the march: maxSteps 1000 is sent as 512 and nearStepScale 0 as
            // 0.05, while stepLength and jitter pass through unclamped.
            material.SetFloat("_StepNear", Mathf.Clamp(s.nearStepScale, 0.05f, 1f));
            material.SetFloat("_StepGrowth", Mathf.Clamp(s.stepGrowth, 0.0f, 0.2f));
            material.SetFloat("_StepFarMul", Mathf.Clamp(s.stepFarMul, 1f, 16f));
            material.SetFloat("_MaxSteps", Mathf.Clamp(s.maxSteps, 8f, 512f));
            material.SetFloat("_Jitter", s.jitter);
            material.SetFloat("_StepFilter", Mathf.Clamp(s.stepFilter, 0.2f, 1.5f));
            material.SetFloat("_DaylightFade", s.daylightFade);
            material.SetFloat("_Brightness", s.brightness);
            // Per-body colour mix.
            material.SetFloat("_GreenTop", s.greenTop);
            material.SetFloat("_BlueBottom", s.blueBottom);
            material.SetFloat("_BlueTop", s.blueTop);
            material.SetFloat("_PinkBottom", s.pinkBottom);
            material.SetFloat("_GainLow", s.gainLow);
            material.SetFloat("_GainMid", s.gainMid);
            material.SetFloat("_GainHigh", s.gainHigh);
            material.SetFloat("_HighAltBoost", s.highAltBoost);
            material.SetFloat("_CompressFactor", s.compressFactor);
            material.SetFloat("_RayThreshold", s.rayThreshold);
            material.SetFloat("_RayGain", s.rayGain);
            // Taper is held to 0..1 and zone to -1..1; the other colour and shape values pass
            // through as configured.
            material.SetFloat("_RayTaper", Mathf.Clamp01(s.rayTaper));
            material.SetFloat("_RayZone", Mathf.Clamp(s.rayZone, -1f, 1f));
            material.SetFloat("_RayScale", s.rayScale);
            material.SetFloat("_EdgeSharpness", s.edgeSharpness);
            material.SetFloat("_TopSpread", s.topSpread);
            material.SetFloat("_BottomSoftness", s.bottomSoftness);
            material.SetFloat("_FoldStrength", s.foldStrength);
            material.SetFloat("_FoldScale", s.foldScale);
            material.SetFloat("_BandSpacing", s.bandSpacing);
            material.SetFloat("_BandIndependence", s.bandIndependence);
            material.SetFloat("_DetailStrength", s.detailStrength);
            material.SetFloat("_DebugMode", s.debugMode);
            material.SetColor("_ColorLow", s.colorLow);
            material.SetColor("_ColorMid", s.colorMid);
            material.SetColor("_ColorHigh", s.colorHigh);
        }

        public static void PushRendererPerf(AuroraRenderer r, AuroraSettings s)
        {
            // A null renderer leaves nothing to push, so callers need not check.
            if (r == null)
                return;
            r.temporal = s.temporalAccumulation;
            // The weight is capped at 0.99, so a configured 1.2 is sent as 0.99.
            r.temporalWeight = Mathf.Clamp(s.temporalWeight, 0f, 0.99f);
            r.temporalUpscale = Mathf.Clamp(s.temporalUpscale, 1f, 4f);
            r.temporalClamp = Mathf.Clamp(s.temporalClamp, 0.1f, 8f);
            r.temporalParallax = Mathf.Clamp(s.temporalParallax, 0.5f, 32f);
            // Graze boost is held to 0..8. For blitDebug below, debugMode 10 gives blit view 1 and
            // 11 gives 2, 9.6 rounds to 10 and also gives 1, and anything under 9.5 gives 0.
            r.cloudGrazeBoost = Mathf.Clamp(s.cloudGrazeBoost, 0f, 8f);
            // Debug modes 10 and up select the blit's own debug views (1, 2, ...).
            r.blitDebug = s.debugMode >= 9.5f ? Mathf.RoundToInt(s.debugMode) - 9 : 0;
        }

        // Drive a storm scheduler from the config's storm fields.
        public static void ConfigureStorm(AuroraStormScheduler storm, AuroraSettings s)
        {
            // These altitudes use the 10-unit radius, not metres: altBase 0.1, altTop 0.05 and
            // stormHeightGain 2 give a base of 1.5 and a storm value of 2.0.
            storm.baseMatAltTop = (s.altBaseFraction + s.altTopFraction) * UnityTestRadius;
            storm.stormMatAltTop = (s.altBaseFraction + s.altTopFraction * s.stormHeightGain) * UnityTestRadius;
            storm.baseMatActivity = s.baseActivity;
            storm.stormMatActivity = s.stormActivity;
            storm.baseMatAnimSpeed = s.baseAnimSpeed;
            storm.stormMatAnimSpeed = s.stormAnimSpeed;
            storm.averageQuietDuration = s.averageQuietDuration;
            storm.driveOval = true;
            storm.baseLatCenter = s.latCenter;
            // Quiet spacing is bandSpacing scaled by ovalQuietSpread, with negative spreads
            // treated as 0.
            storm.baseBandSpacing = s.bandSpacing * Mathf.Max(s.ovalQuietSpread, 0f);
            if (s.stormToEquator)
            {
                // Let the oval reach down to stormReach at storm maximum.
                float basePhi = Mathf.Clamp01(s.latCenter + 0.04f * storm.baseBandSpacing);
                // reachLat is kept between 0 and basePhi, and reach is at least 0.001. The
                // constants make the storm center plus 0.04 times its spacing equal basePhi, and
                // the center minus 0.05 times the spacing equal reachLat. Example: latCenter 0.7,
                // base spacing 1 and stormReach 0.4 give basePhi 0.74, reach 0.34, a storm center
                // of about 0.589 and a spacing of about 3.78.
                float reachLat = Mathf.Clamp(s.stormReach, 0f, basePhi);
                float reach = Mathf.Max(basePhi - reachLat, 0.001f);
                storm.stormLatCenter = reachLat + reach * (0.05f / 0.09f);
                storm.stormBandSpacing = reach / 0.09f;
            }
            else
            {
                // The center shifts by ovalEquatorward within 0.05..0.98: 0.7 minus 0.2 gives 0.5,
                // and 0.1 minus 0.2 is raised to 0.05.
                storm.stormLatCenter = Mathf.Clamp(s.latCenter - s.ovalEquatorward, 0.05f, 0.98f);
                storm.stormBandSpacing = s.bandSpacing * Mathf.Max(s.ovalStormSpread, 0f);
            }
            storm.baseFoldStrength = s.foldStrength;
            // The fold gain applies only in the equator-reaching mode; otherwise the storm fold
            // strength equals the base.
            storm.stormFoldStrength = s.foldStrength *
                (s.stormToEquator ? Mathf.Max(s.stormFoldGain, 0f) : 1f);
            storm.baseLatWidth = s.latWidth;
            // ovalStormWiden 0.5 gives a storm width 1.5 times the base; negative widening counts
            // as 0.
            storm.stormLatWidth = s.latWidth * (1f + Mathf.Max(s.ovalStormWiden, 0f));
            storm.arc2Threshold = Mathf.Clamp01(s.arc2Appears);
            storm.arc3Threshold = Mathf.Clamp01(s.arc3Appears);
        }

        // Push the current settings to every instance.
        public void ApplySettings()
        {
            // The map-view toggle lives in the shared config, so it reaches every instance from here.
            AuroraSettings g = AuroraConfigs.Global;
            // The global mapView toggle is acted on only after Start finishes. BuildAurora calls
            // this during Rebuild after the distant set was cleared, so with map view on the
            // distant set is built here, and Rebuild's own BuildDistant then returns early when
            // any instance was made.
            if (ready)
            {
                if (g.mapView && distant.Count == 0)
                    BuildDistant();
                else if (!g.mapView && distant.Count > 0)
                    TearDownDistant();
            }
            // Each distant instance gets its own body's config, looked up by the dictionary key.
            foreach (KeyValuePair<string, ScaledAuroraInstance> kv in distant)
                if (kv.Value != null)
                    kv.Value.Apply(AuroraConfigs.Get(kv.Key));
            // Without a local aurora nothing more applies; the distant instances above have still
            // been updated.
            if (material == null)
                return;

            AuroraSettings s = Settings;
            if (diag != null)
            {
                diag.active = s.diagnostics;
                diag.NoteApplySettings();
            }
            // The local material works in metres, so radiusUnits is the body radius and
            // unitsPerMetre is 1.
            PushMaterial(s, material, radius, 1f, body != null ? body.bodyName : null);

            if (renderer != null)
            {
                renderer.renderScale = LocalRenderScale(s, FlightCamera.fetch != null
                    ? FlightCamera.fetch.mainCamera : null);
                renderer.exposure = s.exposure;
                renderer.flipY = s.flipY;
                renderer.compositeEvent = s.compositeEvent;
                // Cloud occlusion is switched on only for a body with an atmosphere, whatever the
                // config says.
                renderer.cloudOcclusion = s.cloudOcclusion
                    && body != null && body.atmosphere;
                renderer.cloudBufferFormat = s.cloudBufferFormat;
                renderer.bufferFlipY = s.cloudBufferFlipY;
                renderer.sceneDepthOcclusion = s.sceneDepthOcclusion;
                renderer.smoothing = Mathf.Clamp01(s.upsampleSmoothing);
                renderer.edgeAware = s.edgeAwareUpsample;
                PushRendererPerf(renderer, s);
            }
            if (meander != null)
            {
                // A resolution of 2048 is sent as 1024, and 16 as 32.
                meander.resolution = Mathf.Clamp(s.meanderResolution, 32, 1024);
                meander.threaded = s.meanderThreaded;
            }
            if (storm != null)
                ConfigureStorm(storm, s);
            if (vesselLight != null)
            {
                vesselLight.lightOn    = s.vesselLight;
                vesselLight.intensity  = Mathf.Max(s.vesselLightIntensity, 0f);
                vesselLight.pixelLight = s.vesselLightPixel;
                // The count snaps to 1, 2 or 4: 3 gives 2, 6 gives 4, and 0 or less gives 1.
                vesselLight.lightCount = s.vesselLightCount >= 4 ? 4 : s.vesselLightCount >= 2 ? 2 : 1;
                vesselLight.samples    = Mathf.Clamp(s.vesselLightSamples, 16, 128);
                vesselLight.smoothing  = Mathf.Clamp(s.vesselLightSmoothing, 0f, 5f);
            }

            if (scaled != null)
                scaled.Apply(s);
        }

        /// <summary>
        /// Any pending body change is handled first, so the rest of the frame works on the rebuilt
        /// objects; then the local renderer and material are updated from the camera and the sun.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready)
                return;

            // --- Body change -------------------------------------------
            // The GameEvents catch the changes; polling the main body every
            // 60th frame is the safety net for a missed event.
            if (pendingBody == null && ++bodyPoll >= 60)
            {
                bodyPoll = 0;
                CelestialBody mb = CurrentMainBody();
                if (mb != null && mb != body)
                    pendingBody = mb;
            }
            if (pendingBody != null)
            {
                CelestialBody b = pendingBody;
                // Cleared before rebuilding, so a request that arrives later is handled on a later
                // frame.
                pendingBody = null;
                Log("Main body changed: " + (body != null ? body.bodyName : "(none)") + " -> " + b.bodyName);
                Rebuild(b);
            }

            // Nothing local to drive if this body carries no aurora.
            if (material == null || body == null)
                return;

            AuroraSettings s = Settings;
            Transform cam = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                ? FlightCamera.fetch.mainCamera.transform : null;
            if (diag != null)
                diag.cam = cam;
            Vector3 planetPos = body.transform.position;
            // With no camera the position falls back to 1 m above the surface, which gives an
            // altitude of 1; the above-clouds switch needs a camera, so it is skipped then.
            Vector3 camPos = cam != null
                ? cam.position : planetPos + Vector3.up * (radius + 1f);
            Vector3 toCamera = camPos - planetPos;
            float dist = toCamera.magnitude;
            float altitude = dist - radius;

            if (renderer != null)
            {
                // The scale is recomputed every frame but written only when it moves by more than
                // 0.001.
                float autoScale = LocalRenderScale(s, cam != null ? FlightCamera.fetch.mainCamera : null);
                if (Mathf.Abs(autoScale - renderer.renderScale) > 0.001f)
                    renderer.renderScale = autoScale;
                int wanted = s.compositeEvent;
                // Above the effective cloud tops the above-clouds event is used instead: with tops
                // of 12 km, a camera at 15000 m switches.
                if (s.autoAboveClouds && cam != null &&
                    altitude > AuroraCloudTops.EffectiveKm(s, body.bodyName) * 1000f)
                    wanted = s.compositeEventAbove;
                if (renderer.compositeEvent != wanted)
                    renderer.compositeEvent = wanted;
                renderer.cameraAltitudeM = altitude;
                renderer.cloudBody = body.bodyName;
                AuroraCloudTops.Info tops;
                // -1 when there is no cloud-top info for this body.
                renderer.volumetricsCeilingM =
                    AuroraCloudTops.TryGet(body.bodyName, out tops) ? tops.VolumetricsCeilingM : -1f;

                // The body's own model becomes the limb's ground test when its terrain is off, or
                // when the camera is past 2.5x the terrain's reach and at least 5 km up.
                bool terrainOff = body.pqsController == null || !body.pqsController.isActive;
                double vesselAlt = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.altitude : 0.0;
                // Example: with a TerrainMax of 6000 m the camera must be above 15000 m; with 1000
                // m the 5000 m floor decides.
                bool cameraFarClear = altitude > 2.5f * ScaledAuroraInstance.TerrainMax(body) && altitude > 5000f;
                // A body without a terrain controller never gets its own model as the ground test.
                bool handPlanet = body.pqsController != null && (terrainOff || cameraFarClear);
                string gateNote = ScaledAuroraInstance.HandPlanetModel(
                    renderer, body, handPlanet);
                // Logged only when the state or its note changes.
                if (renderer.planetModelOn != planetModelLogged
                    || (renderer.planetModelOn && gateNote != planetModelNote))
                {
                    planetModelLogged = renderer.planetModelOn;
                    planetModelNote = gateNote;
                    Log(renderer.planetModelOn
                        ? $"{body.bodyName}: its own model is the limb's ground test now " +
                          $"({(terrainOff ? "terrain off" : "camera clear of the terrain")}; " +
                          $"{gateNote}; camera {altitude:F0} m up, vessel {vesselAlt:F0} m)"
                        : $"{body.bodyName}: the depth buffer is the limb's ground test again " +
                          $"(camera {altitude:F0} m up, vessel {vesselAlt:F0} m)");
                }
            }

            // The local scaled aurora is shown only while map view is open and this body's
            // settings allow map view.
            if (scaled != null)
                scaled.SetActive(s.mapView && MapView.MapIsEnabled);

            // --- Sun direction + eclipse fade ------------------------------
            // xyz = direction planet->sun, w = 1 - eclipse coverage.
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            // Skipped when there is no sun or the main body is the sun; the else branch then
            // writes a zero vector.
            if (sun != null && sun != body)
            {
                Vector3 sunDir = (sun.transform.position - body.transform.position).normalized;
                // With eclipses off the fade is 0, so w is 1; full coverage gives w 0.
                float fade = s.eclipses ? AuroraEclipse.Coverage(body, sun) : 0f;
                material.SetVector("_SunDir", new Vector4(sunDir.x, sunDir.y, sunDir.z, 1f - fade));
                // Eclipse transitions, one line per transition, never per frame.
                bool inShadow = fade > 0.5f;
                // Shadow counts from coverage above 0.5; the message names the body's reference
                // body.
                if (inShadow != eclipsed)
                {
                    eclipsed = inShadow;
                    Log($"{body.bodyName}: " + (inShadow
                        ? "in " + body.referenceBody.bodyName + "'s shadow, daylight fade lifted"
                        : "back in sunlight, daylight fade on"));
                }
            }
            else
                material.SetVector("_SunDir", Vector4.zero);
        }

        // The local aurora's angular span (degrees) seen from the camera this frame, 0 when distance
        // auto-scale is off or there is nothing to measure.
        public float LocalSpanDeg { get; private set; }

        // The configured render scale, adjusted for the aurora's angular span when distance
        // auto-scale is on.
        private float LocalRenderScale(AuroraSettings s, Camera cam)
        {
            // The render scale is held to 0.1..1, and LocalSpanDeg is reset so it reads 0 whenever
            // the early return is taken.
            float native = Mathf.Clamp(s.renderScale, 0.1f, 1f);
            LocalSpanDeg = 0f;
            if (!s.distantAutoScale || cam == null || body == null || renderer == null)
                return native;
            // The outer radius uses the storm-raised top but never less than the quiet top: radius
            // 600000, base 0.1, top 0.05 and gain 2 give 720000 m.
            float outerRadius = radius * (1f + s.altBaseFraction + s.altTopFraction * Mathf.Max(s.stormHeightGain, 1f));
            float camDist = (cam.transform.position - body.transform.position).magnitude;
            // Inside the outer sphere the half-angle is 90 degrees, a 180-degree span; from
            // 1440000 m, asin(0.5) gives 30 degrees, a 60-degree span.
            float halfAngle = camDist <= outerRadius
                ? 90f : Mathf.Asin(Mathf.Clamp01(outerRadius / camDist)) * Mathf.Rad2Deg;
            LocalSpanDeg = 2f * halfAngle;
            // BudgetScale also receives the renderer's current scale as an input, alongside the
            // native scale and the span.
            return ScaledAuroraInstance.BudgetScale(native, 1f, renderer.renderScale, cam, LocalSpanDeg);
        }

        private void OnDestroy()
        {
            if (subscribed)
            {
                GameEvents.onVesselSOIChanged.Remove(OnSOIChanged);
                GameEvents.onVesselChange.Remove(OnVesselChange);
                subscribed = false;
            }
            // Distant first, then local: the same teardown steps a body change uses.
            TearDownDistant();
            TearDownLocal();
        }

        /// <summary>
        /// Every line carries the prefix, so this setup's messages can be picked out of the log.
        /// </summary>
        private static void Log(string m)
        {
            Debug.Log(LogPrefix + " " + m);
        }

        private static void LogError(string m)
        {
            Debug.LogError(LogPrefix + " " + m);
        }
    }
}
