/*
 * Builds and runs one body's distant aurora. Build puts a shared material, a meander texture, a
 * storm scheduler and a scaled-space driver on this GameObject. It can also add a flight-camera
 * AuroraRenderer on a child of the body, which keeps its own material and takes the shared one as
 * its sync source. Apply pushes settings into all of these and can run again after Build. Each
 * LateUpdate sets the sun term, hands both renderers an occluder (sphere, scaled mesh or terrain
 * map), culls by angular size, adjusts the flight render scale and enables at most one renderer.
 * The terrain scans and mesh ranges live in static tables keyed by body name, so every instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RVA
{
    /// <summary>
    /// One body's aurora seen from afar. A scaled-space driver draws it in the map view, and wherever
    /// the body has no flight-camera renderer; a flight-camera renderer parented to the body draws it
    /// in flight. The sun direction and its eclipse fade are pushed into the shared material each
    /// frame, the aurora is culled below a minimum angular size, and the flight renderer's resolution
    /// follows the body's share of the screen.
    /// </summary>
    public class ScaledAuroraInstance : MonoBehaviour
    {
        private const string LogPrefix = "[RVA:Distant]";

        /// <summary>
        /// set from outside; a null value, or the body itself, counts as no occluder for the flight
        /// renderer's line-of-sight test
        /// </summary>
        public CelestialBody occluder;

        private CelestialBody body;
        private Material material;
        private AuroraMeanderTexture meander;
        private AuroraStormScheduler storm;

        // the distant renderer that shares this material, scheduler and meander texture
        private ScaledAuroraDriver scaled;

        // the flight-camera renderer, enabled outside the map view and disabled the rest of the time
        private GameObject localGO;
        private Material localMaterial;
        private AuroraRenderer localRenderer;

        /// <summary>
        /// the body's radius in scaled-space units, that is metres divided by
        /// ScaledSpace.ScaleFactor
        /// </summary>
        private float radiusUnits;
        /// <summary>
        /// the aurora's top above the centre's datum in scaled units, stretched by the storm height
        /// gain; set in Apply and added to radiusUnits as the culling reach
        /// </summary>
        private float altTopUnits;
        private float minAngleDeg = 0.5f;
        /// <summary>
        /// the aurora's angular radius as last measured, in degrees; it is half its span on screen
        /// and is compared with minAngleDeg
        /// </summary>
        private float lastAngleDeg = 0f;
        private float configuredScale = 0.35f;
        /// <summary>
        /// -1 while no pixel-budget scale is in effect; otherwise the scale LateUpdate last wrote
        /// to the flight renderer
        /// </summary>
        private float autoScale = -1f;
        private bool autoScaleOn = true;

        /// <summary>
        /// the last shadow state, kept so the log only reports changes
        /// </summary>
        private bool eclipsed;
        private bool eclipses = true;

        // scaled-space camera lookup, retried now and then until it exists
        private Camera scaledCam;
        /// <summary>
        /// counts frames without a scaled camera; the search runs when the count is 1, 31, 61 and
        /// so on
        /// </summary>
        private int camSearch;

        // for the log and the status line: what the occlusion pass ended up using
        private double occluderTerrain;
        private double occluderCamDist;
        /// <summary>
        /// the occluder line is logged once, and once more after the terrain scan completes
        /// </summary>
        private bool occLogged;
        private bool occLoggedScanned;
        private bool modelDepthOn;
        private bool modelMissingLogged;
        private bool mapInUse;
        /// <summary>
        /// starts at -10 so the first transform-gap check runs at once
        /// </summary>
        private float lastTransformGapCheck = -10f;
        private string modelWhy = "";
        /// <summary>
        /// shared by every instance, so a scan started for one body keeps its progress whichever
        /// instance asks next
        /// </summary>
        private static readonly Dictionary<string, TerrainScan> scans = new Dictionary<string, TerrainScan>();
        private static readonly Dictionary<string, string> modelRanges = new Dictionary<string, string>();

        /// <summary>
        /// next is the index of the following spiral sample (0 to 4096), maxHeight the highest
        /// accepted height above the datum, done set once all samples are taken or the scan failed
        /// </summary>
        private class TerrainScan
        {
            public int next;
            public double maxHeight;
            public bool done;
        }

        /// <summary>
        /// a false value culls the aurora outright: Visible goes false and both renderers are
        /// switched off
        /// </summary>
        public bool wanted = true;

        public CelestialBody Body => body;
        public string BodyName => body != null ? body.bodyName : null;
        public Material Material => material;
        public AuroraStormScheduler Storm => storm;
        public AuroraMeanderTexture Meander => meander;
        public ScaledAuroraDriver Driver => scaled;
        // the renderer that holds the aurora right now: the flight-camera one outside the map view,
        // the scaled-space one otherwise
        public AuroraRenderer Renderer
        {
            get
            {
                // picked by the map view alone, not by whether the aurora is shown this frame
                return localRenderer != null && !MapView.MapIsEnabled ? localRenderer : (scaled != null ? scaled.Renderer : null);
            }
        }
        public AuroraRenderer LocalRenderer => localRenderer;
        public float RadiusUnits => radiusUnits;
        /// <summary>
        /// true from a successful Build until Shutdown
        /// </summary>
        public bool Built => material != null;
        public bool Visible { get; private set; }

        public string Status
        {
            get
            {
                // checked in order, so an unbuilt or unwanted aurora never reports its angle
                if (material == null) return "not built";
                if (!wanted) return "off";
                if (!Visible) return string.Format("culled ({0:F2}° < {1:F2}°)", lastAngleDeg, minAngleDeg);
                if (localRenderer != null && !MapView.MapIsEnabled)
                {
                    return string.Format("{0:F1}°, flight camera{1}{2}: {3}",
                        lastAngleDeg,
                        autoScaleOn && autoScale > 0f ? string.Format(", scale {0:F2} by pixel budget (own {1:F2})", autoScale, configuredScale) : "",
                        occluder != null && occluder != body ? string.Format(", hidden by {0} (sphere datum + {1:F0} m, ground test {2}, camera {3:F1} km from its centre, {4:F1} km up)",
                            occluder.bodyName, occluderTerrain, localRenderer.OccluderDepthActive ? "on its model (" + modelWhy + ")" : "on the depth buffer", occluderCamDist / 1000.0, (occluderCamDist - occluder.Radius) / 1000.0) : "",
                        localRenderer.Status);
                }
                return string.Format("{0:F1}°, scaled space: {1}", lastAngleDeg, scaled != null ? scaled.Status : "n/a");
            }
        }

        /// <summary>
        /// returns early without a shader, body, settings or scaled body, which leaves the instance
        /// unbuilt and Built false
        /// </summary>
        public void Build(CelestialBody b, AuroraSettings s, bool withLocal)
        {
            if (b == null || s == null || RVABootstrap.AuroraShader == null) return;
            if (b.scaledBody == null) { Log(b.bodyName + " has no scaled body, skipped"); return; }
            body = b;

            // a 600 000 m radius with a scale factor of 6000 gives 100 units
            float invScale = 1f / ScaledSpace.ScaleFactor;
            radiusUnits = (float)b.Radius * invScale;

            material = new Material(RVABootstrap.AuroraShader);
            material.SetFloat("_SphereRadius", radiusUnits);
            material.SetFloat("_AltBase", radiusUnits * s.altBaseFraction);
            material.SetFloat("_AltTop", radiusUnits * (s.altBaseFraction + s.altTopFraction));
            material.SetFloat("_Activity", s.baseActivity);
            material.SetFloat("_AnimSpeed", s.baseAnimSpeed);
            material.SetFloat("_AnimTime", 0f);
            // the planet centre is written once here, at its position at build time
            material.SetVector("_PlanetCenter", b.scaledBody.transform.position);

            meander = gameObject.AddComponent<AuroraMeanderTexture>();
            meander.auroraMaterial = material;

            storm = gameObject.AddComponent<AuroraStormScheduler>();
            storm.auroraMaterial = material;
            // a tenth of the scaled radius, so 10 units for a 100-unit body
            storm.worldScale = radiusUnits / 10f;
            // mixes the game seed with the body name's hash, so bodies in one game start different
            // storm sequences; without a current game the game part is 0
            int seed = (HighLogic.CurrentGame != null ? HighLogic.CurrentGame.Seed : 0) ^ b.bodyName.GetHashCode();
            storm.Seed(seed);

            // the distant renderer, drawing with the same material
            scaled = gameObject.AddComponent<ScaledAuroraDriver>();
            scaled.Build(b, null, material, s);

            if (withLocal && b.transform != null)
            {
                // a leftover child with the same name is removed first, so a rebuild doesn't leave
                // two flight renderers on the body
                var existingLocal = b.transform.Find("RVA_distantLocal_" + b.bodyName);
                if (existingLocal != null) Destroy(existingLocal.gameObject);
                localGO = new GameObject("RVA_distantLocal_" + b.bodyName);
                // parented without keeping world placement, then reset to the body's centre with
                // unit scale, so the renderer follows the body
                localGO.transform.SetParent(b.transform, false);
                localGO.transform.localPosition = Vector3.zero;
                localGO.transform.localRotation = Quaternion.identity;
                localGO.transform.localScale = Vector3.one;
                // a separate material, copied from the shared one; the renderer is handed the
                // shared material as its sync source and the scaled-to-world factor
                localMaterial = new Material(RVABootstrap.AuroraShader);
                localMaterial.CopyPropertiesFromMaterial(material);
                localRenderer = localGO.AddComponent<AuroraRenderer>();
                localRenderer.auroraMaterial = localMaterial;
                localRenderer.blitShader = RVABootstrap.BlitShader;
                localRenderer.cameraName = "";
                localRenderer.syncFrom = material;
                localRenderer.syncScale = ScaledSpace.ScaleFactor;
                localRenderer.forceFar = true;
                // starts off; LateUpdate decides each frame whether it draws
                localRenderer.renderingEnabled = false;
            }

            // runs last, so the flight renderer, created just above, gets its settings too
            Apply(s);
            Log(string.Format("{0}: aurora built (scaled radius {1:F1} units, seed {2}{3})",
                b.bodyName, radiusUnits, seed, localRenderer != null ? ", flight-camera renderer too" : ""));
        }

        /// <summary>
        /// does nothing before Build; can be called again whenever the settings change
        /// </summary>
        public void Apply(AuroraSettings s)
        {
            if (material == null || s == null) return;
            float invScale = 1f / ScaledSpace.ScaleFactor;

            RVAFlightSetup.PushMaterial(s, material, radiusUnits, invScale, body != null ? body.bodyName : null);
            // with altBase 0.01, altTop 0.02, stormHeightGain 1.5 and a 100-unit radius this is
            // 100 × (0.01 + 0.03) = 4 units
            altTopUnits = radiusUnits * (s.altBaseFraction + s.altTopFraction * Mathf.Max(s.stormHeightGain, 1f));
            minAngleDeg = Mathf.Max(s.distantMinAngleDeg, 0f);
            eclipses = s.eclipses;

            if (meander != null)
            {
                // the meander resolution is kept between 32 and 1024
                meander.resolution = Mathf.Clamp(s.meanderResolution, 32, 1024);
                meander.threaded = s.meanderThreaded;
            }
            if (storm != null)
            {
                RVAFlightSetup.ConfigureStorm(storm, s);
            }
            if (scaled != null) scaled.Apply(s);
            // the configured flight render scale is kept between 0.1 and 1
            configuredScale = Mathf.Clamp(s.renderScale, 0.1f, 1f);
            autoScaleOn = s.distantAutoScale;

            if (localRenderer != null)
            {
                // an auto scale already in effect is kept while auto scaling stays on; otherwise
                // the configured scale is written and autoScale cleared, so Status stops reporting
                // it
                if (!autoScaleOn || autoScale < 0f)
                {
                    localRenderer.renderScale = configuredScale;
                    autoScale = -1f;
                }
                localRenderer.exposure = s.exposure;
                localRenderer.flipY = s.flipY;
                localRenderer.compositeEvent = s.compositeEvent;
                // the cloud pass only where the occluding body has an atmosphere
                localRenderer.cloudOcclusion = s.cloudOcclusion && occluder != null && occluder.atmosphere;
                localRenderer.cloudBufferFormat = s.cloudBufferFormat;
                localRenderer.bufferFlipY = s.cloudBufferFlipY;
                localRenderer.sceneDepthOcclusion = s.sceneDepthOcclusion;
                localRenderer.smoothing = Mathf.Clamp01(s.upsampleSmoothing);
                localRenderer.edgeAware = s.edgeAwareUpsample;
                RVAFlightSetup.PushRendererPerf(localRenderer, s);
            }
        }

        // the occluder's bounding sphere: the datum plus the scanned highest terrain (with a margin,
        // capped at a tenth of the radius), faded out where the horizon lies within the depth reach,
        // and clamped so the sphere never reaches the camera
        private static float OccluderRadius(CelestialBody b, double camDistance, double depthReach, out double terrainUsed)
        {
            // the scanned maximum gets 15 % plus 100 m; a 6000 m peak on a 600 km body gives 7000
            // m, well below the 60 km cap
            double terrain = Math.Min(TerrainMax(b) * 1.15 + 100.0, b.Radius * 0.1);
            double marginWeight = 1.0;
            // the fade applies only when the camera is outside the datum sphere and a depth reach
            // is given; the scaled-space call passes 0 and always keeps the full margin
            if (camDistance > b.Radius && depthReach > 0.0)
            {
                double horizonDist = Math.Sqrt(camDistance * camDistance - b.Radius * b.Radius);
                // the weight runs from 0 at a horizon of 0.7 reach to 1 at full reach; with a 100
                // km reach, a 80 km horizon gives (80 − 70) / 30 ≈ 0.33, and 200 km gives 1
                marginWeight = Math.Max(0.0, Math.Min(1.0, (horizonDist - 0.7 * depthReach) / (0.3 * depthReach)));
            }
            terrainUsed = terrain * marginWeight;
            double r = b.Radius + terrainUsed;
            if (camDistance > 0.0)
            {
                // keeps the camera just outside the sphere, whatever the margin
                r = Math.Min(r, camDistance * 0.999);
            }
            return (float)r;
        }

        public static bool TerrainScanDone(CelestialBody b)
        {
            TerrainScan scan;
            // false for a null body; true at once for a body without PQS, which has nothing to
            // scan
            return b != null && (b.pqsController == null || (scans.TryGetValue(b.bodyName, out scan) && scan.done));
        }

        // hands one renderer the planet's own surface this frame: the terrain map on the body's mesh
        // while the texture is on hand, else the plain body mesh, else nothing so the analytic
        // sphere. want is "this oval sits on the model"
        public static string HandPlanetModel(AuroraRenderer r, CelestialBody b, bool want)
        {
            // a null renderer is left alone and gets an empty reason
            if (r == null) return "";
            AuroraTerrainMap map = want && b != null ? AuroraTerrainMap.Get(b) : null;
            // the map build work is advanced every frame this is called with want set
            if (want) AuroraTerrainMap.Work();   // a queued build runs in the frame the oval is on screen
            bool mapOn = want && map != null && map.Ready && map.Texture != null;
            // the terrain map uses the shared sphere mesh plus the height texture; without a ready
            // map it falls back to the scaled body's own mesh
            Mesh mesh = !want ? null : (mapOn ? AuroraTerrainMap.Sphere : ScaledMesh(b));
            r.planetModelOn = mesh != null;
            r.occluderMeshOn = mesh != null;
            r.occluderMesh = mesh;
            r.occluderHeightMap = mapOn ? map.Texture : null;
            // the datum is in metres, even when want is false
            r.occluderDatum = b != null ? (float)b.Radius : 0f;
            if (mesh != null)
            {
                r.occluderMeshRS = mapOn ? AuroraTerrainMap.Rotation(b) : ScaledMeshRS(b);
            }
            if (mesh == null)
            {
                return want ? "no model (no mesh on the scaled body)" : "";
            }
            if (!mapOn)
            {
                // progress is shown only while a map exists and is still building; a ready or
                // failed map just reads as smooth model
                return (map == null || map.Ready || map.Failed) ? "smooth model" : string.Format("smooth model, map {0:F0} %", map.Progress * 100f);
            }
            return string.Format("terrain map (surface from datum {0:+0;-0} m to datum {1:+0;-0} m)", map.MinHeight, map.MaxHeight);
        }

        // the scaled body's own mesh
        public static Mesh ScaledMesh(CelestialBody b)
        {
            if (b == null || b.scaledBody == null) return null;
            var mf = b.scaledBody.GetComponent<MeshFilter>();
            // returns the shared mesh from the scaled body's MeshFilter, or null when there is
            // none
            return mf != null ? mf.sharedMesh : null;
        }

        // how far the mesh's vertices sit from the datum, measured once per body for the log
        private static string ModelRange(CelestialBody b, Mesh m)
        {
            string cached;
            // the result is cached per body name, failure text included, so a mesh is measured at
            // most once
            if (modelRanges.TryGetValue(b.bodyName, out cached)) return cached;
            string text = "mesh not readable";
            try
            {
                // vertices can only be read from the CPU side when the mesh is readable; otherwise
                // the default text stays
                if (m.isReadable)
                {
                    Vector3[] vv = m.vertices;
                    if (vv != null && vv.Length > 0)
                    {
                        Matrix4x4 rs = ScaledMeshRS(b);
                        float lo = float.MaxValue, hi = float.MinValue;
                        for (int i = 0; i < vv.Length; i++)
                        {
                            // the rotation-scale matrix turns each vertex into a metre offset from
                            // the centre; subtracting the radius gives its height against the
                            // datum
                            float d = rs.MultiplyPoint3x4(vv[i]).magnitude - (float)b.Radius;
                            if (d < lo) lo = d;
                            if (d > hi) hi = d;
                        }
                        text = string.Format("surface from datum {0:+0;-0} m to datum {1:+0;-0} m", lo, hi);
                    }
                }
            }
            catch (Exception e)
            {
                // any exception while measuring is turned into a note naming its type, and that
                // note is cached as the result
                text = "mesh not measured: " + e.GetType().Name;
            }
            modelRanges[b.bodyName] = text;
            return text;
        }

        // the scaled body's rotation and scale about its centre, brought back to world size
        public static Matrix4x4 ScaledMeshRS(CelestialBody b)
        {
            Matrix4x4 m = b.scaledBody.transform.localToWorldMatrix;
            // clearing the translation column keeps only rotation and scale, so the mesh sits
            // about the body's centre
            m.SetColumn(3, new Vector4(0, 0, 0, 1));
            // multiplying by the scale factor undoes the scaled-space shrink and gives metres
            return Matrix4x4.Scale(Vector3.one * ScaledSpace.ScaleFactor) * m;
        }

        // A sampled guess at the body's highest terrain against its PQS: the scan walks the sphere
        // with a Fibonacci spiral, a slice per call across frames, and keeps the largest
        // height-minus-radius.
        public static double TerrainMax(CelestialBody b)
        {
            // bodies without PQS report 0 m of terrain
            if (b == null || b.pqsController == null) return 0.0;
            TerrainScan scan;
            if (!scans.TryGetValue(b.bodyName, out scan))
            {
                scan = new TerrainScan();
                scans[b.bodyName] = scan;
            }
            // a finished scan returns its cached maximum without more sampling
            if (scan.done) return scan.maxHeight;
            // 4096 samples at 48 per call finish in 86 calls; LateUpdate calls this every frame
            // while there is an occluder, so the scan spreads over frames
            const int total = 4096;
            try
            {
                int steps = 0;
                while (steps < 48 && scan.next < total)
                {
                    // z runs evenly from 1 − 1/4096 down to −1 + 1/4096, one band per sample
                    double z = 1.0 - 2.0 * (scan.next + 0.5) / total;
                    double ring = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                    // the angle grows by the golden angle in radians, which spreads successive
                    // samples around the sphere
                    double theta = scan.next * 2.399963229728653;
                    var dir = new Vector3d(ring * Math.Cos(theta), z, ring * Math.Sin(theta));
                    // GetSurfaceHeight gives distance from the centre, so subtracting the radius
                    // leaves the height above the datum
                    double alt = b.pqsController.GetSurfaceHeight(dir) - b.Radius;
                    // readings at or above a full radius are rejected; maxHeight starts at 0, so
                    // negative heights never count
                    if (alt > scan.maxHeight && alt < b.Radius) scan.maxHeight = alt;
                    steps++;
                    scan.next++;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(string.Format("[RVA] {0}: terrain scan stopped ({1}: {2}); the occluder sphere keeps {3:F0} m of terrain",
                    b.bodyName, e.GetType().Name, e.Message, scan.maxHeight));
                // after an exception the scan ends with the maximum reached so far and is marked
                // done below
                scan.next = total;
            }
            if (scan.next >= total)
            {
                scan.done = true;
                Debug.Log(string.Format("[RVA] {0}: highest terrain {1:F0} m above the datum (occluder sphere)",
                    b.bodyName, scan.maxHeight));
            }
            return scan.maxHeight;
        }

        private void LateUpdate()
        {
            // nothing runs before Build or once the body or its scaled body is gone
            if (material == null || body == null || body.scaledBody == null) return;

            // sun direction, with the eclipse coverage fading the daylight term
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun != null && sun != body && sun.scaledBody != null)
            {
                // taken between scaled-space positions, so both ends use the same frame
                Vector3 sunDir = (sun.scaledBody.transform.position - body.scaledBody.transform.position).normalized;
                float coverage = eclipses ? AuroraEclipse.Coverage(body, sun) : 0f;
                // w carries the unshadowed share; 80 % coverage gives 0.2
                material.SetVector("_SunDir", new Vector4(sunDir.x, sunDir.y, sunDir.z, 1f - coverage));
                // the 0.5 threshold only decides the log message; the material gets the smooth
                // coverage
                bool inShadow = coverage > 0.5f;
                if (inShadow != eclipsed)
                {
                    eclipsed = inShadow;
                    Log(body.bodyName + ": " + (inShadow ? "in " + body.referenceBody.bodyName + "'s shadow, daylight fade lifted" : "back in sunlight, daylight fade on"));
                }
            }
            else
            {
                // a zero vector when there is no sun or the body is the sun itself
                material.SetVector("_SunDir", Vector4.zero);
            }

            // the flight-camera renderer tests the distant body's line of sight against the occluder:
            // on the camera's depth buffer, or on the occluder's model once the camera is high enough
            if (localRenderer != null)
            {
                bool hasOccluder = occluder != null && occluder != body && occluder.transform != null;
                var fc = localRenderer.TargetCamera;
                // the renderer's own target camera first, else the flight camera
                Transform camT = fc != null ? fc.transform : (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera.transform : null);
                // world metres to the occluder's orbital position; -1 without an occluder or a
                // camera
                double camDist = hasOccluder && camT != null ? Vector3.Distance(camT.position, occluder.position) : -1.0;

                double camAlt = hasOccluder ? camDist - occluder.Radius : 0.0;
                double vesselAlt = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.altitude : 0.0;
                // with no active PQS on the occluder, the model is the ground test at any altitude
                bool terrainByAlt = hasOccluder && (occluder.pqsController == null || !occluder.pqsController.isActive);
                localRenderer.cameraAltitudeM = hasOccluder ? (float)camAlt : -1f;
                localRenderer.cloudBody = hasOccluder ? occluder.bodyName : null;
                AuroraCloudTops.Info tops;
                // -1 when there is no cloud-top information for the occluder
                localRenderer.volumetricsCeilingM = hasOccluder && AuroraCloudTops.TryGet(occluder.bodyName, out tops) ? tops.VolumetricsCeilingM : -1f;

                // the model takes over the ground test once the camera is well above the vessel and
                // well above the occluder's highest terrain
                bool groundByVessel = hasOccluder && camAlt > vesselAlt + 2000.0 && camAlt > 2.5 * TerrainMax(occluder) && camAlt > 5000.0;

                // the terrain map is fetched while the aurora is visible or once it exists
                AuroraTerrainMap occMap = hasOccluder && (Visible || AuroraTerrainMap.Has(occluder)) ? AuroraTerrainMap.Get(occluder) : null;
                AuroraTerrainMap.Work();
                bool modelOn = hasOccluder && (terrainByAlt || groundByVessel);
                bool mapOn = modelOn && occMap != null && occMap.Ready && occMap.Texture != null;
                // the same choice as HandPlanetModel: the sphere mesh with the terrain map when
                // ready, the scaled mesh otherwise, nothing while the depth buffer is the test
                Mesh occMesh = !modelOn ? null : (mapOn ? AuroraTerrainMap.Sphere : ScaledMesh(occluder));
                localRenderer.occluderMeshOn = occMesh != null;
                localRenderer.occluderMesh = occMesh;
                localRenderer.occluderHeightMap = mapOn ? occMap.Texture : null;
                localRenderer.occluderDatum = hasOccluder ? (float)occluder.Radius : 0f;
                if (occMesh != null)
                {
                    localRenderer.occluderMeshRS = mapOn ? AuroraTerrainMap.Rotation(occluder) : ScaledMeshRS(occluder);
                }
                string mapStatus = mapOn ? "terrain map"
                    : (occMap != null && !occMap.Ready && !occMap.Failed) ? string.Format("smooth model, map {0:F0} %", occMap.Progress * 100f)
                    : "smooth model";
                modelWhy = occMesh != null ? (terrainByAlt ? "terrain off" : string.Format("camera {0:F0} km above the vessel", (camAlt - vesselAlt) / 1000.0)) + ", " + mapStatus : "";
                // logged only when the ground test switches between model and depth buffer
                if (hasOccluder && (occMesh != null) != modelDepthOn)
                {
                    modelDepthOn = occMesh != null;
                    Log(modelDepthOn
                        ? string.Format("{0}: {1}'s model is the ground test now ({2}; camera {3:F0} m up, vessel {4:F0} m; model {5} vertices, {6})",
                            body.bodyName, occluder.bodyName, modelWhy, camAlt, vesselAlt, occMesh.vertexCount, mapOn ? string.Format("surface from datum {0:+0;-0} m to datum {1:+0;-0} m", occMap.MinHeight, occMap.MaxHeight) : ModelRange(occluder, occMesh))
                        : string.Format("{0}: the depth buffer is the ground test again (camera {1:F0} m up, vessel {2:F0} m)", body.bodyName, camAlt, vesselAlt));
                }
                // mapInUse follows the map, so its start is logged once per switch; the
                // missing-mesh note is logged at most once per instance
                if (hasOccluder && mapOn != mapInUse)
                {
                    mapInUse = mapOn;
                    if (mapOn)
                    {
                        Log(string.Format("{0}: {1}'s terrain map is the model now (surface from datum {2:+0;-0} m to datum {3:+0;-0} m)", body.bodyName, occluder.bodyName, occMap.MinHeight, occMap.MaxHeight));
                    }
                }
                else if (hasOccluder && (terrainByAlt || groundByVessel) && occMesh == null && !modelMissingLogged)
                {
                    modelMissingLogged = true;
                    Log(body.bodyName + ": no mesh on " + occluder.bodyName + "'s scaled body, the depth buffer stays the ground test");
                }

                var cam = localRenderer.TargetCamera;
                // with a model the reach is so large that the horizon term in OccluderRadius drops
                // to 0 and the sphere keeps no terrain margin; with the depth buffer it is the
                // camera's far clip
                double depthReach = occMesh != null ? 1e12 : (cam != null ? cam.farClipPlane : 0.0);
                localRenderer.occluder = hasOccluder ? occluder.transform : null;
                localRenderer.occluderBody = hasOccluder ? occluder : null;
                localRenderer.planetBody = body;
                // checked at most once per second of unscaled time, and only while a model is the
                // ground test
                if (hasOccluder && occMesh != null && Time.unscaledTime - lastTransformGapCheck > 1f)
                {
                    lastTransformGapCheck = Time.unscaledTime;
                    float gap = Vector3.Distance(occluder.transform.position, occluder.position);
                    // logged when the transform and the orbital position differ by more than 2 m
                    if (gap > 2f)
                    {
                        Log(string.Format("{0}: {1}'s transform is {2:F0} m from its orbital position ({3})", body.bodyName, occluder.bodyName, gap, modelWhy));
                    }
                }

                // the terrain margin is kept for Status; without an occluder the radius is 0
                localRenderer.occluderRadius = hasOccluder ? OccluderRadius(occluder, camDist, depthReach, out occluderTerrain) : 0f;
                occluderCamDist = camDist;
                if (hasOccluder && cam != null)
                {
                    bool scanned = TerrainScanDone(occluder);
                    if (!occLogged || (scanned && !occLoggedScanned))
                    {
                        occLogged = true;
                        occLoggedScanned = scanned;
                        Log(string.Format("{0}: occluder {1} datum {2:F0} m, highest terrain {3:F0} m{4}, ",
                            body.bodyName, occluder.bodyName, occluder.Radius, TerrainMax(occluder), scanned ? "" : " (scan running)") +
                            string.Format("sphere datum + {0:F0} m, camera {1:F0} m from its centre; camera '{2}' near {3:F2} far {4:F0}",
                                occluderTerrain, camDist, cam.name, cam.nearClipPlane, cam.farClipPlane));
                    }
                }
            }
            // the scaled-space driver occludes behind the body the map camera is on, falling back
            // to the flight occluder
            var distantRenderer = scaled != null ? scaled.Renderer : null;
            if (distantRenderer != null)
            {
                var mapOccluder = MapFocusBody();
                if (mapOccluder == null || mapOccluder == body) mapOccluder = occluder;
                bool hasOccluder = mapOccluder != null && mapOccluder != body && mapOccluder.scaledBody != null;
                // the scaled distance is multiplied by the scale factor, so OccluderRadius works
                // in metres; its result is divided back. Without a scaled camera it is -1, and the
                // camera clamp is skipped
                double camDist = hasOccluder && scaledCam != null
                    ? Vector3.Distance(scaledCam.transform.position, mapOccluder.scaledBody.transform.position) * ScaledSpace.ScaleFactor
                    : -1.0;
                distantRenderer.occluder = hasOccluder ? mapOccluder.scaledBody.transform : null;
                double terrainUsed;
                distantRenderer.occluderRadius = hasOccluder ? OccluderRadius(mapOccluder, camDist, 0.0, out terrainUsed) / ScaledSpace.ScaleFactor : 0f;
            }

            bool inMap = MapView.MapIsEnabled;
            bool shown = wanted;
            if (shown)
            {
                Transform cam = null;
                // in scaled units here; the flight pass converts it to metres, because its
                // distance is measured in world space
                float reach = radiusUnits + altTopUnits;
                float camDist = -1f;
                bool inFlightPass = !inMap && localRenderer != null;
                if (inFlightPass)
                {
                    cam = FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera.transform : null;
                    // without a flight camera the flight pass falls back to the scaled-space
                    // measure
                    if (cam == null) inFlightPass = false;
                    else
                    {
                        camDist = Vector3.Distance(cam.position, body.transform.position);
                        reach *= ScaledSpace.ScaleFactor;
                    }
                }
                else
                {
                    // Camera.allCameras is searched by name only every 30th frame while the camera
                    // is missing
                    if (scaledCam == null && (++camSearch % 30) == 1)
                    {
                        foreach (var c in Camera.allCameras)
                        {
                            if (c != null && c.name == "Camera ScaledSpace") { scaledCam = c; break; }
                        }
                    }
                    if (scaledCam != null)
                    {
                        camDist = Vector3.Distance(scaledCam.transform.position, body.scaledBody.transform.position);
                    }
                }

                // without a distance, the aurora stays shown as wanted and lastAngleDeg keeps its
                // old value
                if (camDist >= 0f)
                {
                    // reach 104 units seen from 5000 units gives asin(0.0208) ≈ 1.19°; a camera
                    // inside the reach counts as 180°
                    lastAngleDeg = camDist > reach ? Mathf.Asin(Mathf.Clamp01(reach / camDist)) * Mathf.Rad2Deg : 180f;
                    shown = lastAngleDeg >= minAngleDeg;
                }

                if (inFlightPass && shown)
                {
                    // the render scale follows the share of the view the aurora spans
                    float scale = autoScaleOn
                        ? BudgetScale(configuredScale, 1f, localRenderer.renderScale, FlightCamera.fetch.mainCamera, 2f * lastAngleDeg)
                        : configuredScale;
                    // written only on a change above 0.001, and remembered as autoScale for Status
                    // and Apply
                    if (Mathf.Abs(scale - localRenderer.renderScale) > 0.001f)
                    {
                        localRenderer.renderScale = scale;
                        autoScale = scale;
                    }
                }
            }
            // Visible is read by Status and by the terrain-map request in the next frame
            Visible = shown;

            // at most one renderer draws at a time: the flight-camera renderer outside the map view,
            // the scaled space everywhere else
            bool useLocal = shown && !inMap && localRenderer != null;
            // Both switches are written every frame, so at most one of the two renderers draws.
            if (localRenderer != null) localRenderer.renderingEnabled = useLocal;
            // the scaled driver draws whenever the aurora is shown and the flight renderer isn't
            // in use
            if (scaled != null) scaled.SetActive(shown && !useLocal);
        }

        // the render scale for an aurora spanning spanDeg: the share of the view it covers is the
        // product of its span over the horizontal and the vertical view angles (each at most one),
        // and the configured scale is divided by the root of that share, capped at cap. Readings
        // close to the current scale keep it; others are rounded to steps of 0.05
        public static float BudgetScale(float configured, float cap, float current, Camera cam, float spanDeg)
        {
            // without a camera the configured scale is used as it is
            if (cam == null) return configured;
            // the cap is never below the configured scale
            cap = Mathf.Max(cap, configured);
            float vFov = Mathf.Max(cam.fieldOfView, 1f);
            // at a 60° vertical field and 16:9 aspect, tan 30° × 1.78 ≈ 1.03, so the horizontal
            // field is about 91.5°
            float hFov = 2f * Mathf.Atan(Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad) * Mathf.Max(cam.aspect, 0.1f)) * Mathf.Rad2Deg;
            // a 60° span in that view covers 0.66 × 1 of it; a 10° span only 0.11 × 0.17 ≈ 0.018
            float viewShare = Mathf.Min(1f, spanDeg / hFov) * Mathf.Min(1f, spanDeg / vFov);
            // 0.35 / √0.66 ≈ 0.43 for the large span; the small span gives 2.6, clamped to the cap
            float scale = Mathf.Clamp(configured / Mathf.Sqrt(Mathf.Max(viewShare, 0.0001f)), configured, cap);
            // a result no higher than the configured scale returns it exactly
            if (scale <= configured + 0.001f) return configured;
            // a current scale within 0.04 of the new reading is kept, which stops the scale
            // flicking between steps
            if (current > configured + 0.001f && current <= cap + 0.001f && Mathf.Abs(scale - current) < 0.04f)
            {
                return current;
            }
            // 0.432 × 20 = 8.64 rounds to 9, giving 0.45
            return Mathf.Clamp(Mathf.Round(scale * 20f) / 20f, configured, cap);
        }

        // the body the map has its camera on, for the scaled space passes to occlude behind
        public static CelestialBody MapFocusBody()
        {
            // any exception while reading the map camera gives null, as does a missing target
            try
            {
                var pc = PlanetariumCamera.fetch;
                var t = pc != null ? pc.target : null;
                if (t != null)
                {
                    // a body target is used first; a vessel target gives the body it orbits
                    if (t.celestialBody != null) return t.celestialBody;
                    if (t.vessel != null) return t.vessel.mainBody;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// each field is nulled after release, so a second call, as from OnDestroy after an
        /// explicit Shutdown, does nothing
        /// </summary>
        public void Shutdown()
        {
            if (scaled != null)
            {
                scaled.Shutdown();
                scaled = null;
            }
            if (localRenderer != null)
            {
                // the flight renderer is stopped and unlinked from the shared material before that
                // material is destroyed below
                localRenderer.renderingEnabled = false;
                localRenderer.syncFrom = null;
                localRenderer = null;
            }
            if (localGO != null)
            {
                Destroy(localGO);
                localGO = null;
            }
            if (localMaterial != null)
            {
                Destroy(localMaterial);
                localMaterial = null;
            }
            if (material != null)
            {
                Destroy(material);
                material = null;
            }
        }

        private void OnDestroy()
        {
            // Shutdown runs here too, so the materials and the flight-camera child go with this
            // component
            Shutdown();
        }

        private static void Log(string m)
        {
            // every line carries the distant-aurora prefix
            Debug.Log(LogPrefix + " " + m);
        }
    }
}
