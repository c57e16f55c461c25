/*
 * Samples a body's terrain altitude on a 1024x512 latitude-longitude grid, uploads it as a
 * one-channel float texture, and supplies a UV sphere and rotation for drawing it. Get registers
 * one map per body name, then either loads a binary cache or leaves the map to be built. Work,
 * once a frame, advances one unfinished map through Step within BudgetMs. When the last cell is
 * filled, Step saves the cache and Finish uploads the texture and sets Ready. On load, the radius
 * and 48 fixed terrain samples are compared so a cache from other terrain is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.IO;
using UnityEngine;

namespace RVA
{
    // The real terrain under the lit sky, for bodies with PQS terrain.
    //
    // A map is built once per body: the 1,024x512 grid is spread over a few frames and
    // cached to PluginData/terrain/<body>.rvaterrain for good.
    public class AuroraTerrainMap
    {
        /// <summary>
        /// Keyed by bodyName; an entry is added before its heights exist, so Has is true for a map
        /// still building or one that failed.
        /// </summary>
        private static readonly Dictionary<string, AuroraTerrainMap> maps =
            new Dictionary<string, AuroraTerrainMap>();

        /// <summary>
        /// Checked only every 64 samples, so one Step can overrun it by up to 63 terrain queries.
        /// </summary>
        public static float BudgetMs = 2.5f;

        public const int Width = 1024;
        public const int Height = 512;

        // Sphere tessellation for the presentation relief mesh.
        public const int SphereCols = 512;
        public const int SphereRows = 256;
        private const string LogPrefix = "[RVA:Terrain]";
        private const int FileVersion = 3;
        private const int FingerprintSamples = 48;

        public readonly CelestialBody body;

        private static int workFrame = -1;
        private static readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Body names already logged as having no PQS, so that message appears once per body per
        /// session.
        /// </summary>
        private static readonly HashSet<string> noTerrainLogged = new HashSet<string>();

        /// <summary>
        /// Index of the next cell to sample, row by row from the south; equals heights.Length once
        /// built or loaded.
        /// </summary>
        private int next;

        private AuroraTerrainMap(CelestialBody b) => body = b;

        public static bool Has(CelestialBody b) => b != null && maps.ContainsKey(b.bodyName);

        public static AuroraTerrainMap Peek(CelestialBody b) =>
            b != null && maps.TryGetValue(b.bodyName, out AuroraTerrainMap m) ? m : null;

        // Starts (or resumes) building for the body; null for a body with no PQS
        // terrain.
        public static AuroraTerrainMap Get(CelestialBody b)
        {
            if (b == null) return null;
            if (b.pqsController == null)
            {
                // A body with no PQS terrain has nothing to map.
                if (noTerrainLogged.Add(b.bodyName))
                    Log(b.bodyName + ": no terrain (no PQS), nothing to map; " +
                        "its scaled-space model is the ground test as it is");
                return null;
            }
            // The map is stored before loading, so after a failed load the same entry is built
            // from scratch by Work.
            if (maps.TryGetValue(b.bodyName, out AuroraTerrainMap m)) return m;

            m = new AuroraTerrainMap(b);
            maps[b.bodyName] = m;
            // A successful load finishes within this call; otherwise Ready stays false until Work
            // has stepped through every cell.
            if (m.TryLoad()) m.Finish("from " + m.Source);
            else Log(string.Format("{0}: building a {1}x{2} terrain map ({3:F1} ms a frame)",
                b.bodyName, Width, Height, BudgetMs));
            return m;
        }

        // Builds a few points each frame for the first body still building. A map that
        // is ready is skipped, so a finished body costs nothing more.
        public static void Work()
        {
            if (Time.frameCount == workFrame) return;
            workFrame = Time.frameCount;
            // Only the first map in dictionary order that is neither Ready nor Failed advances;
            // the break means maps are built one after another rather than sharing the budget.
            foreach (KeyValuePair<string, AuroraTerrainMap> kv in maps)
            {
                AuroraTerrainMap m = kv.Value;
                if (m.Ready || m.Failed) continue;
                m.Step();
                break;
            }
        }

        // Heights in metres above the body datum.
        public readonly float[] heights = new float[Width * Height];

        /// <summary>
        /// Fills heights from next onward until the grid is done or the budget is spent, and
        /// resumes at the same index the next frame. startedAt is set only on the first call, so
        /// the time in Source covers every frame of the build.
        /// </summary>
        private void Step()
        {
            if (startedAt < 0f) startedAt = Time.realtimeSinceStartup;
            watch.Restart();
            try
            {
                while (next < heights.Length)
                {
                    int x = next % Width, y = next / Width;
                    // Pixel centres, the shader's own convention.
                    double lat = (y + 0.5) / Height * 180.0 - 90.0;
                    double lon = (x + 0.5) / Width * 360.0 - 180.0;
                    double h = body.TerrainAltitude(lat, lon);
                    // The limit is 60 % of the radius: for a 600 km body, heights are held within
                    // 360 km either way.
                    double cap = body.Radius * 0.6;
                    if (double.IsNaN(h) || double.IsInfinity(h)) h = 0.0;
                    // A corrupt sample is clamped into range.
                    heights[next] = (float)(h > cap ? cap : h < -cap ? -cap : h);
                    next++;

                    // Zero only on every 64th sample, so the stopwatch is read once per 64
                    // queries.
                    if ((next & 63) != 0) continue;
                    if (watch.Elapsed.TotalMilliseconds >= BudgetMs) break;
                }
            }
            catch (Exception e)
            {
                // Failed stops Work from stepping this map again; heights keeps what was sampled,
                // but Ready stays false and no texture is made.
                Failed = true;
                Debug.LogWarning(string.Format(
                    "{0} {1}: terrain map stopped at {2:F0} % ({3}: {4}); " +
                    "the scaled-space model stays in use",
                    LogPrefix, body.bodyName, Progress * 100f, e.GetType().Name, e.Message));
                return;
            }

            if (next < heights.Length) return;

            Source = string.Format("built in {0:F0} s", Time.realtimeSinceStartup - startedAt);
            Save();
            Finish(Source);
        }

        public Texture2D Texture { get; private set; }
        public bool Ready { get; private set; }
        public bool Failed { get; private set; }
        public string Source { get; private set; } = "building";
        public float MinHeight { get; private set; }
        public float MaxHeight { get; private set; }
        public float Progress => (float)next / heights.Length;

        private float startedAt = -1f;

        /// <summary>
        /// Scans for MinHeight and MaxHeight, then copies heights byte for byte into an RFloat
        /// texture, linear and without mipmaps, so each texel is a height in metres. U repeats
        /// across the longitude seam and V clamps at the poles. Apply with its second argument true
        /// releases the CPU copy, so the texture cannot be read back from script afterwards.
        /// </summary>
        private void Finish(string how)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < heights.Length; i++)
            {
                if (heights[i] < lo) lo = heights[i];
                if (heights[i] > hi) hi = heights[i];
            }
            MinHeight = lo;
            MaxHeight = hi;

            Texture = new Texture2D(Width, Height, TextureFormat.RFloat, false, true);
            Texture.name = "RVA_terrain_" + body.bodyName;
            Texture.wrapModeU = TextureWrapMode.Repeat;
            Texture.wrapModeV = TextureWrapMode.Clamp;
            Texture.filterMode = FilterMode.Bilinear;
            // Four bytes per cell, 2,097,152 in all, the raw size LoadRawTextureData expects for
            // 1024x512 RFloat.
            var bytes = new byte[heights.Length * sizeof(float)];
            Buffer.BlockCopy(heights, 0, bytes, 0, bytes.Length);
            Texture.LoadRawTextureData(bytes);
            Texture.Apply(false, true);
            Ready = true;
            Log(string.Format(
                "{0}: terrain map {1}x{2} ready ({3}), surface from datum {4:+0;-0} m to datum {5:+0;-0} m",
                body.bodyName, Width, Height, how, lo, hi));
        }

        // ---- file ----

        private static string CacheDir => Path.Combine(KSPUtil.ApplicationRootPath,
            "GameData/RealisticVolumetricAurorae/PluginData/terrain");
        private string CachePath => Path.Combine(CacheDir, body.bodyName + ".rvaterrain");

        /// <summary>
        /// The 48 points follow a fixed pattern, so the values Save stores can be compared with
        /// fresh samples in TryLoad.
        /// </summary>
        private float[] Fingerprint()
        {
            var f = new float[FingerprintSamples];
            for (int i = 0; i < FingerprintSamples; i++)
            {
                // An even spread in sin(latitude), so the poles and both hemispheres count.
                double sinLat = 1.0 - 2.0 * (i + 0.5) / FingerprintSamples;
                double lon = i * 2.399963229728653;             // the golden angle
                double lat = Math.Asin(sinLat) * 180.0 / Math.PI;
                // Longitudes go back into -180..180.
                double lon180 = (lon % (Math.PI * 2.0)) / Math.PI * 180.0 - 180.0;
                f[i] = (float)body.TerrainAltitude(lat, lon180);
            }
            return f;
        }

        /// <summary>
        /// Reads the header in the order Save writes it and rejects the file on any mismatch of
        /// tag, version, size, radius (within 0.5 m) or a check point (within 2 m of a fresh
        /// sample). Heights are restored as 16-bit values times the stored scale. A file rejected
        /// by the final check has already written into heights, but next stays 0, so the build
        /// rewrites every cell.
        /// </summary>
        private bool TryLoad()
        {
            try
            {
                string path = CachePath;
                if (!File.Exists(path)) return false;
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    if (r.ReadInt32() != 0x54415652) return false;
                    if (r.ReadInt32() != FileVersion) return false;
                    if (r.ReadInt32() != Width) return false;
                    if (r.ReadInt32() != Height) return false;
                    if (Math.Abs(r.ReadDouble() - body.Radius) > 0.5) return false;
                    float[] check = Fingerprint();
                    for (int i = 0; i < FingerprintSamples; i++)
                    {
                        float expected = check[i];
                        float stored = r.ReadSingle();
                        if (Math.Abs(stored - expected) > 2.0f)
                        {
                            Log(string.Format(
                                "{0}: the terrain map on disk is for a different terrain " +
                                "({1:F0} m against {2:F0} m at check point {3}); building a new one",
                                body.bodyName, stored, expected, i));
                            return false;
                        }
                    }
                    float scale = r.ReadSingle();
                    byte[] data = r.ReadBytes(heights.Length * sizeof(short));
                    if (data.Length != heights.Length * sizeof(short)) return false;
                    var q = new short[heights.Length];
                    Buffer.BlockCopy(data, 0, q, 0, data.Length);
                    float hi = float.MinValue;
                    for (int i = 0; i < heights.Length; i++)
                    {
                        heights[i] = q[i] * scale;
                        if (heights[i] > hi) hi = heights[i];
                    }
                    // No check point may stand above the whole map's highest sample.
                    for (int i = 0; i < FingerprintSamples; i++)
                    {
                        // The 1 m allowance covers rounding from the 16-bit storage.
                        if (check[i] <= hi + 1f) continue;
                        Log(string.Format(
                            "{0}: the terrain map on disk tops out at datum +{1:F0} m, under its own " +
                            "check point {2} ({3:F0} m); building a new one",
                            body.bodyName, hi, i, check[i]));
                        return false;
                    }
                }
                // Marks every cell done, so Progress reads 1 and Step would have nothing left.
                next = heights.Length;
                Source = "PluginData/terrain";
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning(LogPrefix + " " + body.bodyName +
                    ": terrain map file not used (" + e.GetType().Name + ": " + e.Message + ")");
                return false;
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(CacheDir);
                float peak = 1f;
                for (int i = 0; i < heights.Length; i++)
                    peak = Mathf.Max(peak, Mathf.Abs(heights[i]));
                // The largest absolute height maps to 32000. Example: a peak of 8,000 m gives 0.25
                // m a step, so 1234.6 m is stored as 4938 and reads back as 1234.5 m. The peak
                // starts at 1, so the scale is never 0.
                float scale = peak / 32000f;
                var q = new short[heights.Length];
                for (int i = 0; i < heights.Length; i++)
                    q[i] = (short)Mathf.Clamp(Mathf.RoundToInt(heights[i] / scale),
                        -32000, 32000);
                using (var w = new BinaryWriter(File.Create(CachePath)))
                {
                    // This write order is the read order in TryLoad; both must change together.
                    w.Write(0x54415652);
                    w.Write(FileVersion);
                    w.Write(Width);
                    w.Write(Height);
                    w.Write(body.Radius);
                    foreach (float f in Fingerprint()) w.Write(f);
                    w.Write(scale);
                    var data = new byte[q.Length * sizeof(short)];
                    Buffer.BlockCopy(q, 0, data, 0, data.Length);
                    w.Write(data);
                }
                Log(string.Format("{0}: terrain map saved to PluginData/terrain/{1}.rvaterrain ({2} KB)",
                    body.bodyName, body.bodyName, q.Length * sizeof(short) / 1024));
            }
            catch (Exception e)
            {
                // Read-only install or a full disk: the map still works this session,
                // it just rebuilds next one.
                Debug.LogWarning(LogPrefix + " " + body.bodyName +
                    ": terrain map not saved (" + e.GetType().Name + ": " + e.Message +
                    "); it will be built again next session");
            }
        }

        // ---- the presentation relief mesh ----

        private static Mesh sphere;

        // A sphere with a UV that matches the terrain map texture's own mapping (u in
        // [0,1] = longitude / 360 starting at -180, v = (latitude + 90) / 180).
        public static Mesh Sphere
        {
            get
            {
                if (sphere != null) return sphere;
                int cols = SphereCols, rows = SphereRows;
                // The extra column repeats the first position with u = 1, giving the longitude
                // seam its own UVs so the texture does not run backwards across it.
                var verts = new Vector3[(cols + 1) * (rows + 1)];
                var uvs = new Vector2[verts.Length];
                for (int r = 0; r <= rows; r++)
                {
                    double lat = (double)r / rows * Math.PI - Math.PI / 2.0;   // -pi/2..pi/2
                    double cLat = Math.Cos(lat), sLat = Math.Sin(lat);
                    for (int c = 0; c <= cols; c++)
                    {
                        double lon = (double)c / cols * 2.0 * Math.PI - Math.PI;   // -pi..pi
                        int v = r * (cols + 1) + c;
                        // Latitude 0 longitude 0 lands on +X, the north pole on +Y and longitude
                        // 90 on +Z; Rotation depends on this layout.
                        verts[v] = new Vector3((float)(cLat * Math.Cos(lon)), (float)sLat,
                                               (float)(cLat * Math.Sin(lon)));
                        uvs[v] = new Vector2((float)c / cols, (float)r / rows);
                    }
                }
                var tris = new int[cols * rows * 6];
                int ti = 0;
                for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // a and b are neighbours on row r, d and e the same columns on row r + 1; each
                    // quad becomes two triangles.
                    int a = r * (cols + 1) + c, b = a + 1, d = a + cols + 1, e = d + 1;
                    tris[ti++] = a; tris[ti++] = d; tris[ti++] = b;
                    tris[ti++] = b; tris[ti++] = d; tris[ti++] = e;
                }
                sphere = new Mesh();
                sphere.name = "RVA_terrain_sphere";
                // 513 x 257 = 131,841 vertices, more than a 16-bit index can address.
                sphere.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                sphere.vertices = verts;
                sphere.uv = uvs;
                sphere.triangles = tris;
                // A cube of side 4 around the origin, enclosing the unit sphere with room to
                // spare.
                sphere.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
                // true releases the CPU-side copy after upload, so the mesh cannot be read or
                // edited from script later.
                sphere.UploadMeshData(true);
                return sphere;
            }
        }

        // Lines the sphere up with the body's own surface directions.
        public static Matrix4x4 Rotation(CelestialBody b)
        {
            // The columns are the body's surface directions at latitude 0 longitude 0, at the
            // north pole and at latitude 0 longitude 90, so the matrix carries the mesh's +X, +Y
            // and +Z onto them. No translation is set.
            Vector3 xAxis = ((Vector3)b.GetSurfaceNVector(0.0, 0.0)).normalized;
            Vector3 yAxis = ((Vector3)b.GetSurfaceNVector(90.0, 0.0)).normalized;
            Vector3 zAxis = ((Vector3)b.GetSurfaceNVector(0.0, 90.0)).normalized;
            var m = Matrix4x4.identity;
            m.SetColumn(0, new Vector4(xAxis.x, xAxis.y, xAxis.z, 0f));
            m.SetColumn(1, new Vector4(yAxis.x, yAxis.y, yAxis.z, 0f));
            m.SetColumn(2, new Vector4(zAxis.x, zAxis.y, zAxis.z, 0f));
            return m;
        }

        private static void Log(string m) => Debug.Log(LogPrefix + " " + m);
    }
}
