/*
 * Holds one set of aurora tuning values as public fields and moves them to and from ConfigNodes by
 * reflection over those fields. Each field is either global (marked Global) or per-body, and
 * either player-visible or DevOnly. ApplyNode, WriteNode and the two Copy methods filter by these
 * two splits, and ToText writes only the exposed per-body part. Parse and Format handle the five
 * field types used here (float, int, bool, string, Color) in invariant culture, so text written by
 * WriteNode reads back through ApplyNode. The reflected field list and the two name sets are built
 * on first use and kept in statics for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RVA
{
    // One aurora tune: the full set of balance constants.
    public class AuroraSettings
    {
        // altBaseFraction the bottom edge and altTopFraction the top edge, as fractions of
        // the body radius above its sea level.
        public float altBaseFraction = 0.0334f;
        public float altTopFraction = 0.08f;
        [DevOnly] public float stormHeightGain = 1.2478f;
        public float brightness = 14.9848f;
        public float exposure = 0.6822f;
        public float greenTop = 0.504f;
        public float blueBottom = 0.5f;
        public float blueTop = 0.5f;
        public float pinkBottom = 1f;
        public float gainLow = 3f;
        /// <summary>
        /// No initializer, so it starts at 0; the same holds for every other field here without
        /// one.
        /// </summary>
        public float gainMid;
        public float gainHigh = 3f;
        [DevOnly] public float highAltBoost = 3f;
        [DevOnly] public float compressFactor = 0.9132f;
        public float rayThreshold = 0.4268f;
        [DevOnly] public float rayGain = 4.3836f;
        [DevOnly] public float rayTaper = 1f;
        [DevOnly] public float rayZone = 1f;
        public float rayScale = 6f;
        [DevOnly] public float edgeSharpness = 0.0524f;
        [DevOnly] public float topSpread = 3f;
        [DevOnly] public float bottomSoftness = 0.02f;
        [DevOnly] public float detailStrength = 1f;
        public float latCenter = 0.65f;
        public float latWidth = 0.0061f;
        public float foldStrength = 0.3f;
        public float foldScale = 4f;
        [DevOnly] public float bandSpacing = 1.1746f;
        [DevOnly] public float bandIndependence;
        [DevOnly] public float widthVariance = 3f;
        [DevOnly] public float heightVariance = 0.6042f;
        [DevOnly] public float spikeThreshold = 0.6f;
        [DevOnly] public float spikiness;
        [DevOnly] public float greenSpikes = 1f;
        [DevOnly] public float noiseScale = 2.5f;
        /// <summary>
        /// Fields marked Global hold one value shared by all bodies; unmarked fields are per body,
        /// and ApplyNode, WriteNode and the Copy methods split on this.
        /// </summary>
        [Global] public bool eclipses = true;
        public float renderScale = 0.2452f;

        [Global, DevOnly] public int compositeEvent;
        [Global, DevOnly] public bool cloudOcclusion = true;
        [Global, DevOnly] public int compositeEventAbove = 2;
        public float cloudGrazeBoost = 1.0f;
        public bool cloudTopAuto = true;
        [DevOnly] public float cloudTopKm = 12f;
        [Global, DevOnly] public bool sceneDepthOcclusion = true;
        [DevOnly] public int meanderResolution = 256;
        [DevOnly] public bool meanderThreaded = true;
        public bool stormToEquator;

        [Global, DevOnly] public bool autoAboveClouds;
        [Global, DevOnly] public bool flipY;
        [Global, DevOnly] public bool cloudBufferFlipY;
        [Global, DevOnly] public int cloudBufferFormat = 2;
        [Global, DevOnly] public int mapCompositeEvent;
        [Global] public bool mapView = true;
        [Global] public bool mainMenu = true;
        [Global, DevOnly] public float mapRenderScale = 0.3f;
        [Global, DevOnly] public float mapAutoScaleMax = 0.6f;
        [Global] public bool distantAutoScale = true;
        [Global, DevOnly] public float distantMinAngleDeg = 0.5f;
        [Global] public string toggleKey = "F8";
        [Global, DevOnly] public float debugMode;
        [Global, DevOnly] public bool diagnostics;
        /// <summary>
        /// Fixed to false, so Exposed hides every DevOnly field from WriteNode, from ToText, and
        /// from ApplyNode unless allowDevOnly is set.
        /// </summary>
        public static bool DevBuild => false;
        private static HashSet<string> devOnly;
        private static FieldInfo[] fields;
        private static HashSet<string> globalSet;
        /// <summary>
        /// Builds the set of DevOnly field names on the first call and answers from it afterwards;
        /// a name that is not a field returns false.
        /// </summary>
        public static bool IsDevOnly(string field)
        {
            if (devOnly == null)
            {
                devOnly = new HashSet<string>();
                foreach (var f in typeof(AuroraSettings).GetFields(
                    BindingFlags.Public | BindingFlags.Instance))
                    if (f.GetCustomAttribute<DevOnlyAttribute>() != null) devOnly.Add(f.Name);
            }
            return devOnly.Contains(field);
        }

        // The player-facing gate: in a dev build everything is visible, in a release
        // build DevOnly fields are hidden and never written to cfgs.
        public static bool Exposed(string field) => DevBuild || !IsDevOnly(field);
        public static string FilePath =>
            Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/RealisticVolumetricAurorae/PluginData/settings.cfg");

        /// <summary>
        /// Reflects the public instance fields once and reuses the array, so every loop below walks
        /// the same list in the same order.
        /// </summary>
        private static FieldInfo[] Fields() =>
            fields ?? (fields = typeof(AuroraSettings).GetFields(
                BindingFlags.Public | BindingFlags.Instance));

        public static bool IsGlobal(string field)
        {
            if (globalSet == null)
            {
                globalSet = new HashSet<string>();
                foreach (var f in Fields())
                    if (f.GetCustomAttribute<GlobalAttribute>() != null) globalSet.Add(f.Name);
            }
            return globalSet.Contains(field);
        }

        /// <summary>
        /// Copies each field whose key is present in node, after filtering by scope: global fields
        /// only when globals is set, per-body fields only when perBody is set. A key of an excluded
        /// scope is ignored without being counted. A present but hidden DevOnly key adds to
        /// devSkipped, and one that fails Parse adds to bad; both leave the field unchanged.
        /// Example: brightness = 2 and stepLength = 0.01, applied with allowDevOnly false, returns
        /// 1 with devSkipped 1.
        /// </summary>
        public int ApplyNode(ConfigNode node, bool globals, bool perBody, bool allowDevOnly,
            out int bad, out int devSkipped)
        {
            int applied = 0;
            bad = 0;
            devSkipped = 0;
            if (node == null) return 0;
            foreach (var f in Fields())
            {
                bool global = IsGlobal(f.Name);
                if (global && !globals) continue;
                if (!global && !perBody) continue;
                string text = node.GetValue(f.Name);
                if (text == null) continue;
                if (!allowDevOnly && !Exposed(f.Name))
                {
                    devSkipped++;
                    continue;
                }
                // Trimmed so spaces around the value do not make the parse fail.
                object value = Parse(f.FieldType, text.Trim());
                if (value == null) bad++;
                else
                {
                    f.SetValue(this, value);
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Adds each exposed field of the chosen scopes in Format's text, so the node applies back
        /// through ApplyNode with bad and devSkipped both 0. Hidden DevOnly fields are left out
        /// entirely.
        /// </summary>
        public void WriteNode(ConfigNode node, bool globals, bool perBody)
        {
            foreach (var f in Fields())
            {
                bool global = IsGlobal(f.Name);
                if (global && !globals) continue;
                if (!global && !perBody) continue;
                if (Exposed(f.Name)) node.AddValue(f.Name, Format(f.GetValue(this)));
            }
        }

        /// <summary>
        /// Null or self is a no-op. Every field type here is a value type or an immutable string,
        /// so the copy shares no mutable state with other.
        /// </summary>
        public void CopyGlobalsFrom(AuroraSettings other)
        {
            if (other == null || ReferenceEquals(other, this)) return;
            foreach (var f in Fields())
                if (IsGlobal(f.Name)) f.SetValue(this, f.GetValue(other));
        }

        /// <summary>
        /// The complement of CopyGlobalsFrom: together the two cover every field exactly once.
        /// </summary>
        public void CopyPerBodyFrom(AuroraSettings other)
        {
            if (other == null || ReferenceEquals(other, this)) return;
            foreach (var f in Fields())
                if (!IsGlobal(f.Name)) f.SetValue(this, f.GetValue(other));
        }

        /// <summary>
        /// Renders a BODY block with a comment line, name = body and every exposed per-body field;
        /// global fields never appear.
        /// </summary>
        public string ToText(string body)
        {
            var sb = new StringBuilder();
            sb.AppendLine("// " + body + " per-body values");
            sb.AppendLine("BODY");
            sb.AppendLine("{");
            sb.AppendLine("    name = " + body);
            foreach (var f in Fields())
                if (!IsGlobal(f.Name) && Exposed(f.Name))
                    sb.AppendLine("    " + f.Name + " = " + Format(f.GetValue(this)));
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// A shallow copy is a full one here, since no field refers to mutable state.
        /// </summary>
        public AuroraSettings Clone() => (AuroraSettings)MemberwiseClone();

        /// <summary>
        /// Returns the value boxed as type t, or null when the text does not parse or t is none of
        /// the handled types; ApplyNode counts that null as bad.
        /// </summary>
        private static object Parse(Type t, string v)
        {
            try
            {
                if (t == typeof(float)) return float.Parse(v, Inv);
                if (t == typeof(int)) return int.Parse(v, Inv);
                if (t == typeof(bool)) return bool.Parse(v);
                if (t == typeof(string)) return v;
                if (t == typeof(Color))
                {
                    // Three or four comma-separated parts; alpha defaults to 1, so 1,0.5,0 becomes
                    // (1, 0.5, 0, 1). Parts after the fourth are ignored.
                    string[] parts = v.Split(',');
                    if (parts.Length < 3) return null;
                    float r = float.Parse(parts[0], Inv);
                    float g = float.Parse(parts[1], Inv);
                    float b = float.Parse(parts[2], Inv);
                    float a = parts.Length > 3 ? float.Parse(parts[3], Inv) : 1f;
                    return new Color(r, g, b, a);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Floats keep up to four decimals with trailing zeros dropped: 14.9848 stays 14.9848 but
        /// 0.123456 becomes 0.1235, so a saved and reloaded value can move by up to 0.00005. Color
        /// parts keep three decimals.
        /// </summary>
        private static string Format(object o)
        {
            if (o is float f) return f.ToString("0.####", Inv);
            if (o is int i) return i.ToString(Inv);
            if (o is bool b) return b ? "true" : "false";
            if (o is Color c)
                return c.r.ToString("0.###", Inv) + "," + c.g.ToString("0.###", Inv) + "," +
                       c.b.ToString("0.###", Inv) + "," + c.a.ToString("0.###", Inv);
            // Strings pass through as they are; null becomes an empty string.
            return o?.ToString() ?? "";
        }

        /// <summary>
        /// Keeps the decimal separator a dot in every locale; a comma there would clash with the
        /// comma between Color parts.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Written as four parts, r,g,b,a, and read back by Parse.
        /// </summary>
        public Color colorLow = new Color(0.4f, 1.0f, 0.192f, 1.0f);
        public Color colorMid = new Color(0.4f, 0.2f, 0.9f, 1.0f);
        public Color colorHigh = new Color(1.0f, 0.213f, 0.244f, 1.0f);

        [DevOnly] public float ovalQuietSpread = 0.35f;
        [DevOnly] public float ovalStormSpread = 1.6f;
        [DevOnly] public float ovalStormWiden;
        [DevOnly] public float ovalEquatorward = 0.04f;
        public float stormReach = 0.02f;
        public float stormFoldGain = 1.5f;
        [DevOnly] public float arc2Appears = 0.35f;
        [DevOnly] public float arc3Appears = 0.6f;
        [DevOnly] public float baseActivity = 0.1513f;
        [DevOnly] public float stormActivity = 0.2503f;
        public float baseAnimSpeed = 0.1549f;
        public float stormAnimSpeed = 0.2507f;
        public float averageQuietDuration = 2700f;
        public bool vesselLight = true;
        public float vesselLightIntensity = 0.3f;
        public int vesselLightCount = 4;
        public bool vesselLightPixel = true;
        [DevOnly] public int vesselLightSamples = 32;
        [DevOnly] public float vesselLightSmoothing = 0.25f;
        [DevOnly] public float stepLength = 0.0042f;
        [DevOnly] public float nearStepScale = 0.05f;
        [DevOnly] public float stepGrowth = 0.1f;
        [DevOnly] public float stepFarMul = 1f;
        [DevOnly] public float maxSteps = 192f;
        [DevOnly] public float jitter = 1f;
        [DevOnly] public float upsampleSmoothing = 0.7037f;
        [DevOnly] public bool edgeAwareUpsample = true;
        public bool temporalAccumulation = true;
        public float temporalWeight = 0.9f;
        [DevOnly] public float temporalUpscale = 2f;
        [DevOnly] public float temporalClamp = 2f;
        [DevOnly] public float temporalParallax = 3f;
        [DevOnly] public float stepFilter = 1.5f;

        public float daylightFade = 0.901f;
        public AuroraSettings() { }
    }
}
