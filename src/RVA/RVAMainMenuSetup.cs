using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RVA
{
    /// <summary>
    /// The aurora on the main menu's background planet. The planet mesh is found by name among the
    /// scene's mesh renderers, the camera by the mesh's layer; the aurora is built once both exist
    /// and then driven every frame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class RVAMainMenuSetup : MonoBehaviour
    {
        const string LogPrefix = "[RVA:Menu]";

        GameObject go;
        Material material;
        AuroraMeanderTexture meander;
        AuroraStormScheduler storm;
        AuroraRenderer renderer;
        string bodyName = "";

        Transform planet;                   // the menu planet's mesh carrying the aurora
        Camera cam;                         // the camera that renders the planet's layer
        Light sun;
        AuroraSettings settings;
        float radiusUnits;                  // planet radius in the mesh's own units
        float unitsPerMetre;                // mesh units per metre of the real body's radius
        float spanDeg;                      // the band's extent on screen, for the status line
        int frames;
        int sunSearch;
        bool built;
        bool gaveUp;

        /// <summary>
        /// Waits until it builds and then drives every frame, or gives up for the rest of this
        /// scene visit.
        /// </summary>
        void LateUpdate()
        {
            if (gaveUp) return;

            if (!built)
            {
                frames++;
                if (!RVABootstrap.ShaderLoaded)
                {
                    // This shader wait has its own limit of 900 frames.
                    if (frames > 900) { gaveUp = true; Log("shaders never loaded, no menu aurora"); }
                    return;
                }

                // The menu scene may build its planet after we start; retry the build every 10 frames.
                if (frames < 10 || frames % 10 != 0) return;

                // Checked per attempt, not once
                if (!AuroraConfigs.Global.mainMenu) { gaveUp = true; return; }

                if (TryBuild()) { built = true; return; }

                // frames also counts the shader wait, so after a long wait the first failed
                // attempt may be the last.
                if (frames > 600)     // the planet is not coming
                {
                    gaveUp = true;
                    Log("no menu planet found, no menu aurora. Active mesh objects in the scene:");
                    DumpScene();
                }
                return;
            }

            Drive();
        }

        bool TryBuild()
        {
            planet = FindPlanet(out bodyName);
            if (planet == null) return false;

            // The camera is chosen by the planet's layer, so the planet must be found first.
            cam = FindCamera(planet);
            if (cam == null)
            {
                Log($"'{planet.name}' found but no camera renders its layer {planet.gameObject.layer} yet");
                return false;
            }

            // World radius from the mesh's own bounds
            var bounds = planet.GetComponent<MeshFilter>().sharedMesh.bounds;
            var scale = planet.lossyScale;
            // The largest axis extent times the absolute scale, so mirrored axes still count. For
            // example, an extent of 1 at scale 300 gives 300 units.
            radiusUnits = Mathf.Max(bounds.extents.x * Mathf.Abs(scale.x),
                                     bounds.extents.y * Mathf.Abs(scale.y),
                                     bounds.extents.z * Mathf.Abs(scale.z));
            if (radiusUnits <= 0f) { Log($"'{planet.name}' has no usable mesh bounds"); return false; }

            // The real body's radius in metres, for sizing relative to the mesh
            double radiusMetres = 600000d;
            // When no body of that name exists, the 600000 m default stays.
            if (FlightGlobals.Bodies != null)
                foreach (var b in FlightGlobals.Bodies)
                    if (b != null && string.Equals(b.bodyName, bodyName, System.StringComparison.OrdinalIgnoreCase)) { radiusMetres = b.Radius; break; }
            // For example, 300 units over 600000 m gives 0.0005 units per metre.
            unitsPerMetre = radiusUnits / (float)radiusMetres;

            settings = AuroraConfigs.Get(bodyName);
            // Checked before any object is created, so a failed attempt leaves nothing to undo and
            // is retried 10 frames later.
            if (settings == null) { Log("no RVA preset for " + bodyName); return false; }

            // Parented to the planet so a moved planet carries the aurora with it
            go = new GameObject("RVA_menu_" + bodyName);
            // Passing false keeps the local values below rather than the world placement.
            go.transform.SetParent(planet, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            material = new Material(RVABootstrap.AuroraShader);
            material.SetFloat("_SphereRadius", radiusUnits);
            material.SetFloat("_AltBase", radiusUnits * settings.altBaseFraction);
            // Altitudes are in mesh units: radius 300 with a base fraction of 0.02 gives an
            // _AltBase of 6.
            material.SetFloat("_AltTop", radiusUnits * (settings.altBaseFraction + settings.altTopFraction));
            material.SetFloat("_Activity", settings.baseActivity);
            material.SetFloat("_AnimSpeed", settings.baseAnimSpeed);
            material.SetFloat("_AnimTime", 0f);
            material.SetVector("_PlanetCenter", planet.position);

            RVAFlightSetup.PushMaterial(settings, material, radiusUnits, unitsPerMetre, bodyName);

            meander = go.AddComponent<AuroraMeanderTexture>();
            meander.auroraMaterial = material;

            // Meander resolution is kept within 32 to 1024.
            meander.resolution = Mathf.Clamp(settings.meanderResolution, 32, 1024);
            meander.threaded = settings.meanderThreaded;

            storm = go.AddComponent<AuroraStormScheduler>();
            storm.auroraMaterial = material;
            storm.worldScale = radiusUnits / 10f;
            // The seed depends only on the body name, so one body gets the same storm sequence
            // each time it is built in a run.
            storm.Seed(bodyName.GetHashCode() ^ 0x4D454E55);
            RVAFlightSetup.ConfigureStorm(storm, settings);

            renderer = go.AddComponent<AuroraRenderer>();
            renderer.auroraMaterial = material;
            renderer.blitShader = RVABootstrap.BlitShader;
            renderer.cameraOverride = cam;                  // the camera that renders the planet
            renderer.cameraName = cam.name;
            renderer.cloudOcclusion = false;
            renderer.sceneDepthOcclusion = true;            // the planet camera's own depth: the planet against the band
            renderer.edgeAware = false;
            renderer.renderScale = Mathf.Clamp(settings.renderScale, 0.1f, 1f);
            renderer.exposure = settings.exposure;
            renderer.flipY = settings.flipY;
            renderer.compositeEvent = AuroraConfigs.Global.mapCompositeEvent;
            renderer.smoothing = Mathf.Clamp01(settings.upsampleSmoothing);
            RVAFlightSetup.PushRendererPerf(renderer, settings);

            // Unlike the map view, this aurora renders as soon as it is built.
            renderer.renderingEnabled = true;

            // May be null; Drive retries every 120 frames.
            sun = FindSun();

            Log($"{bodyName}: menu aurora built on '{planet.name}' (radius {radiusUnits:F1} units = {radiusMetres / 1000d:F0} km, axis {planet.up}, layer {planet.gameObject.layer}), camera '{cam.name}' (fov {cam.fieldOfView:F0}, near {cam.nearClipPlane:F2}, far {cam.farClipPlane:F0}), sun {(sun != null ? $"light '{sun.name}'" : "none, no daylight fade")}");
            return true;
        }

        void Drive()
        {
            // The planet or camera can be destroyed while the menu stays up; tear down then.
            if (planet == null || material == null || renderer == null || cam == null)
            {
                // gaveUp keeps a torn-down aurora from being rebuilt during this menu visit.
                Shutdown();
                gaveUp = true;
                return;
            }

            // Read every frame because the planet may turn.
            var axis = planet.up.normalized;
            material.SetVector("_PlanetAxis", new Vector4(axis.x, axis.y, axis.z, 1f));

            // Throttled search for a missing light
            if (sun == null && (++sunSearch % 120 == 0)) sun = FindSun();
            if (sun != null)
            {
                var d = -sun.transform.forward;
                material.SetVector("_SunDir", new Vector4(d.x, d.y, d.z, 1f));
            }
            else material.SetVector("_SunDir", Vector4.zero);      // no light

            // Screen span of the band's top, from the same altitude settings as the shader
            float altTopMax = radiusUnits * (1f + settings.altBaseFraction + settings.altTopFraction * Mathf.Max(settings.stormHeightGain, 1f));
            float distance = Vector3.Distance(cam.transform.position, planet.position);
            // The same band-top geometry as the map view. For example, radius 300, base 0.02, top
            // 0.05 and gain 2 give 336 units; at distance 672 that is asin(0.5) = 30, so 60 deg
            // across.
            float apparentRadius = distance <= altTopMax ? 90f : Mathf.Asin(Mathf.Clamp01(altTopMax / distance)) * Mathf.Rad2Deg;
            spanDeg = 2f * apparentRadius;

            // Scale by on-screen size (ScaledAuroraInstance.BudgetScale), based on the configured render scale
            float configuredScale = Mathf.Clamp(settings.renderScale, 0.1f, 1f);
            // The adaptive range tops out at 1 here, not at the map view's configurable maximum.
            float target = AuroraConfigs.Global.distantAutoScale
                ? ScaledAuroraInstance.BudgetScale(configuredScale, 1f, renderer.renderScale, cam, spanDeg)
                : configuredScale;
            if (Mathf.Abs(target - renderer.renderScale) > 0.001f) renderer.renderScale = target;
        }

        static Transform FindPlanet(out string name)
        {
            name = "";
            // Configured bodies, plus Kerbin when absent from the config
            var names = new List<string>(AuroraConfigs.Bodies);
            // The comparison is case-sensitive; a case-insensitive duplicate only repeats a match.
            if (!names.Contains("Kerbin")) names.Add("Kerbin");

            // Scaled bodies are not the menu planet
            var skip = new HashSet<GameObject>();
            // Scaled models of bodies are excluded, so only a menu mesh with a body's name can
            // match.
            if (FlightGlobals.Bodies != null)
                foreach (var b in FlightGlobals.Bodies)
                    if (b != null && b.scaledBody != null) skip.Add(b.scaledBody);

            // The largest active mesh whose name matches a body
            Transform best = null;
            float bestSize = 0f;
            foreach (var m in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (m == null || !m.enabled || !m.gameObject.activeInHierarchy || skip.Contains(m.gameObject)) continue;

                var mf = m.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                string matched = null;
                foreach (var n in names)
                    if (string.Equals(m.name, n, System.StringComparison.OrdinalIgnoreCase)) { matched = n; break; }
                if (matched == null) continue;

                // Size uses only the x scale. A tie keeps the mesh found first.
                float size = mf.sharedMesh.bounds.extents.magnitude * m.transform.lossyScale.x;
                if (best == null || size > bestSize) { best = m.transform; bestSize = size; name = matched; }
            }
            return best;
        }

        // The camera that renders the planet: matched by the planet's layer, largest on-screen camera, the main camera preferred
        static Camera FindCamera(Transform planet)
        {
            int bit = 1 << planet.gameObject.layer;
            Camera best = null;
            float bestScore = 0f;
            foreach (var c in Camera.allCameras)
            {
                // Cameras rendering into a texture are skipped, so only cameras drawing to the
                // screen are candidates.
                if (c == null || !c.enabled || (c.cullingMask & bit) == 0 || c.targetTexture != null) continue;
                float score = c.pixelWidth * c.pixelHeight;
                // Pixel area times 4 for the main camera: a 1920x1080 main camera scores 8294400,
                // beating any other camera of the same size.
                if (c == Camera.main) score *= 4f;
                if (best == null || score > bestScore) { best = c; bestScore = score; }
            }
            return best;
        }

        static Light FindSun()
        {
            Light best = null;
            // Picks the brightest enabled, active directional light, or null when there is none.
            foreach (var l in Object.FindObjectsOfType<Light>())
                if (l != null && l.enabled && l.type == LightType.Directional && l.gameObject.activeInHierarchy)
                    if (best == null || l.intensity > best.intensity) best = l;
            return best;
        }

        static void DumpScene()
        {
            var sb = new StringBuilder();
            foreach (var m in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (m == null || !m.gameObject.activeInHierarchy) continue;
                var t = m.transform;
                sb.AppendLine($"  {t.name} (parent {(t.parent != null ? t.parent.name : "-")}, layer {t.gameObject.layer}, scale {t.lossyScale.x:F2})");
            }
            foreach (var c in Camera.allCameras)
                if (c != null) sb.AppendLine($"  camera {c.name} (enabled {c.enabled}, mask {c.cullingMask}, far {c.farClipPlane:F0})");
            Debug.Log(sb.ToString());
        }

        // --- Observability ---

        public string Status
        {
            get
            {
                // gaveUp is checked first, so an aurora torn down after building reports "off".
                if (gaveUp) return "off";
                if (!built) return "waiting";
                return $"{bodyName} on '{planet.name}', {spanDeg:F1} deg across, {renderer.Status}";
            }
        }

        void Shutdown()
        {
            // Rendering is turned off before its object is destroyed.
            if (renderer != null) renderer.renderingEnabled = false;
            if (go != null) { Object.Destroy(go); go = null; }
            // The material is always created in TryBuild, so it is always destroyed here.
            if (material != null) { Object.Destroy(material); material = null; }
            renderer = null;
            storm = null;
            meander = null;
        }

        void OnDestroy() => Shutdown();

        static void Log(string m) => Debug.Log($"{LogPrefix} {m}");
    }
}
