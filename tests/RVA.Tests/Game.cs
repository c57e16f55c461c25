using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RVA;
using RVA.Host;
using UnityEngine;

namespace RVA.Tests
{
    /// <summary>
    /// A fresh game for each test: the plug-in's static state as a new game process has it, and a
    /// new game folder with the mod installed, ready for the player's files before the world loads.
    /// </summary>
    public static class Game
    {
        static Dictionary<FieldInfo, object> initial;

        public static string NewFolder() { return World.Install(); }

        public static string ModPath(string dir, string relative)
        {
            return Path.Combine(dir, "GameData", "RealisticVolumetricAurorae", relative);
        }

        /// <summary>Writes a file under the game folder, creating its folder.</summary>
        public static void Write(string dir, string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static World Start(string dir = null)
        {
            ResetPlugin();
            return new World(dir ?? NewFolder());
        }

        /// <summary>A world whose main menu has loaded the settings and the shaders.</summary>
        public static World AfterMenu(string dir = null, int frames = 10)
        {
            World w = Start(dir);
            w.Menu(frames);
            return w;
        }

        public static string Log() { return string.Join("\n", UnityEngine.Debug.Lines); }

        public static T Get<T>(object target, string field)
        {
            Type t = target as Type ?? target.GetType();
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return (T)f.GetValue(target is Type ? null : target);
            }
            throw new MissingFieldException(field);
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            T[] all = UnityEngine.Object.FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        static void ResetPlugin()
        {
            var fields = new List<FieldInfo>();
            foreach (Type t in typeof(RVABootstrap).Assembly.GetTypes())
            {
                if (t.ContainsGenericParameters) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral) fields.Add(f);
            }
            if (initial == null)
            {
                // The state a new process starts with: each field's value and each collection's
                // items (a table built at type load stays full, one filled at run time empties).
                initial = new Dictionary<FieldInfo, object>();
                foreach (FieldInfo f in fields)
                {
                    object v = f.GetValue(null);
                    // A collection's first contents (a table built by a static initializer) are kept.
                    if (IsCollection(f, v)) items[f] = Items(v);
                    if (!f.IsInitOnly) initial[f] = v;
                }
            }
            foreach (FieldInfo f in fields)
            {
                // A field gets its first value back (null for a cache built later); a collection its first contents.
                if (!f.IsInitOnly) f.SetValue(null, initial[f]);
                object v = f.GetValue(null);
                if (!IsCollection(f, v)) continue;
                v.GetType().GetMethod("Clear").Invoke(v, null);
                if (items.TryGetValue(f, out object[] first))
                    foreach (object item in first)
                        if (v is IDictionary d) d[((DictionaryEntry)item).Key] = ((DictionaryEntry)item).Value;
                        else v.GetType().GetMethod("Add").Invoke(v, new[] { item });
            }
        }

        static readonly Dictionary<FieldInfo, object[]> items = new Dictionary<FieldInfo, object[]>();

        static object[] Items(object collection)
        {
            var list = new List<object>();
            if (collection is IDictionary d) { foreach (DictionaryEntry e in d) list.Add(e); }
            else foreach (object item in (IEnumerable)collection) list.Add(item);
            return list.ToArray();
        }

        static bool IsCollection(FieldInfo f, object v)
        {
            return v != null && !(v is Array) && (v is IDictionary || v is IList || f.FieldType.Name.StartsWith("HashSet"));
        }
    }
}
