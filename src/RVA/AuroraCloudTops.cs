/*
 * Reads the EVE_CLOUDS nodes from the game database and builds a summary for each body of its
 * raymarched volumetric cloud layers. The summary holds the highest top among occluding layers,
 * the lowest base among them, and the fade range taken from the layer with the highest fade end.
 * Every public query runs Scan first. Scan does real work only once, and runs again only after
 * Rescan clears the cached dictionary, object count and report. EffectiveKm, EffectiveBaseKm and
 * IsAuto combine that summary with an AuroraSettings object. They fall back to its manual
 * cloudTopKm when auto mode is off or no occluding top was found. Describe and Report turn the
 * same data into readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RVA
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Cloud tops
    //
    //  Scans the EVE cloud configs for raymarched volumetric layers and records,
    //  per body, the highest occluding layer top, the lowest layer base and the
    //  altitude above which the volumetrics stop being rendered.
    // ══════════════════════════════════════════════════════════════════════════
    public static class AuroraCloudTops
    {
        /// <summary>
        /// Fallback fade altitudes in metres, used when neither the volume node nor its OBJECT node
        /// holds a parsable scaledFadeStartAltitude or scaledFadeEndAltitude.
        /// </summary>
        public const float DefaultFadeStartM = 30000f;
        public const float DefaultFadeEndM   = 55000f;
        /// <summary>
        /// Added to the detected top in EffectiveKm and in Describe's auto text, so an 8000 m top
        /// becomes 8.5 km.
        /// </summary>
        public const float MarginKm          = 0.5f;

        /// <summary>
        /// Set at the start of Scan, before any parsing, so a scan that throws is not retried on
        /// every query; only Rescan clears it.
        /// </summary>
        private static bool scanned;
        /// <summary>
        /// Counts every OBJECT node in all EVE_CLOUDS roots, volumetric or not, so the messages can
        /// tell "no configs at all" apart from "configs without volumetrics".
        /// </summary>
        private static int  objects;

        /// <summary>
        /// Body names are matched without regard to case.
        /// </summary>
        private static readonly Dictionary<string, Info> byBody =
            new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
        private static string report = "";

        /// <summary>
        /// Aggregate for one body, updated by each volumetric OBJECT for that body; all heights are
        /// in metres. A value of -1 marks "not found" for the base and fade fields, and topMetres
        /// also starts at -1 when Scan creates the entry.
        /// </summary>
        public class Info
        {
            public string body;
            public int    layers;
            public float  topMetres;
            public string topLayer;
            /// <summary>
            /// True when the chosen top came from a cloudTypes maxAltitude, false when it came from
            /// the OBJECT's altitude value.
            /// </summary>
            public bool   fromCloudTypes;
            /// <summary>
            /// Counts non-occluding layers: layers marked fx-only, and layers whose every cloud
            /// type has a density of zero or less.
            /// </summary>
            public int    fxLayers;
            public string fadeLayer;
            public float  baseMetres      = -1f;
            public float  fadeStartMetres = -1f;
            public float  fadeEndMetres   = -1f;

            public float TopKm
            {
                get { return topMetres / 1000f; }
            }

            /// <summary>
            /// Gives -1 when no positive fade end is stored, so callers can test for a ceiling with
            /// &gt; 0.
            /// </summary>
            public float VolumetricsCeilingM
            {
                get { return fadeEndMetres > 0f ? fadeEndMetres : -1f; }
            }
        }

        /// <summary>
        /// Only clears the cache; the next TryGet, Describe or Report scans again.
        /// AuroraConfigs.Load calls this so that reloaded configs are picked up.
        /// </summary>
        public static void Rescan()
        {
            scanned = false;
            byBody.Clear();
            report = "";
            objects = 0;
        }

        public static bool TryGet(string body, out Info info)
        {
            Scan();
            info = null;
            // A null body returns false and leaves info null.
            return body != null && byBody.TryGetValue(body, out info);
        }

        public static float EffectiveKm(AuroraSettings s, string body)
        {
            // With no settings object, the top defaults to 12 km.
            if (s == null) return 12f;
            Info info;
            // The detected top is used only in auto mode and only when a positive occluding top
            // exists; otherwise the manual setting applies.
            if (s.cloudTopAuto && TryGet(body, out info) && info.topMetres > 0f)
                return info.TopKm + MarginKm;
            return s.cloudTopKm;
        }

        public static float EffectiveBaseKm(AuroraSettings s, string body)
        {
            float topKm = EffectiveKm(s, body);
            Info info;
            // The base is capped at 90% of the effective top so it stays below it. For example, a
            // 2000 m base under an 8000 m top gives topKm 8.5 and min(2.0, 7.65) = 2.0 km.
            if (s != null && s.cloudTopAuto && TryGet(body, out info) && info.topMetres > 0f && info.baseMetres >= 0f)
                return Math.Min(info.baseMetres / 1000f, topKm * 0.9f);
            // Without a detected base, or in manual mode, the base is a tenth of the top, for
            // example 1.2 km for the 12 km default.
            return topKm * 0.1f;
        }

        public static bool IsAuto(AuroraSettings s, string body)
        {
            Info info;
            // Uses the same test as the auto branch of EffectiveKm, so it is true exactly when
            // EffectiveKm returns a detected top.
            return s != null && s.cloudTopAuto && TryGet(body, out info) && info.topMetres > 0f;
        }

        public static string Describe(AuroraSettings s, string body)
        {
            float settingKm = s != null ? s.cloudTopKm : 0f;
            Info info;
            if (TryGet(body, out info))
            {
                string baseText = info.baseMetres >= 0f
                    ? string.Format(", base {0:F1} km", info.baseMetres / 1000f)
                    : "";
                // The fade part appears only for a positive fade end, and its "fade from" part
                // only for a positive fade start.
                string fadeText = info.fadeEndMetres > 0f
                    ? string.Format("; volumetrics off above {0:F0} km ({1}{2})",
                        info.fadeEndMetres / 1000f, info.fadeLayer,
                        info.fadeStartMetres > 0f ? string.Format(", fade from {0:F0} km", info.fadeStartMetres / 1000f) : "")
                    : "";
                string fxText = info.fxLayers > 0 ? string.Format(" ({0} fx only)", info.fxLayers) : "";

                // A body whose volumetric layers are all non-occluding still has an entry, but its
                // top stays at -1, so it gets the "none occluding" message.
                if (info.topMetres > 0f)
                {
                    string source = info.fromCloudTypes ? "cloudTypes" : "layer altitude only";
                    string topText = s != null && s.cloudTopAuto
                        ? string.Format("cloud top {0:F1} km", info.TopKm + MarginKm)
                        : string.Format("cloud top from the setting, {0:F1} km", settingKm);
                    return string.Format("EVE volumetrics on {0}: {1} layer{2}{3}, top {4:F1} km ({5}, {6}){7}; {8}{9}",
                        body, info.layers, info.layers == 1 ? "" : "s", fxText, info.TopKm, info.topLayer,
                        source, baseText, topText, fadeText);
                }
                return string.Format("EVE volumetrics on {0}: {1}{2}, none occluding; cloud top from the setting, {3:F1} km{4}",
                    body, info.layers, fxText, settingKm, fadeText);
            }

            // Reached when the body has no entry. The object count then decides between "no
            // configs at all" and "no volumetrics for this body".
            Scan();
            if (objects <= 0)
                return string.Format("no EVE cloud configs found; cloud top from the setting, {0:F1} km", settingKm);
            return string.Format("no EVE volumetrics on {0}; cloud top from the setting, {1:F1} km", body, settingKm);
        }

        public static string Report
        {
            get
            {
                Scan();
                return report;
            }
        }

        private static bool TryParseFloat(string text, out float value)
        {
            // Uses the invariant culture so that "1.5" parses the same way whatever the system
            // locale is.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// For each OBJECT with a body and a layerRaymarchedVolume child, works out the top, base,
        /// occlusion and fade of the layer, then merges them into that body's Info. It then writes
        /// one report line per body.
        /// </summary>
        private static void Scan()
        {
            if (scanned) return;
            // The flag is set before any work, so an exception thrown below still counts as a
            // finished scan.
            scanned = true;
            byBody.Clear();
            objects = 0;
            StringBuilder sb = new StringBuilder();

            try
            {
                ConfigNode[] roots = GameDatabase.Instance != null ? GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS") : null;
                if (roots != null)
                {
                    foreach (ConfigNode root in roots)
                    {
                        if (root == null) continue;
                        foreach (ConfigNode obj in root.nodes)
                        {
                            if (obj == null || !string.Equals(obj.name, "OBJECT", StringComparison.OrdinalIgnoreCase)) continue;
                            // Counted before the body and volume checks, so OBJECTs without
                            // volumetrics still raise the count.
                            objects++;

                            string body = obj.GetValue("body");
                            if (string.IsNullOrEmpty(body)) continue;

                            ConfigNode volume = null;
                            // Only the first child whose name starts with layerRaymarchedVolume is
                            // read; any later ones are ignored.
                            foreach (ConfigNode child in obj.nodes)
                            {
                                if (child != null && child.name != null &&
                                    child.name.StartsWith("layerRaymarchedVolume", StringComparison.OrdinalIgnoreCase))
                                {
                                    volume = child;
                                    break;
                                }
                            }
                            if (volume == null) continue;

                            string layerName = obj.GetValue("name") ?? "(unnamed)";
                            bool fxOnly = false;
                            bool anyOccludingType = false;
                            bool hasCloudTypes = false;

                            // The layer is fx-only if any raymarchingSettings child has
                            // fxOnlyLayer equal to "true", trimmed and in any case.
                            foreach (ConfigNode child in volume.nodes)
                            {
                                if (child != null && string.Equals(child.name, "raymarchingSettings", StringComparison.OrdinalIgnoreCase))
                                {
                                    string fx = child.GetValue("fxOnlyLayer");
                                    if (fx != null && fx.Trim().Equals("true", StringComparison.OrdinalIgnoreCase))
                                        fxOnly = true;
                                }
                            }

                            // NaN means "not found yet", so a parsed altitude of 0 can still be
                            // told apart from a missing one.
                            float top = float.NaN;
                            bool topFromTypes = false;
                            float bottom = float.NaN;

                            foreach (ConfigNode child in volume.nodes)
                            {
                                if (child == null || !string.Equals(child.name, "cloudTypes", StringComparison.OrdinalIgnoreCase)) continue;
                                foreach (ConfigNode type in child.nodes)
                                {
                                    if (type == null) continue;
                                    // Any non-null type node counts, even one with no values at
                                    // all.
                                    hasCloudTypes = true;
                                    bool densitySet = false;
                                    bool densityZero = false;
                                    foreach (ConfigNode.Value value in type.values)
                                    {
                                        if (value == null) continue;
                                        float parsed;
                                        if (string.Equals(value.name, "maxAltitude", StringComparison.OrdinalIgnoreCase) && TryParseFloat(value.value, out parsed))
                                        {
                                            // The top is the largest maxAltitude across all types
                                            // and the bottom the smallest minAltitude. For
                                            // example, types spanning 1000–4000 m and 2500–7000 m
                                            // give 1000 m and 7000 m.
                                            top = float.IsNaN(top) ? parsed : Math.Max(top, parsed);
                                            topFromTypes = true;
                                        }
                                        if (string.Equals(value.name, "minAltitude", StringComparison.OrdinalIgnoreCase) && TryParseFloat(value.value, out parsed))
                                        {
                                            bottom = float.IsNaN(bottom) ? parsed : Math.Min(bottom, parsed);
                                        }
                                        if (string.Equals(value.name, "density", StringComparison.OrdinalIgnoreCase) && TryParseFloat(value.value, out parsed))
                                        {
                                            densitySet = true;
                                            // If density appears more than once in a type, the
                                            // last parsable value decides.
                                            densityZero = parsed <= 0f;
                                        }
                                    }
                                    // A type occludes unless its density parsed to zero or less; a
                                    // missing density counts as occluding. Types with densities 0
                                    // and 0.5 therefore make the layer occluding.
                                    if (!densitySet || !densityZero)
                                        anyOccludingType = true;
                                }
                            }

                            // Falls back to the OBJECT's altitude value when no type gave a
                            // maxAltitude; topFromTypes then stays false.
                            if (float.IsNaN(top))
                            {
                                string altitude = obj.GetValue("altitude");
                                float parsed;
                                if (altitude != null && TryParseFloat(altitude, out parsed))
                                    top = parsed;
                            }

                            // An fx-only layer never occludes. Otherwise a layer occludes if any
                            // type occludes, or if it has no cloud types at all.
                            bool occluding = !fxOnly && (anyOccludingType || !hasCloudTypes);

                            float fadeStart = -1f;
                            float fadeEnd = -1f;
                            // The volume node is checked before the OBJECT node. The < 0 guards
                            // keep the first parsable value found for each key.
                            foreach (ConfigNode source in new ConfigNode[] { volume, obj })
                            {
                                foreach (ConfigNode.Value value in source.values)
                                {
                                    if (value == null) continue;
                                    float parsed;
                                    if (string.Equals(value.name, "scaledFadeStartAltitude", StringComparison.OrdinalIgnoreCase) && fadeStart < 0f && TryParseFloat(value.value, out parsed))
                                        fadeStart = parsed;
                                    if (string.Equals(value.name, "scaledFadeEndAltitude", StringComparison.OrdinalIgnoreCase) && fadeEnd < 0f && TryParseFloat(value.value, out parsed))
                                        fadeEnd = parsed;
                                }
                            }
                            // A parsed negative value is also replaced by the default here; a
                            // parsed 0 is kept.
                            if (fadeStart < 0f) fadeStart = DefaultFadeStartM;
                            if (fadeEnd < 0f) fadeEnd = DefaultFadeEndM;

                            Info info;
                            if (!byBody.TryGetValue(body, out info))
                            {
                                // Starting the top at -1 lets any positive top replace it.
                                info = new Info { body = body, topMetres = -1f };
                                byBody[body] = info;
                            }

                            // Every volumetric layer counts, whether it occludes or not.
                            info.layers++;
                            if (!occluding) info.fxLayers++;

                            // The highest positive top wins; on a tie the earlier layer keeps its
                            // name and source.
                            if (occluding && !float.IsNaN(top) && top > 0f && top > info.topMetres)
                            {
                                info.topMetres = top;
                                info.topLayer = layerName;
                                info.fromCloudTypes = topFromTypes;
                            }
                            if (occluding && !float.IsNaN(bottom))
                            {
                                // Keeps the lowest base across occluding layers and clamps
                                // negative minAltitude values to 0.
                                if (info.baseMetres < 0f || bottom < info.baseMetres)
                                    info.baseMetres = Math.Max(bottom, 0f);
                            }
                            // Start, end and layer name are taken together from the layer with the
                            // highest end. Since fadeEnd is never below 0 here, the first layer of
                            // a body always sets them.
                            if (fadeEnd > info.fadeEndMetres)
                            {
                                info.fadeEndMetres = fadeEnd;
                                info.fadeStartMetres = fadeStart;
                                info.fadeLayer = layerName;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Bodies gathered before the exception are kept and still listed after this
                // message.
                sb.Append("EVE cloud config scan failed: ").Append(e.Message);
            }

            foreach (KeyValuePair<string, Info> pair in byBody)
            {
                Info info = pair.Value;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(string.Format("{0}: {1} volumetric layer{2}{3}, {4}{5}",
                    info.body,
                    info.layers,
                    info.layers == 1 ? "" : "s",
                    info.fxLayers > 0 ? string.Format(" ({0} effects-only)", info.fxLayers) : "",
                    info.topMetres > 0f
                        ? string.Format("top {0:F1} km ({1}{2})", info.TopKm, info.topLayer, info.fromCloudTypes ? "" : ", layer altitude only")
                        : "no occluding layer",
                    info.fadeEndMetres > 0f ? string.Format(", rendered below {0:F0} km", info.fadeEndMetres / 1000f) : ""));
            }

            // The fallback text is used only when nothing was recorded and no error message was
            // written.
            if (byBody.Count == 0 && sb.Length == 0)
                sb.Append(objects > 0 ? string.Format("{0} EVE cloud objects, none volumetric", objects) : "no EVE cloud configs");

            report = sb.ToString();
        }
    }
}
