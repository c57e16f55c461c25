using UnityEngine;

namespace RVA
{
    // Aurora on a body's scaled-space model, rendered through the scaled space camera for the map view.
    public class ScaledAuroraDriver : MonoBehaviour
    {
        const string LogPrefix = "[RVA:Scaled]";

        public const string ScaledCameraName = "Camera ScaledSpace";

        GameObject go;
        Material scaledMaterial;
        AuroraRenderer scaledRenderer;
        bool ownsMaterial;

        CelestialBody body;                    // the body whose scaled model carries this aurora

        Camera scaledCam;                      // found once by name
        int camSearch;
        float mapScale = 0.3f;                 // base render scale (settings)
        float mapScaleMax = 0.6f;              // top of the adaptive range (settings)
        bool autoScaleOn;                      // the shared distantAutoScale setting
        float bandTopFraction = 0.1f;          // band top over body radius
        float lastSpanDeg;                     // the band's extent on screen, for the status line

        public AuroraRenderer Renderer { get { return scaledRenderer; } }
        public Material ScaledMaterial { get { return scaledMaterial; } }

        public string Status
        {
            get
            {
                if (scaledRenderer == null) return "not built";
                if (!scaledRenderer.renderingEnabled) return "idle (not in the map view)";

                return (autoScaleOn && lastSpanDeg > 0f
                    ? $"{lastSpanDeg:F1} deg across, scale {scaledRenderer.renderScale:F2} by pixel budget (map scale {mapScale:F2}); "
                    : "") + scaledRenderer.Status;
            }
        }

        /// <summary>
        /// Builds the aurora renderer under the body's scaled model. The renderer mirrors the source material
        /// and renders through the scaled space camera; it stays idle until the map view enables it.
        /// </summary>
        public void Build(CelestialBody body, Material source, Material callerMaterial, AuroraSettings s)
        {
            // Without a scaled model there is nothing to parent the map aurora to, so the renderer
            // stays null and every later call returns early.
            Transform scaled = body.scaledBody ? body.scaledBody.transform : null;
            if (scaled == null)
            {
                Log($"{body.bodyName} has no scaled body, map view aurora disabled");
                return;
            }

            // Returning here leaves body unset as well, so LateUpdate also stays a no-op.
            if (RVABootstrap.AuroraShader == null) return;

            // Clean up a copy from a previous scene visit
            var old = scaled.Find("RVA_scaled_" + body.bodyName);
            // Destroy is deferred to the end of the frame, so the old copy and the new one briefly
            // share this name.
            if (old) Object.Destroy(old.gameObject);

            this.body = body;

            go = new GameObject("RVA_scaled_" + body.bodyName);
            go.transform.SetParent(scaled, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            // A material passed in belongs to the caller; only one created here is destroyed in
            // Shutdown.
            ownsMaterial = callerMaterial == null;
            scaledMaterial = callerMaterial ?? new Material(RVABootstrap.AuroraShader);

            scaledRenderer = go.AddComponent<AuroraRenderer>();
            scaledRenderer.auroraMaterial = scaledMaterial;
            scaledRenderer.blitShader = RVABootstrap.BlitShader;
            scaledRenderer.cameraName = ScaledCameraName;
            scaledRenderer.syncFrom = source;
            // The scaled model is ScaleFactor times smaller than the body, matching the division
            // of body.Radius in LateUpdate.
            scaledRenderer.syncScale = 1f / ScaledSpace.ScaleFactor;
            scaledRenderer.cloudOcclusion = false;
            scaledRenderer.sceneDepthOcclusion = true;
            scaledRenderer.edgeAware = false;
            scaledRenderer.renderingEnabled = false;        // idle until the map view enables it
            Apply(s);

            Log($"built around {body.bodyName}'s scaled body (scale 1/{ScaledSpace.ScaleFactor:F0}, camera '{ScaledCameraName}')");
        }

        public void Apply(AuroraSettings s)
        {
            if (scaledRenderer == null) return;

            // The base scale is the map slider reading; the pixel budget (ScaledAuroraInstance.BudgetScale) adjusts it at runtime.
            mapScale = Mathf.Clamp(s.mapRenderScale, 0.1f, 1f);
            // The maximum never falls below the base, so the range is never inverted: base 0.5
            // with a configured maximum of 0.3 gives a maximum of 0.5.
            mapScaleMax = Mathf.Clamp(s.mapAutoScaleMax, mapScale, 1f);
            autoScaleOn = s.distantAutoScale;
            // A storm height gain below 1 never lowers the top. For example, base 0.02, top 0.05
            // and gain 2 give 0.12.
            bandTopFraction = s.altBaseFraction + s.altTopFraction * Mathf.Max(s.stormHeightGain, 1f);
            // Each Apply resets the scale to the base, and LateUpdate re-adapts it from there.
            scaledRenderer.renderScale = mapScale;

            scaledRenderer.exposure = s.exposure;
            scaledRenderer.flipY = s.flipY;
            scaledRenderer.compositeEvent = s.mapCompositeEvent;
            scaledRenderer.smoothing = Mathf.Clamp01(s.upsampleSmoothing);
            RVAFlightSetup.PushRendererPerf(scaledRenderer, s);
        }

        public void SetActive(bool on)
        {
            if (scaledRenderer != null && scaledRenderer.renderingEnabled != on)
                scaledRenderer.renderingEnabled = on;
        }

        void LateUpdate()
        {
            // body is recorded only after a successful Build, so this also covers an unbuilt
            // driver.
            if (scaledRenderer == null || !scaledRenderer.renderingEnabled || body == null || body.scaledBody == null) return;

            float target = mapScale;
            if (autoScaleOn)
            {
                // The camera may not exist yet at build time, hence the throttled retry
                if (scaledCam == null && (++camSearch % 30 == 1))
                    foreach (var c in Camera.allCameras)
                        if (c != null && c.name == ScaledCameraName) { scaledCam = c; break; }

                if (scaledCam != null)
                {
                    // Angular radius of the band's outer edge, not the planet's surface
                    float bandRadius = (float)(body.Radius * (1.0 + bandTopFraction) / ScaledSpace.ScaleFactor);
                    float distance = Vector3.Distance(scaledCam.transform.position, body.scaledBody.transform.position);
                    // Inside the band's outer sphere the band fills the view, so 90 deg is used.
                    // Clamp01 keeps Asin in range. For example, bandRadius 1 at distance 2 gives
                    // asin(0.5) = 30, so 60 deg across.
                    float apparentRadius = distance <= bandRadius ? 90f : Mathf.Asin(Mathf.Clamp01(bandRadius / distance)) * Mathf.Rad2Deg;
                    lastSpanDeg = 2f * apparentRadius;

                    target = ScaledAuroraInstance.BudgetScale(mapScale, mapScaleMax, scaledRenderer.renderScale,
                        scaledCam, lastSpanDeg);
                }
            }
            else lastSpanDeg = 0f;

            // Tiny changes are noise, not work
            if (Mathf.Abs(target - scaledRenderer.renderScale) > 0.001f) scaledRenderer.renderScale = target;
        }

        public void Shutdown()
        {
            // syncFrom is cleared so the renderer no longer reads the source material while it is
            // being destroyed.
            if (scaledRenderer != null) { scaledRenderer.renderingEnabled = false; scaledRenderer.syncFrom = null; }
            if (go != null) { Object.Destroy(go); go = null; }
            // Fields are nulled, so a second call from OnDestroy does nothing more.
            scaledRenderer = null;

            if (ownsMaterial && scaledMaterial != null) { Object.Destroy(scaledMaterial); scaledMaterial = null; }
        }

        void OnDestroy() => Shutdown();

        static void Log(string m) => Debug.Log($"{LogPrefix} {m}");
    }
}
