using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RVA
{
    /// The read side of EVE's 2D cloud cover.
    ///
    /// Finds EVE's flat cloud layers by reflection and returns, for a body, the renderer and material of each
    /// enabled layer and whether that layer is drawn in scaled space.
    public static class AuroraCloud2D
    {
        static bool searched;
        static bool available;

        static Type cloudsPQSType;     // Atmosphere.CloudsPQS
        static Type clouds2DType;      // Atmosphere.Clouds2D

        static FieldInfo fBody, fLayer2D, fMesh, fMaterial, fScaled, fEnabled;

        public struct Layer
        {
            public string name;
            public Renderer renderer;
            public Material material;
            /// True when the layer is drawn in scaled space.
            public bool scaled;
        }

        /// Empty string when usable, otherwise why not (worth logging once).
        public static string Why { get; private set; } = "";

        /// True only when EVE is loaded and its flat-layer types and fields were found with the expected
        /// types; false when EVE is absent or its layout changed.
        public static bool Available { get { Search(); return available; } }

        static void Search()
        {
            if (searched) return;
            // Set before the try, so the search runs only once even when it fails. Why then keeps
            // the reason.
            searched = true;
            try
            {
                Assembly eve = null;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "Atmosphere") { eve = a; break; }
                if (eve == null) { Why = "EVE (Atmosphere.dll) not loaded"; return; }

                cloudsPQSType = eve.GetType("Atmosphere.CloudsPQS");
                clouds2DType  = eve.GetType("Atmosphere.Clouds2D");
                if (cloudsPQSType == null || clouds2DType == null) { Why = "EVE's CloudsPQS / Clouds2D not found"; return; }

                const BindingFlags b = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                fBody     = cloudsPQSType.GetField("body", b);
                fLayer2D  = cloudsPQSType.GetField("layer2D", b);
                fMesh     = clouds2DType.GetField("CloudMesh", b);
                fMaterial = clouds2DType.GetField("cloudMaterial", b);
                fScaled   = clouds2DType.GetField("isScaled", b);
                fEnabled  = clouds2DType.GetField("_enabled", b);
                // _enabled is not required here. Layers() checks it separately and uses it only
                // when present and of type bool.
                if (fBody == null || fLayer2D == null || fMesh == null || fMaterial == null || fScaled == null)
                { Why = "EVE's flat-layer fields have changed names"; return; }
                // Verify the field types too, so the casts in Layers() hold.
                if (fBody.FieldType != typeof(string) || !typeof(GameObject).IsAssignableFrom(fMesh.FieldType) ||
                    !typeof(Material).IsAssignableFrom(fMaterial.FieldType) || fScaled.FieldType != typeof(bool))
                { Why = "EVE's flat-layer fields have changed types"; return; }

                available = true;
                Debug.Log("[RVA] EVE flat cloud layers: readable (CloudsPQS.layer2D: CloudMesh, cloudMaterial, isScaled)");
            }
            catch (Exception e) { available = false; Why = "EVE's flat layers not readable: " + e.GetType().Name; }
        }

        // Scan cache: Layers() rescans the same body at most every 3 seconds.
        static readonly List<Layer> layers = new List<Layer>();
        static readonly List<string> notes = new List<string>();
        static string scannedBody = "";
        /// <summary>
        /// -100 makes the first call scan, since unscaledTime minus -100 is at least 100 s.
        /// </summary>
        static float scannedAt = -100f;
        static int scannedCount = -1;

        /// Enabled flat layers EVE has on `body`; empty when EVE is not readable.
        /// The returned list is shared and reused by the next call.
        public static List<Layer> Layers(string body)
        {
            Search();
            if (!available || string.IsNullOrEmpty(body)) { layers.Clear(); return layers; }
            // The cache holds a single body. Asking for a different body rescans at once.
            if (body == scannedBody && Time.unscaledTime - scannedAt < 3f) return layers;
            scannedBody = body;
            scannedAt = Time.unscaledTime;

            layers.Clear();
            notes.Clear();
            try
            {
                // FindObjectsOfType leaves out inactive objects.
                var hosts = UnityEngine.Object.FindObjectsOfType(cloudsPQSType);     // engine search interface that takes a Type and returns UnityEngine.Object[]
                foreach (UnityEngine.Object h in hosts)
                {
                    if (h == null) continue;
                    var bodyName = fBody.GetValue(h) as string;
                    // Case-insensitive match. A null body name never matches.
                    if (!string.Equals(bodyName, body, StringComparison.OrdinalIgnoreCase)) continue;
                    var c2d = fLayer2D.GetValue(h);
                    if (c2d == null) continue;
                    if (fEnabled != null && fEnabled.FieldType == typeof(bool) && !(bool)fEnabled.GetValue(c2d)) continue;
                    var mesh = fMesh.GetValue(c2d) as GameObject;
                    var mat  = fMaterial.GetValue(c2d) as Material;
                    if (mesh == null || mat == null) continue;
                    // The renderer on the mesh object, or else the first one among its children.
                    var r = mesh.GetComponent<Renderer>();
                    if (r == null) r = mesh.GetComponentInChildren<Renderer>();
                    if (r == null) continue;
                    layers.Add(new Layer { name = h.name, renderer = r, material = mat, scaled = (bool)fScaled.GetValue(c2d) });
                }
                // Logs only when the count changes, so the scan every 3 s does not repeat the
                // line. Starting at -1 makes the first scan log, even with 0 layers.
                if (layers.Count != scannedCount)
                {
                    scannedCount = layers.Count;
                    int inScaled = 0;
                    foreach (var l in layers) if (l.scaled) inScaled++;
                    Debug.Log($"[RVA] EVE flat cloud layers on {body}: {layers.Count} ({inScaled} in scaled space)");
                }
            }
            catch (Exception e) { layers.Clear(); Why = "EVE's flat layers not readable: " + e.GetType().Name; }
            return layers;
        }

        /// Forget the scan so the next Layers() re-enumerates.
        public static void Rescan()
        {
            // An empty name never equals a requested body, because Layers() returns early on empty
            // names.
            scannedBody = "";                 // next Layers() re-enumerates
            scannedAt = -100f;
        }
    }
}
