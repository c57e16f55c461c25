using System;
using System.Threading;
using UnityEngine;

// Precomputes per-longitude meander and border quantities for the aurora shader into a float
// texture bound as _MeanderTex.
//
// For each of the six ribbon groups the table covers (3 arcs x 2 hemispheres), RES longitude
// columns hold the noise-driven meander shift (stored offset by 0.5), a flare intensity, a width
// noise value and the folded ribbon latitude. A separate CPU-side array holds the ribbon weight
// for the same rows and columns.
//
// In play mode with threading on, a worker thread bakes the whole table into the back buffer;
// the main thread swaps the buffers and uploads when a bake is ready. Otherwise the main thread
// bakes a few rows per frame into the front buffer.
[ExecuteAlways]
public class AuroraMeanderTexture : MonoBehaviour
{
    public Material auroraMaterial;
    /// <summary>
    /// Changing this at runtime makes Update reallocate the texture and all buffers.
    /// </summary>
    [Range(32, 1024)] public int resolution = 256;
    public bool threaded = true;
    [Range(1, 6)] public int rowsPerFrame = 1;

    // Per-arc noise seed offsets and latitude offsets (the latter scaled by band spacing).
    static readonly float[] BandSeedOffsets = { 0.0f, 73.41f, 218.93f };
    static readonly float[] BandLatOffsets = { 0.0f, -0.05f, +0.04f };

    /// <summary>
    /// Row index = arc x 2 + hemisphere, so rows 0..5 run arc 0 north, arc 0 south, arc 1 north,
    /// and so on.
    /// </summary>
    const int Rows = 6;

    struct BakeParams
    {
        public float t, noiseScale, latCenter, spacing, foldStrength, foldScale, independence;
    }

    Texture2D tex;
    float[] front, back;
    float[] wFront, wBack;      // ribbon-core weight, same rows/columns as the shift table
    int nextRow;

    Thread worker;
    AutoResetEvent kick;
    /// <summary>
    /// Handoff rule: the worker writes back/wBack only between a kick and setting ready, and the
    /// main thread swaps only once ready is true. The two threads therefore never touch the same
    /// buffer at once.
    /// </summary>
    volatile bool running, ready;
    BakeParams reqParams;
    volatile float lastBakeMs;
    volatile string workerError;
    bool workerFailed;
    int uploadsThisSecond, uploadsPerSecond;
    float secondStart;

    /// <summary>The table the shader reads as _MeanderTex. Null until allocated.</summary>
    public Texture2D Texture { get { return tex; } }
    public int LastUploadFrame { get; private set; }
    public float LastBakeMs { get { return lastBakeMs; } }
    public string Status
    {
        get
        {
            if (tex == null) return "no texture";
            bool async = threaded && Application.isPlaying && !workerFailed;
            if (!async)
                return string.Format("{0}x{1}, main thread, {2} row(s)/frame",
                    tex.width, Rows, Mathf.Clamp(rowsPerFrame, 1, Rows)) + (workerFailed ? " (worker failed: " + workerError + ")" : "");
            return string.Format("{0}x{1}, worker thread, bake {2:F1} ms, {3} uploads/s",
                tex.width, Rows, lastBakeMs, uploadsPerSecond);
        }
    }

    void OnEnable() { Allocate(); }
    void OnDisable() { StopWorker(); Release(); }

    void Allocate()
    {
        StopWorker();
        Release();
        resolution = Mathf.Clamp(resolution, 32, 1024);
        // One float texel per column and row, linear (no sRGB conversion), no mipmaps.
        tex = new Texture2D(resolution, Rows, TextureFormat.RGBAFloat, false, true);
        tex.name = "RVA_MeanderLUT";
        tex.wrapModeU = TextureWrapMode.Repeat;          // longitude
        tex.wrapModeV = TextureWrapMode.Clamp;           // arc, hemisphere
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Four floats per texel, laid out as (row x res + column) x 4 to match SetPixelData.
        front = new float[resolution * Rows * 4];
        back = new float[resolution * Rows * 4];
        wFront = new float[resolution * Rows];
        wBack = new float[resolution * Rows];
        // 0.5 means zero shift once the stored offset is removed; weight 1 means a full ribbon.
        for (int i = 0; i < front.Length; i++) { front[i] = 0.5f; back[i] = 0.5f; }
        for (int i = 0; i < wFront.Length; i++) { wFront[i] = 1f; wBack[i] = 1f; }
        BakeAll(front, wFront, resolution, CurrentParams()); // synchronous first fill: no frame with a blank table
        nextRow = 0;
        Upload();
        Bind();
    }

    void Release()
    {
        if (tex != null)
        {
            if (Application.isPlaying) Destroy(tex); else DestroyImmediate(tex);
            tex = null;
        }
    }

    void Update()
    {
        if (auroraMaterial == null) return;
        // Returns right after reallocating, because Allocate has already baked, uploaded and bound
        // this frame.
        if (tex == null || tex.width != Mathf.Clamp(resolution, 32, 1024)) { Allocate(); return; }

        var bp = CurrentParams();
        if (threaded && Application.isPlaying && !workerFailed)
        {
            if (worker == null) StartWorker(bp);
            else if (!worker.IsAlive && running)
            {
                // The worker ended on its own, so WorkerLoop caught an exception. Nothing in this
                // class clears workerFailed, so this component stays on main-thread baking.
                workerFailed = true;
                Log("Meander worker thread stopped" + (workerError != null ? ": " + workerError : "") + ", baking on the main thread instead");
                StopWorker();
            }
            // The worker reads the material only through the parameter snapshot in reqParams.
            if (ready)
            {
                var t = front; front = back; back = t;
                var w = wFront; wFront = wBack; wBack = w;
                ready = false;
                Upload();
                CountUpload();
                // The next request is queued only after the swap. The displayed table therefore
                // always comes from parameters at least one frame old.
                reqParams = bp;
                kick.Set();
            }
        }
        else
        {
            if (worker != null) StopWorker();
            // The main-thread path refreshes only some rows each frame. At one row per frame a
            // full table takes six frames, so rows can come from different times.
            int per = Mathf.Clamp(rowsPerFrame, 1, Rows);
            for (int i = 0; i < per; i++)
            {
                BakeRow(front, wFront, resolution, nextRow, bp);
                nextRow = (nextRow + 1) % Rows;
            }
            Upload();
            CountUpload();
        }
        Bind();
    }

    void CountUpload()
    {
        LastUploadFrame = Time.frameCount;
        uploadsThisSecond++;
        float now = Time.unscaledTime;
        if (now - secondStart >= 1f) { uploadsPerSecond = uploadsThisSecond; uploadsThisSecond = 0; secondStart = now; }
    }

    void StartWorker(BakeParams bp)
    {
        StopWorker();
        kick = new AutoResetEvent(false);
        running = true; ready = false;
        reqParams = bp;
        // A background thread cannot keep the process alive. Below-normal priority keeps it behind
        // the main thread.
        worker = new Thread(WorkerLoop) { IsBackground = true, Name = "RealisticVolumetricAurorae meander LUT", Priority = System.Threading.ThreadPriority.BelowNormal };
        worker.Start();
        kick.Set();                                      // first bake into the back buffer
    }

    void StopWorker()
    {
        if (worker == null) return;
        running = false;
        // Set wakes the worker from WaitOne so it can see running is false; Join waits at most one
        // second.
        try { kick.Set(); worker.Join(1000); }
        catch { }
        worker = null;
        try { kick.Dispose(); } catch { }
        kick = null;
        ready = false;
    }

    void WorkerLoop()
    {
        var sw = new System.Diagnostics.Stopwatch();
        try
        {
            while (running)
            {
                kick.WaitOne();
                if (!running) break;
                // Buffers and parameters are captured once, so a whole bake uses a single
                // snapshot.
                float[] dst = back; float[] wdst = wBack; BakeParams bp = reqParams;
                // Resolution comes from the buffer, not the field (e.g. 6144 floats / 24 = 256
                // columns), so an inspector change mid-bake cannot mismatch the two.
                int res = dst.Length / (Rows * 4);
                sw.Restart();
                BakeAll(dst, wdst, res, bp);
                sw.Stop();
                lastBakeMs = (float)sw.Elapsed.TotalMilliseconds;
                ready = true;
            }
        }
        catch (Exception e) { workerError = e.GetType().Name + ": " + e.Message; }
    }

    static void BakeAll(float[] dst, float[] wdst, int res, BakeParams bp)
    {
        for (int row = 0; row < Rows; row++) BakeRow(dst, wdst, res, row, bp);
    }

    static void BakeRow(float[] dst, float[] wdst, int res, int row, BakeParams bp)
    {
        // Rows pair up per arc: band 0..2, with the hemisphere alternating.
        int band = row / 2;
        int hemi = row % 2;                               // 0 = north half, 1 = south half
        float seed = BandSeedOffsets[band];
        // The southern half adds a noise offset of 500 for its own meander and width. The flare
        // uses the bare seed, so both halves share flare sites.
        float offs = seed + (hemi == 1 ? 500.0f : 0.0f);
        // mean ribbon latitude for this arc
        float latMean = bp.latCenter + BandLatOffsets[band] * bp.spacing;

        int rowBase = row * res * 4;
        float dLon = 1.0f / res;
        for (int i = 0; i < res; i++)
        {
            // Column centres span -pi..pi; at res 256, column 0 sits at about -3.129 rad.
            float lon = ((i + 0.5f) * dLon - 0.5f) * Mathf.PI * 2.0f;
            int idx = rowBase + i * 4;
            float shift = AuroraNoise.BandShift(lon, bp.t, offs, bp.noiseScale);
            // Stored with +0.5; Sample subtracts it again.
            dst[idx]     = shift + 0.5f;
            dst[idx + 1] = AuroraNoise.Flare01(lon, bp.t, seed, bp.noiseScale);
            dst[idx + 2] = AuroraNoise.WidthNoise01(lon, bp.t, offs, bp.noiseScale);
            // Ribbon presence is evaluated on even columns only; odd columns are filled below
            // with the midpoint of their neighbours.
            if ((i & 1) == 0)
            {
                RibbonPresence(lon, latMean + shift, bp.t, hemi,
                               bp.foldStrength, bp.foldScale, seed, bp.independence,
                               12, out float latEff, out float weight);
                dst[idx + 3]         = latEff;
                wdst[row * res + i]  = weight;
            }
        }
        // The last odd column averages with column 0, matching the repeat wrap in longitude.
        for (int i = 1; i < res; i += 2)
        {
            int idx     = rowBase + i * 4;
            int prevIdx = rowBase + (i - 1) * 4;
            int nextIdx = rowBase + ((i + 1) % res) * 4;
            dst[idx + 3]        = 0.5f * (dst[prevIdx + 3] + dst[nextIdx + 3]);
            wdst[row * res + i] = 0.5f * (wdst[row * res + i - 1] + wdst[row * res + (i + 1) % res]);
        }
    }

    static void RibbonPresence(float longitudeRad, float latMean, float t, int hemi,
                               float foldStrength, float foldScale, float seedOffset, float independence,
                               int steps, out float latEff, out float weight)
    {
        AuroraNoise.RibbonPresence(longitudeRad, latMean, t, hemi, foldStrength, foldScale,
                                   seedOffset, independence, steps, out latEff, out weight);
    }

    /// <summary>
    /// Host reader for the baked table, for tools that mirror the shader's per-group ribbon sampling.
    /// Wraps in longitude, matching the texture's repeat wrap mode in longitude.
    /// Returns false (all outputs left at their defaults) while the table is not
    /// allocated or its CPU-side mirror has been released.
    /// </summary>
    public bool Sample(int band, int hemi, float longitudeRad,
                       out float shift, out float flare01, out float width01,
                       out float ribbonLat, out float ribbonWeight)
    {
        shift = 0f; flare01 = 0.5f; width01 = 0.5f; ribbonLat = 0f; ribbonWeight = 1f;
        if (front == null || wFront == null || tex == null) return false;
        int res = tex.width;
        if (res < 2 || front.Length < res * Rows * 4) return false;
        int row = Mathf.Clamp(band, 0, 2) * 2 + Mathf.Clamp(hemi, 0, 1);
        // Maps longitude to u in 0..1, shifts by half a texel to match the column centres, then
        // wraps into 0..res. Longitude -pi gives tx -0.5, which wraps to res - 0.5: half the last
        // column, half column 0.
        float u = longitudeRad / (Mathf.PI * 2.0f) + 0.5f;
        float tx = u * res - 0.5f;
        float wrappedTx = tx - Mathf.Floor(tx / res) * res;
        // The % res guards against wrappedTx landing exactly on res through rounding.
        int c0 = Mathf.FloorToInt(wrappedTx) % res;
        int c1 = (c0 + 1) % res;
        float f = wrappedTx - Mathf.Floor(wrappedTx);
        int b0 = (row * res + c0) * 4;
        int b1 = (row * res + c1) * 4;
        shift       = Mathf.Lerp(front[b0],     front[b1],     f) - 0.5f;
        flare01     = Mathf.Lerp(front[b0 + 1], front[b1 + 1], f);
        width01     = Mathf.Lerp(front[b0 + 2], front[b1 + 2], f);
        ribbonLat   = Mathf.Lerp(front[b0 + 3], front[b1 + 3], f);
        ribbonWeight = Mathf.Lerp(wFront[row * res + c0], wFront[row * res + c1], f);
        return true;
    }

    void Bind()
    {
        // Sets the texture only when the material currently holds a different one.
        if (auroraMaterial != null && tex != null && auroraMaterial.GetTexture("_MeanderTex") != tex)
            auroraMaterial.SetTexture("_MeanderTex", tex);
    }

    BakeParams CurrentParams()
    {
        // Defaults used when no material is assigned; t and independence stay 0.
        var bp = new BakeParams { noiseScale = 2.5f, latCenter = 0.65f, spacing = 1f, foldStrength = 0f, foldScale = 1f };
        if (auroraMaterial == null) return bp;
        bp.t = auroraMaterial.GetFloat("_AnimTime");
        bp.noiseScale = auroraMaterial.GetFloat("_NoiseScale");
        bp.latCenter = auroraMaterial.GetFloat("_LatCenter");
        bp.spacing = auroraMaterial.GetFloat("_BandSpacing");
        bp.foldStrength = auroraMaterial.GetFloat("_FoldStrength");
        bp.foldScale = auroraMaterial.GetFloat("_FoldScale");
        bp.independence = auroraMaterial.GetFloat("_BandIndependence");
        return bp;
    }

    void Upload()
    {
        if (tex == null) return;
        tex.SetPixelData(front, 0);
        // No mipmap update, and the texture stays readable so later SetPixelData calls keep
        // working.
        tex.Apply(false, false);
    }

    static void Log(string m) { Debug.Log("[RVA:MeanderLUT] " + m); }
}
