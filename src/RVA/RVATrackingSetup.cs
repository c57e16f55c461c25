/*
 * When the Tracking Station scene starts with map-view auroras enabled, a coroutine waits for the
 * aurora shaders and then for the body list. It then creates one GameObject with a
 * ScaledAuroraInstance for each configured body that has a scaled model. Each instance and its
 * object are added to the two lists together, so OnDestroy can shut down every instance and then
 * destroy its object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RVA
{
    /// <summary>
    /// Builds a map-view-only aurora on an existing body's scaled model, for the Tracking
    /// Station. Scene-driven like the other setups: auroras are built whenever the Tracking
    /// Station scene is loaded, and torn down with it.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class RVATrackingSetup : MonoBehaviour
    {
        const string LogPrefix = "[RVA:Tracking]";

        readonly List<ScaledAuroraInstance> instances = new List<ScaledAuroraInstance>();
        readonly List<GameObject> objects = new List<GameObject>();

        IEnumerator Start()
        {
            if (!AuroraConfigs.Global.mapView) yield break;

            int waitFrames = 0;
            while (!RVABootstrap.ShaderLoaded)
            {
                // Gives up after 600 frames without shaders; the body-list wait below has no such
                // limit.
                if (++waitFrames > 600)
                {
                    Log("Shaders never loaded, aborting");
                    yield break;
                }
                yield return null;
            }
            while (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0) yield return null;

            foreach (var name in AuroraConfigs.Bodies)
            {
                CelestialBody body = null;
                // Case-insensitive match, so the config's spelling of a name need not match the
                // body's.
                foreach (var b in FlightGlobals.Bodies)
                    if (b != null && string.Equals(b.bodyName, name, System.StringComparison.OrdinalIgnoreCase)) { body = b; break; }
                if (body == null || body.scaledBody == null) { Log($"Body '{name}' (scaled) not found, skipped"); continue; }

                var instObject = new GameObject("RVA_tracking_" + name);
                var instance = instObject.AddComponent<ScaledAuroraInstance>();
                instance.Build(body, AuroraConfigs.Get(name), false);
                instances.Add(instance);
                objects.Add(instObject);
            }

            Log($"Tracking station: {instances.Count} aurora(e) ready");
        }

        void OnDestroy()
        {
            // Entries Unity has already destroyed are skipped.
            foreach (var i in instances) if (i != null) i.Shutdown();
            foreach (var o in objects) if (o != null) Object.Destroy(o);
            instances.Clear();
            objects.Clear();
        }

        static void Log(string m) => Debug.Log($"{LogPrefix} {m}");
    }
}
