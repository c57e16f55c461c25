/*
 * Builds one AuroraSettings pair per body from the RVA_AURORA preset nodes in the game database,
 * then applies the player's settings file on top. In each pair, preset holds the parsed preset and
 * current is a clone that the file and later edits change. ResetToPreset and WritePresetFile copy
 * per-body values between the two, and SyncGlobals copies global values from one object into every
 * other current. Loading happens once, on first access through EnsureLoaded, or again whenever
 * Load is called; Load also makes AuroraCloudTops rescan. Save writes the default body into the
 * RVA_SETTINGS node itself and every other body into a BODY node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RVA
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Per-body configs
    //
    //  Presets come from RVA_AURORA nodes in GameData; the player's settings file
    //  is applied on top. The default body's node carries the global values, and
    //  every other body gets a BODY node of its own.
    // ══════════════════════════════════════════════════════════════════════════
    public static class AuroraConfigs
    {
        public const string PresetNodeName = "RVA_AURORA";
        public const string FileNodeName   = "RVA_SETTINGS";
        /// <summary>
        /// Read only when the file has no RVA_SETTINGS node; Save always writes RVA_SETTINGS.
        /// </summary>
        public const string LegacyNodeName = "AURORAGLOW_SETTINGS";
        public const string BodyNodeName   = "BODY";
        /// <summary>
        /// Placed first in the order, fed by the file's top-level values, and the first choice for
        /// Global.
        /// </summary>
        public const string DefaultBody    = "Kerbin";

        private static bool loaded;
        /// <summary>
        /// Returned by Global only when there are no entries at all; it is created once and then
        /// reused.
        /// </summary>
        private static AuroraSettings fallback;

        private static readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds body names in the order their presets appeared, with the default body moved to the
        /// front by SortOrder.
        /// </summary>
        private static readonly List<string> order = new List<string>();
        /// <summary>
        /// Copies of BODY nodes from the file for bodies without a preset. Save writes them back
        /// unchanged, so they survive a save.
        /// </summary>
        private static readonly List<ConfigNode> unknownBodyNodes = new List<ConfigNode>();

        private class Entry
        {
            public string body;
            public AuroraSettings preset;
            public AuroraSettings current;
            public string source;
            /// <summary>
            /// Disabled bodies are hidden from Bodies, Has and Get. They still appear in Preset,
            /// Global, Save, WritePresetFile and Describe.
            /// </summary>
            public bool enabled = true;
        }

        public static string FilePath
        {
            get { return AuroraSettings.FilePath; }
        }

        public static bool Loaded
        {
            get { return loaded; }
        }

        /// <summary>
        /// Builds a new list on each call, in load order, with disabled bodies left out.
        /// </summary>
        public static IList<string> Bodies
        {
            get
            {
                EnsureLoaded();
                List<string> result = new List<string>();
                foreach (string body in order)
                    if (entries[body].enabled) result.Add(body);
                return result;
            }
        }

        public static bool Has(string body)
        {
            EnsureLoaded();
            Entry entry;
            return body != null && entries.TryGetValue(body, out entry) && entry.enabled;
        }

        public static AuroraSettings Get(string body)
        {
            EnsureLoaded();
            Entry entry;
            if (body == null || !entries.TryGetValue(body, out entry) || !entry.enabled) return null;
            return entry.current;
        }

        public static AuroraSettings Preset(string body)
        {
            EnsureLoaded();
            Entry entry;
            // An unknown or null body gets a fresh default AuroraSettings rather than null; the
            // enabled flag is not checked.
            if (body == null || !entries.TryGetValue(body, out entry)) return new AuroraSettings();
            return entry.preset;
        }

        public static AuroraSettings Global
        {
            get
            {
                EnsureLoaded();
                Entry entry;
                // Falls back to the first body in the order, then to the shared fallback. The
                // enabled flag is not checked here.
                if (entries.TryGetValue(DefaultBody, out entry)) return entry.current;
                if (order.Count > 0) return entries[order[0]].current;
                return fallback ?? (fallback = new AuroraSettings());
            }
        }

        private static bool EnsureLoaded()
        {
            if (!loaded)
            {
                string ignored;
                // Load always ends by setting loaded, so this loads at most once until Load is
                // called directly.
                Load(out ignored);
            }
            return true;
        }

        public static void Load(out string report)
        {
            entries.Clear();
            order.Clear();
            unknownBodyNodes.Clear();
            // Clears the cloud-top cache so the next query scans the reloaded database.
            AuroraCloudTops.Rescan();
            StringBuilder sb = new StringBuilder();

            ConfigNode[] presets = null;
            try
            {
                if (GameDatabase.Instance != null)
                    presets = GameDatabase.Instance.GetConfigNodes(PresetNodeName);
            }
            catch (Exception e)
            {
                sb.Append("(GameDatabase unavailable: " + e.GetType().Name + ") ");
            }

            if (presets != null)
            {
                foreach (ConfigNode node in presets)
                {
                    if (node == null) continue;
                    // The "body" value is tried first, then "name", and the result is trimmed.
                    string body = node.GetValue("body") ?? node.GetValue("name");
                    if (string.IsNullOrEmpty(body)) continue;
                    body = body.Trim();

                    // Several RVA_AURORA nodes for one body merge into one entry, applied in
                    // database order; their sources are joined with " + ".
                    Entry entry = GetOrAdd(body);
                    string enabledText = node.GetValue("enabled");
                    bool enabled;
                    // The flag changes only when the text parses as a bool; otherwise it keeps its
                    // earlier value, which starts as true.
                    if (enabledText != null && bool.TryParse(enabledText.Trim(), out enabled))
                        entry.enabled = enabled;

                    int bad, devOnly;
                    entry.preset.ApplyNode(node, false, true, true, out bad, out devOnly);
                    entry.source = (entry.source == null ? "" : entry.source + " + ") + PresetNodeName +
                                   (bad > 0 ? string.Format(" ({0} unparsable)", bad) : "");
                }
            }

            // Ensures there is always at least one entry, so Global and Save always have a body to
            // work with.
            if (entries.Count == 0)
                GetOrAdd(DefaultBody).source = "built-in defaults (no RVA_AURORA node found)";

            SortOrder();
            // current is a clone, so the file and later edits leave preset untouched for
            // ResetToPreset.
            foreach (Entry entry in entries.Values)
                entry.current = entry.preset.Clone();

            string path = FilePath;
            if (!File.Exists(path))
            {
                sb.Append("no settings file at " + path + ", presets only");
            }
            else
            {
                ConfigNode root = null;
                try
                {
                    root = ConfigNode.Load(path);
                }
                catch
                {
                }

                // The file's settings node is RVA_SETTINGS, then AURORAGLOW_SETTINGS, then the
                // root itself. It is null only when loading threw or returned null.
                ConfigNode settings = root == null
                    ? null
                    : (root.GetNode(FileNodeName) ?? root.GetNode(LegacyNodeName) ?? root);

                if (settings == null)
                {
                    sb.Append("settings file unreadable: " + path + ", presets only");
                }
                else
                {
                    int applied = 0;
                    int unparsable = 0;
                    int devOnly = 0;
                    int bad, dev;

                    bool counted = false;
                    foreach (Entry entry in entries.Values)
                    {
                        // The top-level node is applied to every body with the first flag set. Its
                        // counts are taken from the first entry only.
                        int set = entry.current.ApplyNode(settings, true, false, false, out bad, out dev);
                        // The shared values are counted once, not once per body.
                        if (counted) continue;
                        counted = true;
                        applied += set;
                        unparsable += bad;
                        devOnly += dev;
                    }

                    Entry defaultEntry;
                    if (entries.TryGetValue(DefaultBody, out defaultEntry))
                    {
                        // The default body also takes the top-level node with the per-body flags,
                        // so those values act as its own settings.
                        applied += defaultEntry.current.ApplyNode(settings, false, true, false, out bad, out dev);
                        unparsable += bad;
                        devOnly += dev;
                    }

                    ConfigNode[] bodyNodes = settings.GetNodes(BodyNodeName);
                    if (bodyNodes != null)
                    {
                        foreach (ConfigNode bodyNode in bodyNodes)
                        {
                            // BODY nodes try "name" before "body", the reverse of the preset
                            // nodes.
                            string body = bodyNode.GetValue("name") ?? bodyNode.GetValue("body");
                            if (string.IsNullOrEmpty(body)) continue;

                            Entry entry;
                            if (entries.TryGetValue(body.Trim(), out entry))
                            {
                                applied += entry.current.ApplyNode(bodyNode, false, true, false, out bad, out dev);
                                unparsable += bad;
                                devOnly += dev;
                            }
                            else
                            {
                                unknownBodyNodes.Add(bodyNode.CreateCopy());
                            }
                        }
                    }

                    sb.Append(string.Format("loaded {0} value(s) from {1}", applied, path))
                      .Append(unparsable > 0 ? string.Format(" ({0} unparsable, skipped)", unparsable) : "")
                      .Append(devOnly > 0 ? string.Format(" ({0} dev-only key(s) ignored by this build)", devOnly) : "")
                      .Append(unknownBodyNodes.Count > 0 ? string.Format(" ({0} BODY node(s) for bodies without a preset, kept)", unknownBodyNodes.Count) : "");
                }
            }

            // Set even when the file is missing or unreadable, so later accessors do not load
            // again.
            loaded = true;
            sb.Append("; bodies: ");
            bool first = true;
            foreach (string body in order)
            {
                Entry entry = entries[body];
                sb.Append(first ? "" : ", ").Append(body).Append(entry.enabled ? "" : " (disabled)");
                first = false;
            }
            report = sb.ToString();
        }

        private static Entry GetOrAdd(string body)
        {
            Entry entry;
            if (!entries.TryGetValue(body, out entry))
            {
                entry = new Entry { body = body, preset = new AuroraSettings() };
                entries[body] = entry;
                order.Add(body);
            }
            return entry;
        }

        // Moves the default body to the front of the list.
        private static void SortOrder()
        {
            // The name is matched without regard to case. An index of 0 or -1 leaves the order
            // unchanged.
            int index = order.FindIndex(b => string.Equals(b, DefaultBody, StringComparison.OrdinalIgnoreCase));
            if (index > 0)
            {
                string body = order[index];
                order.RemoveAt(index);
                order.Insert(0, body);
            }
        }

        public static void Save()
        {
            EnsureLoaded();
            ConfigNode root = new ConfigNode();
            ConfigNode settings = root.AddNode(FileNodeName);

            Entry defaultEntry;
            bool hasDefault = entries.TryGetValue(DefaultBody, out defaultEntry);
            // Without a default-body entry, Global (the first body) is written at top level with
            // different flags. That body is still written again in its own BODY node below,
            // because the skip applies only when hasDefault is true.
            if (hasDefault)
                defaultEntry.current.WriteNode(settings, true, true);
            else
                Global.WriteNode(settings, true, false);

            foreach (string body in order)
            {
                if (hasDefault && string.Equals(body, DefaultBody, StringComparison.OrdinalIgnoreCase)) continue;
                ConfigNode bodyNode = settings.AddNode(BodyNodeName);
                bodyNode.AddValue("name", body);
                entries[body].current.WriteNode(bodyNode, false, true);
            }

            // Unmatched BODY nodes from the last load go after the known bodies.
            foreach (ConfigNode node in unknownBodyNodes)
                settings.AddNode(node.CreateCopy());

            string path = FilePath;
            // Creates the settings folder if it is missing, so Save also works before any file
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            root.Save(path);
        }

        public static string WritePresetFile(string body)
        {
            EnsureLoaded();
            Entry entry;
            // Disabled bodies are accepted; only a null or unknown body throws.
            if (body == null || !entries.TryGetValue(body, out entry))
                throw new ArgumentException("no such body: " + body);

            ConfigNode root = new ConfigNode();
            ConfigNode preset = root.AddNode(PresetNodeName);
            preset.AddValue("body", body);
            preset.AddValue("enabled", entry.enabled ? "true" : "false");
            entry.current.WriteNode(preset, false, true);

            string folder = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/RealisticVolumetricAurorae/Config");
            // The file is named after the body, so writing the same body again replaces its
            // earlier file.
            string path = Path.Combine(folder, body + ".cfg");
            Directory.CreateDirectory(folder);
            root.Save(path,
                "Realistic Volumetric Aurorae (RVA) - Copyright (c) 2026 TalraTo (\"Realistic Volumetric Aurorae\")\n" +
                "SPDX-License-Identifier: CC-BY-NC-SA-4.0  (see LICENSE.txt)\n" +
                body + " preset, written by the dev window");

            // After writing, preset takes the current per-body values, so a later ResetToPreset
            // returns to what was just written.
            entry.preset.CopyPerBodyFrom(entry.current);
            entry.source = "written by the window";
            return path;
        }

        public static void ResetToPreset(string body)
        {
            EnsureLoaded();
            Entry entry;
            if (body != null && entries.TryGetValue(body, out entry))
                entry.current.CopyPerBodyFrom(entry.preset);
        }

        public static void SyncGlobals(AuroraSettings from)
        {
            EnsureLoaded();
            foreach (Entry entry in entries.Values)
                if (entry.current != from)
                    entry.current.CopyGlobalsFrom(from);
        }

        public static string Describe()
        {
            EnsureLoaded();
            StringBuilder sb = new StringBuilder();
            foreach (string body in order)
            {
                Entry entry = entries[body];
                sb.Append("  ").Append(body).Append(entry.enabled ? "" : " (disabled)")
                  .Append(": ").Append(entry.source ?? "defaults").Append('\n');
            }
            // TrimEnd drops the newline after the last body.
            return sb.ToString().TrimEnd();
        }
    }
}
