/*
 * Draws a volumetric aurora for one camera by recording two command buffers each time that camera
 * culls. The first renders a camera-centred sphere with the aurora material into three
 * reduced-size targets, optionally resolves them against a ping-ponged history, and the second
 * blits the result onto the camera target. LateUpdate drives setup and upkeep: it retries
 * initialisation until a camera is found, then keeps buffer sizes, history, event attachment and
 * blit parameters in step. Global Camera.onPreCull and onPreRender hooks, subscribed in TryInit
 * and removed in Teardown, do the per-frame recording and decide whether the volumetric cloud
 * buffer may be sampled. Without a blit shader or usable targets, a sphere primitive parented to
 * the camera draws the material directly, and reflection into the Atmosphere assembly, cached in
 * statics shared by all instances, detects volumetric clouds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using RVA;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/// <summary>
/// Renders the aurora sphere into a reduced-resolution buffer on the target camera and
/// composites it over the final image with a depth-aware upsample. Falls back to drawing the
/// sphere directly at full resolution when no blit shader is available or the buffers cannot be
/// created.
/// </summary>
public class AuroraRenderer : MonoBehaviour
{
    /// <summary>Codes for the camera events the aurora passes can be attached to.</summary>
    public const int EvAfterForwardAlpha = 0;
    public const int EvAfterImageEffects = 1;
    public const int EvBeforeImageEffects = 2;
    public const int EvBeforeForwardAlpha = 3;
    public const int EvAfterEverything = 4;
    public const int EvAfterForwardOpaque = 5;

    /// <summary>
    /// Indexed by the Ev codes above, so its length also bounds the valid code range used by Clamp
    /// and NameOf.
    /// </summary>
    public static readonly string[] EventNames = {
        "AfterForwardAlpha", "AfterImageEffects", "BeforeImageEffects",
        "BeforeForwardAlpha", "AfterEverything", "AfterForwardOpaque"
    };

    /// <summary>
    /// Maps a code to the Unity camera event; any code not listed, including 0 and out-of-range
    /// values such as 9, falls back to AfterForwardAlpha.
    /// </summary>
    public static CameraEvent EventFor(int code)
    {
        switch (code)
        {
            case EvAfterImageEffects: return CameraEvent.AfterImageEffects;
            case EvBeforeImageEffects: return CameraEvent.BeforeImageEffects;
            case EvBeforeForwardAlpha: return CameraEvent.BeforeForwardAlpha;
            case EvAfterEverything: return CameraEvent.AfterEverything;
            case EvAfterForwardOpaque: return CameraEvent.AfterForwardOpaque;
            default: return CameraEvent.AfterForwardAlpha;
        }
    }

    /// <summary>Where an event sits in the camera's own pass order.</summary>
    public static int Rank(int code)
    {
        // Ranks let callers compare events by when they run rather than by code value:
        // AfterForwardOpaque is code 5 but rank 0, the earliest. Unknown codes share rank 2 with
        // AfterForwardAlpha, matching the fallback in EventFor.
        switch (code)
        {
            case EvAfterForwardOpaque: return 0;
            case EvBeforeForwardAlpha: return 1;
            case EvAfterForwardAlpha: return 2;
            case EvBeforeImageEffects: return 3;
            case EvAfterImageEffects: return 4;
            case EvAfterEverything: return 5;
            default: return 2;
        }
    }

    public static string NameOf(int code)
    {
        // Out-of-range codes are shown as their number, so a code of 9 prints "9" and the status
        // line still reports what was asked for.
        if (code < 0 || code >= EventNames.Length) return code.ToString();
        return EventNames[code];
    }

    static int Clamp(int code)
    {
        // Any code outside 0..5, such as -1 or 7, becomes AfterForwardAlpha, the same event
        // EventFor would pick for it.
        if (code < 0 || code >= EventNames.Length) return EvAfterForwardAlpha;
        return code;
    }

    const string LogPrefix = "[RVA:Renderer]";
    /// <summary>
    /// Pass index in the blit material used to draw the occluder mesh into occluderDepth; the
    /// composite uses passes 0 and 1 and the temporal resolve uses pass 2.
    /// </summary>
    const int OccluderDepthPass = 3;

    public Material auroraMaterial;
    public string cameraName;             // camera to bind to by name, empty for the flight camera
    public Camera cameraOverride;
    public Material syncFrom;             // material whose properties are copied every cull
    public float syncScale = 1f;          // uniform scale applied to the synced radius and altitudes
    public Shader blitShader;
    public bool flipY;
    public bool auroraOnly;
    public bool bufferFlipY;
    public Transform occluder;
    public CelestialBody occluderBody;
    public CelestialBody planetBody;
    public float occluderRadius;
    public Mesh occluderMesh;
    public bool occluderMeshOn;
    public Texture2D occluderHeightMap;
    public float occluderDatum;
    public bool planetModelOn;
    public bool forceFar;
    /// <summary>
    /// Nonzero selects blit pass 1 for the composite and is also handed to the shader as
    /// _BlitDebug.
    /// </summary>
    public int blitDebug;
    public bool renderingEnabled = true;

    // Resolution of the aurora buffers relative to the camera (0.1 to 1)
    [Range(0.1f, 1f)]
    public float renderScale = 0.3f;
    /// <summary>
    /// Requested sphere radius in metres; TryInit clamps it between four times the near plane and
    /// half the far plane before it is used.
    /// </summary>
    public float meshRadius = 5000f;
    public float exposure = 1f;
    public float smoothing = 0.5f;
    public bool edgeAware = true;

    /// <summary>
    /// Stored as a code and clamped in Attach; the event actually used can be later than this, see
    /// CompositeEventCode.
    /// </summary>
    public int compositeEvent = EvBeforeForwardAlpha;

    // When EVE's volumetrics are present, the composite is moved to at least BeforeForwardAlpha
    // so their buffer can be read
    public bool cloudOcclusion = true;

    /// <summary>
    /// Sent to the blit shader as a float holding the numeric RenderTextureFormat value.
    /// </summary>
    public int cloudBufferFormat = (int)RenderTextureFormat.ARGBHalf;

    /// <summary>
    /// Turns on the camera depth texture and the material's _UseSceneDepth flag, and the edge-aware
    /// upsample is only enabled while it is set.
    /// </summary>
    public bool sceneDepthOcclusion = true;

    // Rotation and scale of the occluder mesh, placed at the occluder centre each cull
    public Matrix4x4 occluderMeshRS = Matrix4x4.identity;

    // Temporal accumulation
    public bool temporal = true;
    /// <summary>
    /// Clamped to 0..0.99 when sent as the x component of _TemporalParams.
    /// </summary>
    public float temporalWeight = 0.9f;
    /// <summary>
    /// Size of the history buffers relative to the aurora buffer, clamped to 1..4 and capped so
    /// history never exceeds the camera size; see EnsureHistory.
    /// </summary>
    public float temporalUpscale = 2f;
    /// <summary>
    /// This reaches the shader with a floor of 0.1, and temporalParallax below with a floor of 0.5.
    /// </summary>
    public float temporalClamp = 2f;
    public float temporalParallax = 3f;
    public float cloudGrazeBoost = 1f;

    // Camera altitude and the altitude above which EVE's volumetrics fade out, set by the controller
    public float cameraAltitudeM = -1f;
    /// <summary>
    /// Both start at -1; BufferLive only compares the two altitudes when the ceiling is above zero.
    /// </summary>
    public float volumetricsCeilingM = -1f;

    /// <summary>
    /// Rebuilt by UpdateStatus in buffered mode and set once by StartDirect in direct mode.
    /// </summary>
    public string Status { get; private set; } = "waiting for flight camera";

    // Occluder centre used in the latest cull
    public Vector3 OccluderCentre { get; private set; }

    // True while the occluder model depth was drawn this cull
    public bool OccluderDepthActive { get; private set; }

    /// <summary>Why the EVE buffer was not read this frame, empty if it was.</summary>
    public string OcclusionIdle { get; private set; } = "";
    /// <summary>
    /// Unscaled time of the last idle-reason log; it starts far enough back that the first change
    /// is logged at once.
    /// </summary>
    float idleLogged = -100f;

    // Flat cloud layers drawn this frame, for the status line
    public int Cloud2DLayers { get; private set; }
    public int Cloud2DScaledLayers { get; private set; }

    public bool Initialized => initialized;
    public bool DirectMode => directMode;
    public float LastPreCullMs { get; private set; }
    public Camera TargetCamera => farCam;

    /// <summary>
    /// Reflection cache shared by all instances: the cloud renderer type is looked up once, its
    /// fields once, and the last frame any renderer reported drawing is remembered across calls.
    /// </summary>
    static Type eveRendererType;
    static bool eveTypeSearched;
    static FieldInfo eveRenderingField;
    static FieldInfo eveVolumesField;
    static bool eveFieldsSearched;
    static bool eveFlagSeenTrue;
    static int eveFlagFrame = -10;

    public string cloudBody;

    /// <summary>
    /// Camera the buffers attach to; null until TryInit finds one, and a destroyed camera makes
    /// Sync tear everything down and start over.
    /// </summary>
    Camera farCam;
    /// <summary>
    /// Near colour with a 16-bit depth buffer, far colour, and a point-filtered two-channel float
    /// target, all the same size and bound together through auroraTargets.
    /// </summary>
    RenderTexture rt, rtFar, rtAux;
    RenderTargetIdentifier[] auroraTargets;
    RenderTexture occluderDepth;
    /// <summary>
    /// Counts reallocations of occluderDepth; the count appears in the log so repeated resizes show
    /// up.
    /// </summary>
    int occluderDepthAllocs;
    /// <summary>
    /// These readback resources are used only by DepthProbe and released in Teardown.
    /// </summary>
    RenderTexture probeRT;
    Texture2D modelTex;
    Texture2D probeTex;

    // Temporal history, ping-ponged between two entries
    readonly RenderTexture[] histNear = new RenderTexture[2];
    readonly RenderTexture[] histFar = new RenderTexture[2];
    readonly RenderTargetIdentifier[][] histTargets = new RenderTargetIdentifier[2][];
    int histIndex;            // entry holding the newest history, flips every frame
    bool histValid;
    int temporalFrame;        // drives the jitter sequence
    int lastRenderFrame = -10;// guards against the cull firing more than once per frame

    // Last frame's world-to-clip so the history can be reprojected
    Matrix4x4 prevVP, curVP;
    /// <summary>
    /// curVP is written after each buffered render and shifted into prevVP at the start of the next
    /// frame; the flags say whether each holds a temporal frame's matrix.
    /// </summary>
    bool prevVPValid, curVPValid;
    bool histWarned;

    Mesh sphereMesh;
    Material blitMaterial;
    CommandBuffer cbRender, cbBlit;
    GameObject directSphere;
    float radius;
    bool initialized;
    bool directMode;
    int findAttempts;
    /// <summary>
    /// Events the two command buffers are attached to, -1 when detached; Detach removes from these
    /// recorded events so it always undoes exactly what Attach added.
    /// </summary>
    int appliedRender = -1, appliedComposite = -1;
    /// <summary>
    /// Counts Sync calls; every 120th one repeats the camera lookup.
    /// </summary>
    int cameraRecheck;
    readonly Stopwatch preCullWatch = new Stopwatch();
    string cameraMode = "";
    /// <summary>
    /// Cached result of EveVolumetricsPresent, refreshed at most every 120 frames by
    /// RefreshEvePresence.
    /// </summary>
    bool eveVolumetrics;

    /// <summary>
    /// Frame in which the scaled space camera cleared and filled the flat cloud buffers, so the
    /// target camera's pass adds to them instead of clearing.
    /// </summary>
    int cloud2DClearedFrame = -1;
    /// <summary>
    /// Starts far in the past so the first unforced presence check is not throttled.
    /// </summary>
    int eveCheckFrame = -1000;

    /// <summary>
    /// Per-pixel cloud occlusion needs both the setting and volumetrics detected on some camera.
    /// </summary>
    bool OcclusionActive => cloudOcclusion && eveVolumetrics;

    /// <summary>
    /// Flat layers need occlusion enabled, a body name, and AuroraCloud2D reporting itself
    /// available.
    /// </summary>
    bool Cloud2DWanted => cloudOcclusion && !string.IsNullOrEmpty(cloudBody) && AuroraCloud2D.Available;

    // Flat cloud opacity buffers at half the camera size, plus the scaled space camera's buffer
    RenderTexture cloud2DBlack, cloud2DWhite;
    /// <summary>
    /// Buffer attached to the camera named "Camera ScaledSpace", holding the flat layers flagged as
    /// scaled.
    /// </summary>
    CommandBuffer cbCloud2DScaled;
    Camera cloud2DScaledCam;
    bool cloud2DScaledAttached;
    /// <summary>
    /// Incremented on each search attempt; the camera list is only scanned on counts 1, 31, 61 and
    /// so on.
    /// </summary>
    int cloud2DScaledCamSearch;

    /// <summary>Jitter offsets in units of one fragment.</summary>
    static readonly Vector2[] JitterSeq = {
        new Vector2( 0.000f, -0.1667f), new Vector2(-0.250f,  0.1667f),
        new Vector2( 0.250f, -0.3889f), new Vector2(-0.375f, -0.0556f),
        new Vector2( 0.125f,  0.2778f), new Vector2(-0.125f, -0.2778f),
        new Vector2( 0.375f,  0.0556f), new Vector2(-0.4375f, 0.3889f)
    };

    /// <summary>
    /// Initialisation is retried every frame until it succeeds; Sync only runs on later frames, so
    /// the frame that initialises does no upkeep.
    /// </summary>
    void LateUpdate()
    {
        if (!initialized)
        {
            TryInit();
            return;
        }
        Sync();
    }

    /// <summary>
    /// Keeps both flat cloud buffers at half the camera size, at least 8 by 8, so a 1920x1080
    /// camera gives 960x540. Only cloud2DBlack's size is compared before reuse, and the result is
    /// true only when both allocations exist.
    /// </summary>
    bool EnsureCloud2D(Camera cam)
    {
        int w = Mathf.Max(8, cam.pixelWidth / 2);
        int h = Mathf.Max(8, cam.pixelHeight / 2);
        if (cloud2DBlack != null && cloud2DBlack.width == w && cloud2DBlack.height == h) return true;
        Drop(ref cloud2DBlack);
        Drop(ref cloud2DWhite);
        cloud2DBlack = MakeRT("RVA_cloud2D_black", w, h, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
        cloud2DWhite = MakeRT("RVA_cloud2D_white", w, h, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
        if (cloud2DBlack != null && cloud2DWhite != null)
            Log(string.Format("flat cloud opacity buffers {0}x{1} x2", w, h));
        return cloud2DBlack != null && cloud2DWhite != null;
    }

    /// <summary>
    /// Records every layer whose scaled flag matches into the black-cleared buffer and again into
    /// the white-cleared one, using pass 0 of each layer's material. Clearing is optional so a
    /// second camera can add to buffers another camera already filled. Only the draws into the
    /// black buffer are counted, so the return value is the number of matching layers rather than
    /// draws.
    /// </summary>
    static int RecordCloud2D(CommandBuffer cb, RenderTexture black, RenderTexture white, List<AuroraCloud2D.Layer> layers, bool scaled, bool clear)
    {
        int drawn = 0;
        cb.SetRenderTarget(black);
        if (clear) cb.ClearRenderTarget(false, true, Color.black);
        foreach (AuroraCloud2D.Layer layer in layers)
        {
            if (layer.scaled == scaled && layer.renderer != null && layer.material != null)
            {
                cb.DrawRenderer(layer.renderer, layer.material, 0, 0);
                drawn++;
            }
        }
        cb.SetRenderTarget(white);
        if (clear) cb.ClearRenderTarget(false, true, Color.white);
        foreach (AuroraCloud2D.Layer layer in layers)
        {
            if (layer.scaled == scaled && layer.renderer != null && layer.material != null)
                cb.DrawRenderer(layer.renderer, layer.material, 0, 0);
        }
        return drawn;
    }

    /// <summary>
    /// Removes the scaled camera's buffer from AfterForwardAlpha, the event it was added to, before
    /// releasing it; exceptions during removal are ignored so the release still happens.
    /// </summary>
    void DropCloud2D()
    {
        if (cloud2DScaledAttached && cloud2DScaledCam != null && cbCloud2DScaled != null)
        {
            try { cloud2DScaledCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, cbCloud2DScaled); }
            catch { }
        }
        cloud2DScaledAttached = false;
        if (cbCloud2DScaled != null)
        {
            cbCloud2DScaled.Release();
            cbCloud2DScaled = null;
        }
        Drop(ref cloud2DBlack);
        Drop(ref cloud2DWhite);
    }

    /// <summary>
    /// Whether EVE's volumetric renderers draw this frame. Reads their renderingEnabled flag, or
    /// failing that whether any volumes were added; when neither can be read it answers true.
    /// </summary>
    static bool EveVolumetricsRendering(Camera cam)
    {
        // Without the renderer type, presence is false as well, so BufferLive has already returned
        // before reaching this call.
        if (eveRendererType == null) return false;
        // Fields are resolved once per process; a field of the wrong type is treated as absent,
        // which lets Flag cast renderingEnabled to bool and volumesAdded to ICollection.
        if (!eveFieldsSearched)
        {
            eveFieldsSearched = true;
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                eveRenderingField = eveRendererType.GetField("renderingEnabled", flags);
                if (eveRenderingField != null && eveRenderingField.FieldType != typeof(bool))
                    eveRenderingField = null;
                eveVolumesField = eveRendererType.GetField("volumesAdded", flags);
                if (eveVolumesField != null && !typeof(ICollection).IsAssignableFrom(eveVolumesField.FieldType))
                    eveVolumesField = null;
                Debug.Log("[RVA] EVE volumetrics renderer: per-frame state "
                    + (eveRenderingField != null ? "readable (renderingEnabled)"
                    : (eveVolumesField != null ? "readable (volumesAdded)"
                    : "not readable; the fade-out altitude from the configs decides alone")));
            }
            catch
            {
                eveRenderingField = null;
                eveVolumesField = null;
            }
        }
        if (eveRenderingField == null && eveVolumesField == null) return true; // nothing to read
        bool any = false, flag = false;
        try
        {
            // The given camera's own renderer decides when it has one; otherwise the first camera
            // whose renderer reports drawing settles the answer.
            Component ownRenderer = cam != null ? cam.GetComponent(eveRendererType) : null;
            if (ownRenderer != null)
            {
                any = true;
                flag = Flag(ownRenderer);
            }
            else
            {
                foreach (Camera c in Camera.allCameras)
                {
                    if (c == null) continue;
                    Component comp = c.GetComponent(eveRendererType);
                    if (comp == null) continue;
                    any = true;
                    if (Flag(comp)) { flag = true; break; }
                }
            }
        }
        catch { any = false; }
        // Remembers that a true reading has been seen, and in which frame.
        if (flag) { eveFlagSeenTrue = true; eveFlagFrame = Time.frameCount; }
        // True when no renderer was found, when no renderer has ever reported drawing, or when one
        // reports drawing now or did earlier in this frame. Only after some true reading does an
        // all-false frame give false: a flag true on frame 100 and false on frame 101 gives false
        // on 101, while a process that never reads true keeps answering true.
        return !any || !eveFlagSeenTrue || flag || eveFlagFrame == Time.frameCount;
    }

    /// <summary>
    /// Prefers the boolean field; otherwise a non-empty volume collection counts as drawing.
    /// Callers must have found at least one of the two fields.
    /// </summary>
    static bool Flag(Component comp)
    {
        if (eveRenderingField != null) return (bool)eveRenderingField.GetValue(comp);
        ICollection volumes = eveVolumesField.GetValue(comp) as ICollection;
        return volumes != null && volumes.Count > 0;
    }

    /// <summary>
    /// True if the EVE cloud buffer can be read this frame. False reports why (see OcclusionIdle).
    /// </summary>
    bool BufferLive(out string why)
    {
        // An empty reason is also returned when occlusion is simply inactive, so OcclusionIdle
        // only carries text for the two cases below.
        why = "";
        if (!OcclusionActive) return false;
        // Altitude is checked first: with a 140000 m ceiling, a camera at 150000 m reports "camera
        // 150 km up, above the volumetrics fade-out at 140 km". A ceiling of zero or less, such as
        // the default -1, skips this check.
        if (volumetricsCeilingM > 0f && cameraAltitudeM >= volumetricsCeilingM)
        {
            why = "camera " + (cameraAltitudeM / 1000f).ToString("F0") + " km up, above the volumetrics fade-out at "
                + (volumetricsCeilingM / 1000f).ToString("F0") + " km";
            return false;
        }
        if (!EveVolumetricsRendering(farCam))
        {
            why = "EVE is not rendering volumetrics on this camera this frame";
            return false;
        }
        return true;
    }

    /// <summary>True while EVE is present at all (cameras carry its volumetrics component).</summary>
    static bool EveVolumetricsPresent()
    {
        // The assembly scan runs once per process; if the type is not found, every later call
        // returns false without looking at cameras.
        if (!eveTypeSearched)
        {
            eveTypeSearched = true;
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    if (asm.GetName().Name == "Atmosphere")
                    {
                        eveRendererType = asm.GetType("Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer");
                        break;
                    }
            }
            catch { eveRendererType = null; }
        }
        if (eveRendererType == null) return false;
        // Presence means at least one enabled camera currently carries the renderer component.
        foreach (Camera c in Camera.allCameras)
            if (c != null && c.GetComponent(eveRendererType) != null) return true;
        return false;
    }

    /// <summary>
    /// Throttled to one check per 120 frames unless forced. A change in presence can move the
    /// composite event through CompositeEventCode, so the buffers are reattached when their events
    /// no longer match and the status is rebuilt.
    /// </summary>
    void RefreshEvePresence(bool force)
    {
        if (!force && Time.frameCount - eveCheckFrame < 120) return;
        eveCheckFrame = Time.frameCount;
        bool v = EveVolumetricsPresent();
        if (v != eveVolumetrics)
        {
            eveVolumetrics = v;
            if (initialized && !directMode)
            {
                if (AttachmentStale()) Attach();
                UpdateStatus();
                Log(Status);
            }
        }
    }

    /// <summary>
    /// While cloud occlusion is active the composite may not run earlier than BeforeForwardAlpha:
    /// asking for AfterForwardOpaque (rank 0) gives BeforeForwardAlpha (rank 1), while
    /// BeforeImageEffects (rank 3) is kept.
    /// </summary>
    int CompositeEventCode()
    {
        int code = Clamp(compositeEvent);
        if (OcclusionActive && Rank(code) < Rank(EvBeforeForwardAlpha)) code = EvBeforeForwardAlpha;
        return code;
    }

    /// <summary>
    /// The aurora renders no later than AfterForwardAlpha and never after the composite: a
    /// composite at BeforeImageEffects renders at AfterForwardAlpha, while a composite at
    /// AfterForwardOpaque or BeforeForwardAlpha renders at that same event.
    /// </summary>
    int RenderEventCode()
    {
        int code = CompositeEventCode();
        if (Rank(code) >= Rank(EvAfterForwardAlpha)) return EvAfterForwardAlpha;
        return code;
    }

    /// <summary>
    /// Does nothing until a material is set and a camera is found. The camera is needed first for
    /// the radius clamp and buffer sizes, the hooks are subscribed before the fallback choice so
    /// direct mode gets them too, and initialized is set only after the command buffers are
    /// attached.
    /// </summary>
    void TryInit()
    {
        if (auroraMaterial == null) return;
        farCam = FindTargetCamera(out cameraMode);
        if (farCam == null)
        {
            findAttempts++;
            // Logs the wait on attempt 300 and every 3000th attempt, listing each enabled camera
            // with its far plane.
            if (findAttempts == 300 || findAttempts % 3000 == 0)
            {
                List<string> names = new List<string>();
                foreach (Camera c in Camera.allCameras)
                    if (c != null) names.Add(string.Format("{0} (far {1:F0} m)", c.name, c.farClipPlane));
                Log(string.Format("Still waiting for the {0} after {1} frames. Enabled cameras: {2}",
                    string.IsNullOrEmpty(cameraName) ? "flight camera" : "'" + cameraName + "' camera",
                    findAttempts, string.Join(", ", names.ToArray())));
            }
            return;
        }
        if (findAttempts > 0)
            Log(string.Format("Camera '{0}' found after {1} frames", farCam.name, findAttempts));

        // Keeps the sphere inside the clip range: with meshRadius 5000, near 0.3 and far 750000
        // the bounds are 1.2 and 375000, so 5000 is kept.
        radius = Mathf.Clamp(meshRadius, farCam.nearClipPlane * 4f, farCam.farClipPlane * 0.5f);
        sphereMesh = GetSphereMesh();
        RefreshEvePresence(true);
        // Only adds the depth flag, leaving any other depth texture modes on the camera untouched.
        if (sceneDepthOcclusion) farCam.depthTextureMode |= DepthTextureMode.Depth;
        auroraMaterial.SetFloat("_UseSceneDepth", sceneDepthOcclusion ? 1f : 0f);
        // A buffer smaller than the screen needs the flight camera forced into a render texture
        if (string.IsNullOrEmpty(cameraName) && cameraOverride == null)
            farCam.forceIntoRenderTexture = true;

        // Static events fire for every camera, so both handlers filter by camera, and Teardown
        // must unsubscribe them.
        Camera.onPreCull += OnAnyCameraPreCull;
        Camera.onPreRender += OnAnyCameraPreRender;

        if (blitShader == null)
        {
            Log("No blit shader in bundle, direct full-res mode");
            StartDirect();
            return;
        }
        if (!CreateRenderTextures())
        {
            Log("Render texture creation failed, direct full-res mode");
            StartDirect();
            return;
        }
        // A private instance of the blit shader; Teardown destroys it.
        blitMaterial = new Material(blitShader);
        PushBlitParams();
        cbRender = new CommandBuffer { name = "RVA render" };
        cbBlit = new CommandBuffer { name = "RVA composite" };
        // Needs blitMaterial and both command buffers to exist, which is why it comes after their
        // creation.
        Attach();
        initialized = true;
        UpdateStatus();
        Log(Status);
        Log(DumpCameraInfo());
    }

    /// <summary>
    /// _FarSplit is 0 here and 1 on the buffered path. The primitive sphere has a diameter of one
    /// unit, so scaling by twice the radius gives the clamped radius; its collider is removed,
    /// shadows and probes are turned off, and parenting at zero offset keeps it on the camera.
    /// </summary>
    void StartDirect()
    {
        auroraMaterial.SetFloat("_FarSplit", 0f);
        directSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        directSphere.name = "AuroraVolumeDirect";
        directSphere.layer = 0;
        Collider col = directSphere.GetComponent<Collider>();
        if (col != null) Object.Destroy(col);
        directSphere.transform.SetParent(farCam.transform, false);
        directSphere.transform.localPosition = Vector3.zero;
        directSphere.transform.localRotation = Quaternion.identity;
        directSphere.transform.localScale = Vector3.one * radius * 2f;
        MeshRenderer mr = directSphere.GetComponent<MeshRenderer>();
        mr.sharedMaterial = auroraMaterial;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = LightProbeUsage.Off;
        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        directMode = true;
        initialized = true;
        Status = string.Format("DIRECT full-res mode (no tonemap), mesh radius {0:F0} m on '{1}'", radius, farCam.name);
        Log(Status);
    }

    /// <summary>
    /// Borrows the built-in sphere mesh from a temporary primitive; the GameObject is destroyed but
    /// its shared mesh is kept and reused for every draw.
    /// </summary>
    static Mesh GetSphereMesh()
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
        go.SetActive(false);
        Object.Destroy(go);
        return mesh;
    }

    /// <summary>
    /// Clamp-wrapped with no mips; returns null when Create fails, so callers treat null as
    /// allocation failure.
    /// </summary>
    static RenderTexture MakeRT(string name, int w, int h, int depth, RenderTextureFormat fmt, FilterMode filter)
    {
        RenderTexture tex = new RenderTexture(w, h, depth, fmt);
        tex.name = name;
        tex.filterMode = filter;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.useMipMap = false;
        tex.autoGenerateMips = false;
        if (!tex.Create()) return null;
        return tex;
    }

    /// <summary>
    /// Releases the GPU memory, destroys the object and nulls the caller's field through ref, so
    /// calling it again on the same field does nothing.
    /// </summary>
    static void Drop(ref RenderTexture t)
    {
        if (t == null) return;
        t.Release();
        Object.Destroy(t);
        t = null;
    }

    /// <summary>
    /// Buffer size is the camera size times renderScale, at least 8: 1920x1080 at 0.3 gives
    /// 576x324. It returns false at the first failed allocation, and drops the history because the
    /// history size is derived from rt.
    /// </summary>
    bool CreateRenderTextures()
    {
        int w = Mathf.Max(8, Mathf.RoundToInt(farCam.pixelWidth * renderScale));
        int h = Mathf.Max(8, Mathf.RoundToInt(farCam.pixelHeight * renderScale));
        Drop(ref rt);
        Drop(ref rtFar);
        Drop(ref rtAux);
        rt = MakeRT("RVA_RT", w, h, 16, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
        if (rt == null) return false;
        rtFar = MakeRT("RVA_RT_far", w, h, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
        if (rtFar == null) return false;
        rtAux = MakeRT("RVA_RT_aux", w, h, 0, RenderTextureFormat.RGFloat, FilterMode.Point);
        if (rtAux == null) return false;
        // This order fixes the render target slots used by the aurora draw: near in 0, far in 1,
        // aux in 2.
        auroraTargets = new RenderTargetIdentifier[] { rt, rtFar, rtAux };
        DropHistory();
        return true;
    }

    /// <summary>
    /// Clearing histValid makes the next resolve treat the history as empty.
    /// </summary>
    void DropHistory()
    {
        for (int i = 0; i < 2; i++)
        {
            Drop(ref histNear[i]);
            Drop(ref histFar[i]);
            histTargets[i] = null;
        }
        histValid = false;
    }

    /// <summary>
    /// History is rt's size times the clamped upscale, capped at the camera size. A 576x324 buffer
    /// with temporalUpscale 2 on a 1920x1080 camera gives 1152x648; at renderScale 0.6 the buffer
    /// is 1152x648, the cap is about 1.67, and history becomes 1920x1080.
    /// </summary>
    bool EnsureHistory()
    {
        if (rt == null) return false;
        float upscale = Mathf.Clamp(temporalUpscale, 1f, 4f);
        upscale = Mathf.Min(upscale, Mathf.Min((float)farCam.pixelWidth / rt.width, (float)farCam.pixelHeight / rt.height));
        int w = Mathf.Max(8, Mathf.RoundToInt(rt.width * upscale));
        int h = Mathf.Max(8, Mathf.RoundToInt(rt.height * upscale));
        // Only entry 0 is compared; both entries are always created or dropped together here.
        if (histNear[0] != null && histNear[0].width == w && histNear[0].height == h) return true;
        DropHistory();
        for (int i = 0; i < 2; i++)
        {
            histNear[i] = MakeRT("RVA_hist_near" + i, w, h, 16, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
            histFar[i] = MakeRT("RVA_hist_far" + i, w, h, 0, RenderTextureFormat.ARGBHalf, FilterMode.Bilinear);
            if (histNear[i] == null || histFar[i] == null)
            {
                DropHistory();
                return false;
            }
            histTargets[i] = new RenderTargetIdentifier[] { histNear[i], histFar[i] };
        }
        // Freshly created buffers hold nothing yet, so the first resolve must not count them as
        // valid history.
        histValid = false;
        return true;
    }

    /// <summary>
    /// False until EnsureHistory has succeeded, so temporal can be on while history is still
    /// pending.
    /// </summary>
    bool TemporalActive => temporal && !directMode && histNear[0] != null && histNear[1] != null;

    /// <summary>
    /// Sized to the larger of the aurora buffer and the camera, at least 8, as a single-channel
    /// float target with point filtering, and reallocated only when that size changes.
    /// </summary>
    bool EnsureOccluderDepth(Camera cam)
    {
        if (rt == null) return false;
        int w = Mathf.Max(8, Mathf.Max(rt.width, cam.pixelWidth));
        int h = Mathf.Max(8, Mathf.Max(rt.height, cam.pixelHeight));
        if (occluderDepth != null && occluderDepth.width == w && occluderDepth.height == h) return true;
        Drop(ref occluderDepth);
        occluderDepth = MakeRT("RVA_occluder_depth", w, h, 0, RenderTextureFormat.RFloat, FilterMode.Point);
        occluderDepthAllocs++;
        if (occluderDepth != null)
            Log(string.Format("occluder model depth buffer {0}x{1} (allocation {2}; camera {3}x{4}, aurora buffer {5}x{6})",
                w, h, occluderDepthAllocs, cam.pixelWidth, cam.pixelHeight, rt.width, rt.height));
        return occluderDepth != null;
    }

    /// <summary>
    /// Always detaches first so a buffer is never on two events. cbRender is added before cbBlit,
    /// so when both share an event the render commands are queued ahead of the composite.
    /// </summary>
    void Attach()
    {
        Detach();
        compositeEvent = Clamp(compositeEvent);
        int render = RenderEventCode();
        int composite = CompositeEventCode();
        farCam.AddCommandBuffer(EventFor(render), cbRender);
        appliedRender = render;
        farCam.AddCommandBuffer(EventFor(composite), cbBlit);
        appliedComposite = composite;
    }

    /// <summary>
    /// Without a camera nothing can be removed, so only the recorded events are reset.
    /// </summary>
    void Detach()
    {
        if (farCam == null)
        {
            appliedRender = appliedComposite = -1;
            return;
        }
        if (cbRender != null && appliedRender >= 0) farCam.RemoveCommandBuffer(EventFor(appliedRender), cbRender);
        if (cbBlit != null && appliedComposite >= 0) farCam.RemoveCommandBuffer(EventFor(appliedComposite), cbBlit);
        appliedRender = appliedComposite = -1;
    }

    /// <summary>
    /// True when the settings or cloud presence now call for different events than the ones the
    /// buffers sit on.
    /// </summary>
    bool AttachmentStale()
    {
        return appliedRender != RenderEventCode() || appliedComposite != CompositeEventCode();
    }

    /// <summary>
    /// Runs just before the target camera renders, after its pre-cull recording, and only switches
    /// the blit's _CloudOcclusion flag; a changed reason updates the status and logs at most once
    /// per 10 seconds of unscaled time.
    /// </summary>
    void OnAnyCameraPreRender(Camera cam)
    {
        if (cam != farCam || !initialized || !renderingEnabled || directMode || blitMaterial == null || cbBlit == null) return;
        string why;
        bool live = BufferLive(out why);
        blitMaterial.SetFloat("_CloudOcclusion", live ? 1f : 0f);
        // Comparing with the stored reason keeps the status rebuild and log to frames where the
        // reason changes.
        if (why != OcclusionIdle)
        {
            OcclusionIdle = why;
            UpdateStatus();
            if (Time.unscaledTime - idleLogged > 10f)
            {
                idleLogged = Time.unscaledTime;
                Log(why.Length > 0 ? "volumetrics buffer not read (" + why + "), flat layers only" : "volumetrics buffer live again");
            }
        }
    }

    /// <summary>
    /// Rebuilds both command buffers every time the target camera culls, so they always hold the
    /// current frame's state; other cameras matter only when they are the scaled space camera.
    /// </summary>
    void OnAnyCameraPreCull(Camera cam)
    {
        if (!initialized) return;

        if (cam != farCam)
        {
            // The scaled space camera records its own flat cloud layers first
            if (cam == cloud2DScaledCam && renderingEnabled && !directMode && cbCloud2DScaled != null && cloud2DBlack != null)
            {
                // Cleared on every cull so old draws never replay; when flat layers are not wanted
                // the buffer stays empty.
                cbCloud2DScaled.Clear();
                if (Cloud2DWanted)
                {
                    List<AuroraCloud2D.Layer> scaledLayers = AuroraCloud2D.Layers(cloudBody);
                    // This pass clears both buffers and records the scaled layers, and stamps the
                    // frame so the target camera's pass adds to them.
                    Cloud2DScaledLayers = RecordCloud2D(cbCloud2DScaled, cloud2DBlack, cloud2DWhite, scaledLayers, true, true);
                    cloud2DClearedFrame = Time.frameCount;
                }
            }
            return;
        }

        if (directMode && directSphere != null && directSphere.activeSelf != renderingEnabled)
            directSphere.SetActive(renderingEnabled);
        // With rendering off both buffers are emptied but stay attached, so nothing is drawn until
        // rendering resumes.
        if (!renderingEnabled)
        {
            if (cbRender != null)
            {
                cbRender.Clear();
                cbBlit.Clear();
            }
            return;
        }

        preCullWatch.Restart();

        // All properties are copied first, then the five length values are rescaled from the
        // source: with syncScale 0.5 a source radius of 600000 becomes 300000. _UseSceneDepth is
        // set again because the copy overwrote it.
        if (syncFrom != null)
        {
            auroraMaterial.CopyPropertiesFromMaterial(syncFrom);
            if (syncScale != 1f)
            {
                auroraMaterial.SetFloat("_SphereRadius", syncFrom.GetFloat("_SphereRadius") * syncScale);
                auroraMaterial.SetFloat("_AltBase", syncFrom.GetFloat("_AltBase") * syncScale);
                auroraMaterial.SetFloat("_AltTop", syncFrom.GetFloat("_AltTop") * syncScale);
                auroraMaterial.SetFloat("_CloudTopAlt", syncFrom.GetFloat("_CloudTopAlt") * syncScale);
                auroraMaterial.SetFloat("_CloudBaseAlt", syncFrom.GetFloat("_CloudBaseAlt") * syncScale);
            }
            auroraMaterial.SetFloat("_UseSceneDepth", sceneDepthOcclusion ? 1f : 0f);
        }

        Transform parent = transform.parent;
        // The planet centre comes from planetBody, else the parent transform, else the origin;
        // _PlanetCenter is only written when one of the first two exists.
        Vector3 planetCentre = planetBody != null ? (Vector3)planetBody.position
            : parent != null ? parent.position : Vector3.zero;
        if (planetBody != null || parent != null)
            auroraMaterial.SetVector("_PlanetCenter", new Vector4(planetCentre.x, planetCentre.y, planetCentre.z, 0f));

        // The planet becomes the occluder only when the model is on and no other occluder
        // transform or body is set.
        bool planetOccluder = planetModelOn && occluder == null && occluderBody == null;
        Vector3 occluderCentre = occluderBody != null ? (Vector3)occluderBody.position
            : occluder != null ? occluder.position
            : planetOccluder ? planetCentre : Vector3.zero;
        // Rotation and scale come from AuroraTerrainMap when a height map is set, else from
        // ScaledAuroraInstance; an exception keeps the previous matrix.
        if (planetOccluder && planetBody != null)
        {
            try
            {
                occluderMeshRS = occluderHeightMap != null
                    ? AuroraTerrainMap.Rotation(planetBody)
                    : ScaledAuroraInstance.ScaledMeshRS(planetBody);
            }
            catch { }
        }
        OccluderCentre = occluderCentre;

        // The sphere occluder needs an explicit transform or body and a positive radius; _Occluder
        // holds its centre relative to the planet with the radius in w, and all zero means none.
        bool occluderSphere = (occluder != null || occluderBody != null) && occluderRadius > 0f;
        if (occluderSphere)
        {
            Vector3 rel = occluderCentre - planetCentre;
            auroraMaterial.SetVector("_Occluder", new Vector4(rel.x, rel.y, rel.z, occluderRadius));
        }
        else
        {
            auroraMaterial.SetVector("_Occluder", Vector4.zero);
        }
        auroraMaterial.SetFloat("_ForceFar", forceFar ? 1f : 0f);

        // Angle spanned by one buffer row: with a 60 degree field of view and 324 rows,
        // 2*tan(30)/324 is about 0.00356. Without buffers the camera height is used.
        int bufferHeight = rt != null ? rt.height : Mathf.Max(cam.pixelHeight, 1);
        float tanHalfFov = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        auroraMaterial.SetFloat("_PixelAngle", 2f * tanHalfFov / bufferHeight);

        // Direct mode and incomplete setup stop here, after the material state that the direct
        // sphere also reads.
        if (directMode || cbRender == null || cbBlit == null || rt == null || rtFar == null || rtAux == null) return;

        // Advance the temporal state once per frame
        if (Time.frameCount != lastRenderFrame)
        {
            // A skipped frame, or the first one, breaks continuity, so history and the stored
            // matrix are invalidated before they are shifted.
            if (Time.frameCount - lastRenderFrame != 1)
            {
                histValid = false;
                curVPValid = false;
            }
            // Last frame's matrix becomes the previous one and the write index flips, so the entry
            // written last frame is read now.
            prevVP = curVP;
            prevVPValid = curVPValid;
            curVPValid = false;
            histIndex = 1 - histIndex;
            temporalFrame++;
            lastRenderFrame = Time.frameCount;
        }

        // With accumulation off, no history or previous matrix may be used, even if they were
        // valid before.
        bool temporalOn = TemporalActive;
        if (!temporalOn)
        {
            histValid = false;
            prevVPValid = false;
        }
        // Jitter cycles through the eight JitterSeq entries; the offset advances by 0.618034
        // modulo 1, giving 0.618 on frame 1 and 0.236 on frame 2.
        Vector2 jitter = temporalOn ? JitterSeq[temporalFrame & 7] : Vector2.zero;
        float temporalOffset = temporalOn ? Mathf.Repeat(0.618034f * temporalFrame, 1f) : 0f;
        float tanHalfFovX = tanHalfFov * cam.aspect;

        cbRender.Clear();
        // Converts the fragment offset to view-plane tangent units: one buffer fragment spans
        // 2*tanHalfFov/height vertically and the aspect-scaled equivalent horizontally.
        cbRender.SetGlobalVector("_RayJitter", new Vector4(
            jitter.x * 2f * tanHalfFovX / rt.width, jitter.y * 2f * tanHalfFov / rt.height, 0f, 0f));
        cbRender.SetGlobalFloat("_TemporalOffset", temporalOffset);

        // Flat cloud layers
        bool cloud2DOn = Cloud2DWanted && EnsureCloud2D(cam);
        if (cloud2DOn)
        {
            if (cloud2DScaledCam == null)
            {
                if (++cloud2DScaledCamSearch % 30 == 1)
                {
                    foreach (Camera c in Camera.allCameras)
                    {
                        if (c != null && c.name == "Camera ScaledSpace")
                        {
                            cloud2DScaledCam = c;
                            break;
                        }
                    }
                }
            }
            // Attached once, at AfterForwardAlpha, the same event DropCloud2D removes it from.
            if (cloud2DScaledCam != null && !cloud2DScaledAttached)
            {
                if (cbCloud2DScaled == null) cbCloud2DScaled = new CommandBuffer { name = "RVA flat clouds (scaled)" };
                cloud2DScaledCam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cbCloud2DScaled);
                cloud2DScaledAttached = true;
                Log("flat cloud layers in scaled space drawn on '" + cloud2DScaledCam.name + "'");
            }
            List<AuroraCloud2D.Layer> layers = AuroraCloud2D.Layers(cloudBody);
            // If the scaled camera did not fill the buffers this frame, its count is zeroed and
            // this pass clears them itself; otherwise the near layers are drawn over its results
            // and both counts are summed.
            bool clearedThisFrame = cloud2DClearedFrame == Time.frameCount;
            if (!clearedThisFrame) Cloud2DScaledLayers = 0;
            Cloud2DLayers = RecordCloud2D(cbRender, cloud2DBlack, cloud2DWhite, layers, false, !clearedThisFrame) + Cloud2DScaledLayers;
            blitMaterial.SetTexture("_Cloud2DBlack", cloud2DBlack);
            blitMaterial.SetTexture("_Cloud2DWhite", cloud2DWhite);
        }
        else
        {
            Cloud2DLayers = 0;
        }
        blitMaterial.SetFloat("_Cloud2DOn", cloud2DOn ? 1f : 0f);

        // Occluder model depth
        bool occluderDepthOn = occluderMeshOn && occluderMesh != null && (occluderSphere || planetOccluder)
            && EnsureOccluderDepth(cam);
        // The occluder mesh is drawn with blit pass 3 into a cleared float target, placed at the
        // occluder centre times occluderMeshRS; both materials then receive the target.
        if (occluderDepthOn)
        {
            cbRender.SetRenderTarget(occluderDepth);
            cbRender.ClearRenderTarget(false, true, Color.clear);
            blitMaterial.SetTexture("_OccluderHeightMap", occluderHeightMap);
            blitMaterial.SetVector("_OccluderHeightParams", new Vector4(occluderDatum, occluderHeightMap != null ? 1f : 0f, 0f, 0f));
            cbRender.DrawMesh(occluderMesh, Matrix4x4.Translate(occluderCentre) * occluderMeshRS, blitMaterial, 0, OccluderDepthPass);
            auroraMaterial.SetTexture("_OccluderDepth", occluderDepth);
            blitMaterial.SetTexture("_LimbModelDepth", occluderDepth);
        }
        // Holds the aurora buffer texel size and the on flag, so the material can tell whether
        // occluderDepth is current.
        auroraMaterial.SetVector("_OccluderDepthParams", new Vector4(1f / rt.width, 1f / rt.height, occluderDepthOn ? 1f : 0f, 0f));
        blitMaterial.SetFloat("_LimbModelOn", occluderDepthOn ? 1f : 0f);
        OccluderDepthActive = occluderDepthOn;

        // Aurora volume into the near, far and aux buffers
        cbRender.SetRenderTarget(rtFar);
        // Far and aux clear colour only; rt also clears its depth, which the multiple-target draw
        // below uses as its depth buffer.
        cbRender.ClearRenderTarget(false, true, Color.clear);
        cbRender.SetRenderTarget(rtAux);
        cbRender.ClearRenderTarget(false, true, Color.clear);
        cbRender.SetRenderTarget(rt);
        cbRender.ClearRenderTarget(true, true, Color.clear);
        // Set to 1 only on this path, where the draw writes all three targets at once.
        auroraMaterial.SetFloat("_FarSplit", 1f);
        cbRender.SetRenderTarget(auroraTargets, rt);
        // The sphere follows the camera position without rotation, scaled to the clamped radius.
        Matrix4x4 sphereMatrix = Matrix4x4.TRS(cam.transform.position, Quaternion.identity, Vector3.one * radius * 2f);
        cbRender.DrawMesh(sphereMesh, sphereMatrix, auroraMaterial, 0, 0);

        // World-to-clip for positions given relative to the planet centre; stored as curVP for the
        // next frame's reprojection.
        Matrix4x4 viewProj = cam.projectionMatrix * cam.worldToCameraMatrix * Matrix4x4.Translate(planetCentre);
        Vector3 camRel = cam.transform.position - planetCentre;
        float sphereRadius = auroraMaterial.GetFloat("_SphereRadius");
        blitMaterial.SetFloat("_CloudGraze", cloudGrazeBoost);
        blitMaterial.SetFloat("_BlitDebug", blitDebug);

        // Distance to the horizon of the occluder (or the aurora sphere)
        float capRadius = occluderSphere ? occluderRadius : sphereRadius;
        Vector3 capCentre = occluderSphere ? occluderCentre : planetCentre;
        float capDistance = (cam.transform.position - capCentre).magnitude;
        // Horizon distance is sqrt(d^2 - r^2), zero when inside: r 600000 m and d 700000 m give
        // about 360555 m, so _GroundCapKm becomes (1.5*360555 + 0.2*600000)/1000, about 660.8 km.
        float horizon = Mathf.Sqrt(Mathf.Max(capDistance * capDistance - capRadius * capRadius, 0f));
        blitMaterial.SetFloat("_GroundCapKm", (1.5f * horizon + 0.2f * capRadius) * 0.001f);

        RenderTexture nearSource = rt;
        RenderTexture farSource = rtFar;
        // With history, pass 2 reads the current buffers and the read pair and writes the write
        // pair, and the composite then samples the written pair instead of the raw buffers.
        if (temporalOn)
        {
            int write = histIndex;
            int read = 1 - histIndex;
            // Shell radius is the sphere radius plus the mean of the base and top altitudes.
            float shellRadius = sphereRadius + 0.5f * (auroraMaterial.GetFloat("_AltBase") + auroraMaterial.GetFloat("_AltTop"));
            blitMaterial.SetTexture("_CurNear", rt);
            blitMaterial.SetTexture("_CurFar", rtFar);
            blitMaterial.SetTexture("_CurAux", rtAux);
            blitMaterial.SetTexture("_HistNear", histNear[read]);
            blitMaterial.SetTexture("_HistFar", histFar[read]);
            blitMaterial.SetVector("_CurTexelSize", new Vector4(1f / rt.width, 1f / rt.height, rt.width, rt.height));
            blitMaterial.SetVector("_HistTexelSize", new Vector4(
                1f / histNear[write].width, 1f / histNear[write].height, histNear[write].width, histNear[write].height));
            blitMaterial.SetVector("_TemporalJitter", new Vector4(jitter.x, jitter.y, 0f, 0f));
            // x is the history weight, y the clamp, w is 1 only when both the history and the
            // previous matrix are valid.
            blitMaterial.SetVector("_TemporalParams", new Vector4(
                Mathf.Clamp(temporalWeight, 0f, 0.99f), Mathf.Max(temporalClamp, 0.1f), 2.469f,
                histValid && prevVPValid ? 1f : 0f));
            float parallax = Mathf.Max(temporalParallax, 0.5f);
            blitMaterial.SetVector("_TemporalParams2", new Vector4(0.25f * parallax, parallax, 0f, 0f));
            blitMaterial.SetVector("_CamPosRel", new Vector4(camRel.x, camRel.y, camRel.z, 0f));
            blitMaterial.SetVector("_ShellParams", new Vector4(shellRadius, shellRadius * 20f, 0f, 0f));
            // Without a previous matrix the current one is passed in its place.
            blitMaterial.SetMatrix("_PrevVP", prevVPValid ? prevVP : viewProj);
            cbRender.SetRenderTarget(histTargets[write], histNear[write]);
            cbRender.DrawProcedural(Matrix4x4.identity, blitMaterial, 2, MeshTopology.Triangles, 3);
            nearSource = histNear[write];
            farSource = histFar[write];
            histValid = true;
        }
        // Ends with the camera target bound so later commands on that event draw to the camera
        // again.
        cbRender.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        curVP = viewProj;
        // The matrix only counts as usable history when this frame ran the temporal pass.
        curVPValid = temporalOn;

        // Composite
        blitMaterial.SetTexture("_FarTex", farSource);
        cbBlit.Clear();
        // Pass 1 when auroraOnly or blitDebug is set, otherwise pass 0.
        cbBlit.Blit(nearSource, BuiltinRenderTextureType.CameraTarget, blitMaterial, auroraOnly || blitDebug > 0 ? 1 : 0);
        cbBlit.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);

        preCullWatch.Stop();
        LastPreCullMs = (float)preCullWatch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Runs every LateUpdate from Sync. _GroundCapKm is reset to a very large value here and
    /// overwritten on each buffered pre-cull. _NearDepthKm is 5 percent of the sphere radius:
    /// 600000 m gives 30 km, which is also the fallback when the property is absent.
    /// </summary>
    void PushBlitParams()
    {
        if (blitMaterial == null) return;
        blitMaterial.SetFloat("_Exposure", exposure);
        blitMaterial.SetFloat("_FlipY", flipY ? 1f : 0f);
        blitMaterial.SetFloat("_Smoothing", smoothing);
        // The edge-aware flag needs scene depth too, since it is only sent as 1 when both settings
        // are on.
        blitMaterial.SetFloat("_EdgeAware", edgeAware && sceneDepthOcclusion ? 1f : 0f);
        blitMaterial.SetFloat("_NearDepthKm", auroraMaterial != null && auroraMaterial.HasProperty("_SphereRadius")
            ? auroraMaterial.GetFloat("_SphereRadius") * 0.05f / 1000f : 30f);
        blitMaterial.SetFloat("_GrabFlipY", bufferFlipY ? 1f : 0f);
        blitMaterial.SetFloat("_CloudBufferFormat", cloudBufferFormat);
        blitMaterial.SetFloat("_GroundCapKm", 1e7f);
    }

    /// <summary>
    /// Upkeep once running: a destroyed camera triggers a full teardown and reinitialisation, a
    /// size change rebuilds the buffers, history follows the temporal setting, and presence and
    /// attachment are refreshed.
    /// </summary>
    void Sync()
    {
        if (farCam == null)
        {
            Teardown();
            initialized = false;
            return;
        }
        if (directMode) return;

        int w = Mathf.Max(8, Mathf.RoundToInt(farCam.pixelWidth * renderScale));
        int h = Mathf.Max(8, Mathf.RoundToInt(farCam.pixelHeight * renderScale));
        // A failed rebuild skips the rest of this frame's upkeep and is retried on the next call.
        if (rt == null || rt.width != w || rt.height != h)
        {
            if (!CreateRenderTextures())
            {
                Log("Render texture re-creation failed");
                return;
            }
            UpdateStatus();
        }

        if (temporal)
        {
            // The failure is logged once; TemporalActive stays false while history is missing.
            if (!EnsureHistory() && !histWarned)
            {
                histWarned = true;
                Log("Temporal history buffers could not be created, accumulation off");
            }
        }
        else if (histNear[0] != null)
        {
            DropHistory();
        }

        RefreshEvePresence(false);
        if (AttachmentStale())
        {
            Attach();
            UpdateStatus();
            Log(Status);
        }
        PushBlitParams();
        auroraMaterial.SetFloat("_UseSceneDepth", sceneDepthOcclusion ? 1f : 0f);
        if (sceneDepthOcclusion && (farCam.depthTextureMode & DepthTextureMode.Depth) == 0)
            farCam.depthTextureMode |= DepthTextureMode.Depth;

        // Every 120 updates the camera lookup is repeated; a different result tears everything
        // down so the next LateUpdate runs TryInit again.
        if (++cameraRecheck >= 120)
        {
            cameraRecheck = 0;
            string mode;
            Camera found = FindTargetCamera(out mode);
            if (found != null && found != farCam)
            {
                Log("Camera changed ('" + farCam.name + "' -> '" + found.name + "', " + mode + "), re-initialising");
                Teardown();
                initialized = false;
            }
        }
    }

    /// <summary>
    /// Returns early in direct mode, where rt is null, so the text set by StartDirect stays.
    /// </summary>
    void UpdateStatus()
    {
        if (rt == null) return;
        int composite = CompositeEventCode();
        // Notes when occlusion moved the composite later than requested.
        string moved = composite != Clamp(compositeEvent)
            ? " (asked for " + NameOf(Clamp(compositeEvent)) + ", cloud occlusion needs EVE's buffer from AfterForwardOpaque)"
            : "";
        string cloud = cloudOcclusion
            ? (OcclusionActive
                ? (OcclusionIdle.Length > 0
                    ? "volumetrics buffer not read (" + OcclusionIdle + ")"
                    : "volumetrics per pixel (EVE buffer) with the horizon boost")
                : "no EVE volumetrics on any camera")
              + "; flat layers "
              + (Cloud2DWanted
                ? string.Format("{0} drawn ({1} in scaled space)", Cloud2DLayers, Cloud2DScaledLayers)
                : AuroraCloud2D.Available ? "none (no body)" : "off (" + AuroraCloud2D.Why + ")")
            : "off";
        Status = string.Format("low-res mode: RT {0}x{1} x3 (scale {2:F2}), render @ {3}, composite @ {4}{5}, cloud occlusion {6}, mesh radius {7:F0} m, camera '{8}' ({9}), depth occlusion {10}",
            rt.width, rt.height, renderScale, NameOf(RenderEventCode()), NameOf(composite), moved, cloud,
            radius, farCam.name, cameraMode, sceneDepthOcclusion ? "on" : "off");
    }

    /// <summary>
    /// Empty in direct mode or before initialisation; otherwise reports whether history is pending
    /// or filling.
    /// </summary>
    public string PerfStatus
    {
        get
        {
            if (!initialized || directMode) return "";
            if (!TemporalActive)
                return temporal ? "temporal history pending" : "temporal accumulation off";
            return string.Format("temporal history {0}x{1} x2, weight {2:F2}, clamp {3:F1} sigma, parallax limit {4:F1} texels{5}",
                histNear[0].width, histNear[0].height, temporalWeight, temporalClamp, temporalParallax,
                histValid ? "" : " (filling)");
        }
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns cameras on assets and inactive objects, so only scene
    /// cameras that are enabled and active are listed, sorted by depth, with their components and
    /// (off) on disabled behaviours. The target camera's command buffers are then listed per event
    /// in order.
    /// </summary>
    public string DumpCameraInfo()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Camera / command-buffer dump:");
        try
        {
            Camera[] cameras = Resources.FindObjectsOfTypeAll<Camera>();
            Array.Sort(cameras, (a, b) => a.depth.CompareTo(b.depth));
            foreach (Camera c in cameras)
            {
                if (c == null) continue;
                if (!c.gameObject.scene.IsValid()) continue;
                if (!(c.enabled && c.gameObject.activeInHierarchy)) continue;
                sb.AppendLine(string.Format("  camera '{0}' depth {1:F1} ENABLED near {2:F2} far {3:F0} clear {4} HDR {5} target {6} mask 0x{7:X8}",
                    c.name, c.depth, c.nearClipPlane, c.farClipPlane, c.clearFlags, c.allowHDR,
                    c.targetTexture != null ? c.targetTexture.name : "screen", c.cullingMask));
                StringBuilder comps = new StringBuilder();
                foreach (Component comp in c.GetComponents<Component>())
                {
                    if (comp == null || comp is Transform || comp is Camera) continue;
                    comps.Append(comp.GetType().FullName);
                    Behaviour behaviour = comp as Behaviour;
                    comps.Append(behaviour != null && !behaviour.enabled ? "(off) " : " ");
                }
                if (comps.Length > 0) sb.AppendLine(string.Format("      components: {0}", comps));
            }
            if (farCam != null)
            {
                sb.AppendLine("  command buffers on '" + farCam.name + "' (execution order within each event):");
                foreach (CameraEvent ev in Enum.GetValues(typeof(CameraEvent)))
                {
                    CommandBuffer[] buffers = farCam.GetCommandBuffers(ev);
                    if (buffers == null || buffers.Length == 0) continue;
                    sb.Append(string.Format("    {0}:", ev));
                    foreach (CommandBuffer cb in buffers)
                        sb.Append(string.Format("  [{0} {1} B]", cb.name, cb.sizeInBytes));
                    sb.AppendLine();
                }
                sb.AppendLine(string.Format("  depthTextureMode {0}, forceIntoRenderTexture {1}", farCam.depthTextureMode, farCam.forceIntoRenderTexture));
            }
        }
        catch (Exception e)
        {
            sb.AppendLine("  (dump failed: " + e.Message + ")");
        }
        return sb.ToString();
    }

    /// <summary>
    /// First enabled camera with exactly this name, or null.
    /// </summary>
    static Camera FindCamera(string name)
    {
        foreach (Camera c in Camera.allCameras)
            if (c != null && c.name == name) return c;
        return null;
    }

    /// <summary>
    /// Precedence is the override, then the named camera, then the flight camera search; mode names
    /// the choice for the status line.
    /// </summary>
    Camera FindTargetCamera(out string mode)
    {
        if (cameraOverride != null)
        {
            mode = "given camera";
            return cameraOverride;
        }
        if (!string.IsNullOrEmpty(cameraName))
        {
            mode = cameraName;
            return FindCamera(cameraName);
        }
        return FindFlightCamera(out mode);
    }

    /// <summary>"Camera 01" in two-camera mode, otherwise "Camera 00" when its far plane shows it is
    /// the unified camera.</summary>
    static Camera FindFlightCamera(out string mode)
    {
        // Camera 00 only counts with a far plane beyond 50000 m; otherwise null is returned and
        // TryInit keeps waiting.
        Camera far = FindCamera("Camera 01");
        if (far != null)
        {
            mode = "two-camera mode";
            return far;
        }
        Camera unified = FindCamera("Camera 00");
        if (unified != null && unified.farClipPlane > 50000f)
        {
            mode = "unified camera mode";
            return unified;
        }
        mode = "";
        return null;
    }

    /// <summary>
    /// Copies the whole globally bound depth texture into a float render texture and reads it back
    /// into probeTex, which ProbePoint samples; the previously active render texture is restored
    /// afterwards.
    /// </summary>
    public string DepthProbe(Vector2 screenPos)
    {
        if (farCam == null) return "depth probe: no camera yet";
        Texture depthTex = Shader.GetGlobalTexture("_CameraDepthTexture");
        if (depthTex == null) return "depth probe: no _CameraDepthTexture is bound";
        int w = Mathf.Max(depthTex.width, 1);
        int h = Mathf.Max(depthTex.height, 1);
        if (probeRT == null || probeRT.width != w || probeRT.height != h)
        {
            Drop(ref probeRT);
            probeRT = new RenderTexture(w, h, 0, RenderTextureFormat.RFloat);
            probeRT.Create();
        }
        if (probeTex == null)
            probeTex = new Texture2D(w, h, TextureFormat.RFloat, false, true);
        else if (probeTex.width != w || probeTex.height != h)
            probeTex.Resize(w, h);

        Graphics.Blit(depthTex, probeRT);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = probeRT;
        probeTex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
        probeTex.Apply();
        RenderTexture.active = previous;

        bool reversed = SystemInfo.usesReversedZBuffer;
        float near = farCam.nearClipPlane;
        float far = farCam.farClipPlane;
        StringBuilder sb = new StringBuilder();
        sb.Append(string.Format("depth texture {0}x{1} ({2}) as bound in Update, which may be another camera's; camera '{3}' near {4:F2} far {5:F0}, reversed-Z {6}, ",
                w, h, depthTex.graphicsFormat, farCam.name, near, far, reversed)
            + string.Format("depthTextureMode {0}, clear {1}, screen {2}x{3}",
                farCam.depthTextureMode, farCam.clearFlags, Screen.width, Screen.height));

        Vector4 occ = auroraMaterial != null ? auroraMaterial.GetVector("_Occluder") : Vector4.zero;
        Vector4 planetCentre = auroraMaterial != null ? auroraMaterial.GetVector("_PlanetCenter") : Vector4.zero;
        sb.Append(string.Format("; occluder sphere {0:F0} m", occ.w));

        // The occluder buffer is read at the mouse once per row orientation. A value v is shown as
        // 0.001/v km, that is 1/v metres, so 0.00001 reads as 100.0 km and zero as nothing.
        if (occluderDepth != null && OccluderDepthActive)
        {
            if (modelTex == null) modelTex = new Texture2D(1, 1, TextureFormat.RFloat, false, true);
            int px = Mathf.Clamp((int)(screenPos.x / Screen.width * occluderDepth.width), 0, occluderDepth.width - 1);
            int py = Mathf.Clamp((int)(screenPos.y / Screen.height * occluderDepth.height), 0, occluderDepth.height - 1);
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = occluderDepth;
            modelTex.ReadPixels(new Rect(px, py, 1f, 1f), 0, 0);
            modelTex.Apply();
            float fromBottom = modelTex.GetPixel(0, 0).r;
            modelTex.ReadPixels(new Rect(px, occluderDepth.height - 1 - py, 1f, 1f), 0, 0);
            modelTex.Apply();
            float fromTop = modelTex.GetPixel(0, 0).r;
            RenderTexture.active = active;
            sb.Append(string.Format("; model buffer {0}x{1} at the mouse: {2} (buffer row counted from the top, the one that lines up with the screen), {3} (counted from the bottom); aurora buffer {4}x{5}",
                occluderDepth.width, occluderDepth.height,
                fromTop > 0f ? (0.001f / fromTop).ToString("F1") + " km" : "nothing",
                fromBottom > 0f ? (0.001f / fromBottom).ToString("F1") + " km" : "nothing",
                rt.width, rt.height));
        }
        else
        {
            sb.Append("; model buffer: " + (occluderMeshOn ? "wanted but not drawn" : "off"));
        }

        ProbePoint(sb, "mouse", screenPos, w, h, reversed, near, far, occ, planetCentre);
        // Nine extra samples at 20, 50 and 80 percent of the screen on each axis.
        for (int gy = 0; gy < 3; gy++)
            for (int gx = 0; gx < 3; gx++)
                ProbePoint(sb, string.Format("grid {0},{1}", gx, gy),
                    new Vector2(Screen.width * (0.2f + 0.3f * gx), Screen.height * (0.2f + 0.3f * gy)),
                    w, h, reversed, near, far, occ, planetCentre);
        return sb.ToString();
    }

    /// <summary>
    /// Converts a raw depth sample to eye depth with both the reversed and forward formulas and
    /// reports the one matching the platform. With near 1 and far 1000, forward raw 1 gives 1000
    /// and raw 0 gives 1; reversed maps raw 0 to 1000 and raw 1 to 1.
    /// </summary>
    void ProbePoint(StringBuilder sb, string label, Vector2 sp, int w, int h, bool rev, float n, float f, Vector4 occ, Vector4 pc)
    {
        int x = Mathf.Clamp((int)(sp.x / Screen.width * w), 0, w - 1);
        int y = Mathf.Clamp((int)(sp.y / Screen.height * h), 0, h - 1);
        float raw = probeTex.GetPixel(x, y).r;
        float linearReversed = 1f / ((-1f + f / n) / f * raw + 1f / f);
        float linearForward = 1f / ((1f - f / n) / f * raw + f / n / f);
        float linear = rev ? linearReversed : linearForward;
        Ray ray = farCam.ScreenPointToRay(new Vector3(sp.x, sp.y, 0f));
        // Eye depth divided by the cosine to the forward axis gives the distance along the ray;
        // the cosine is floored at 0.05 to avoid huge values near the edges.
        float along = linear / Mathf.Max(Vector3.Dot(ray.direction, farCam.transform.forward), 0.05f);
        // The hit point is relative to the planet centre, the same frame _Occluder uses.
        Vector3 hit = farCam.transform.position - new Vector3(pc.x, pc.y, pc.z) + ray.direction * along;
        string occluderInfo = "";
        // A hit between 0.85 and 1.02 times the occluder radius from its centre is labelled
        // GROUND.
        if (occ.w > 0f)
        {
            float dist = (hit - new Vector3(occ.x, occ.y, occ.z)).magnitude;
            occluderInfo = string.Format(", {0:F1} km from the occluder's centre ({1:F3} x sphere): {2}",
                dist / 1000f, dist / occ.w, dist < occ.w * 1.02f && dist > occ.w * 0.85f ? "GROUND" : "sky");
        }
        sb.Append(string.Format("\n  {0} ({1},{2}): raw {3:G6}, linear {4:F0} m (the other convention {5:F0} m){6}{7}{8}",
            label, x, y, raw, linear, rev ? linearForward : linearReversed,
            linear < f * 0.98f ? "" : " = far plane", linear < 100f ? " NEAR" : "", occluderInfo));
    }

    /// <summary>
    /// Releases everything the renderer allocated and unsubscribes both camera hooks; Detach runs
    /// before the buffers are released so they are removed from the camera first. initialized is
    /// left for the callers to reset.
    /// </summary>
    void Teardown()
    {
        if (probeRT != null)
        {
            probeRT.Release();
            Object.Destroy(probeRT);
            probeRT = null;
        }
        if (probeTex != null)
        {
            Object.Destroy(probeTex);
            probeTex = null;
        }
        if (modelTex != null)
        {
            Object.Destroy(modelTex);
            modelTex = null;
        }
        Camera.onPreCull -= OnAnyCameraPreCull;
        Camera.onPreRender -= OnAnyCameraPreRender;
        Detach();
        if (cbRender != null)
        {
            cbRender.Release();
            cbRender = null;
        }
        if (cbBlit != null)
        {
            cbBlit.Release();
            cbBlit = null;
        }
        if (directSphere != null)
        {
            Object.Destroy(directSphere);
            directSphere = null;
        }
        if (blitMaterial != null)
        {
            Object.Destroy(blitMaterial);
            blitMaterial = null;
        }
        Drop(ref rt);
        Drop(ref rtFar);
        Drop(ref rtAux);
        Drop(ref occluderDepth);
        DropCloud2D();
        DropHistory();
        auroraTargets = null;
        OccluderDepthActive = false;
        directMode = false;
        prevVPValid = curVPValid = false;
    }

    /// <summary>
    /// Teardown also unsubscribes the static hooks, so no handler outlives the component.
    /// </summary>
    void OnDestroy()
    {
        Teardown();
    }

    static void Log(string m)
    {
        Debug.Log(LogPrefix + " " + m);
    }
}
