/*
 * Draws an in-game Unity immediate-mode window that edits one body's AuroraSettings live and hands
 * row edits back to the owning RVAFlightSetup. Update handles the toggle key, a smoothed FPS
 * figure, the once-a-second depth readout and releasing the camera lock. OnGUI picks the body to
 * edit, loads that body's preset into the static Defaults and has GUILayout.Window call
 * DrawWindow. DrawWindow builds every row through the static Slider, Toggle, Choice and EventRow
 * helpers, each of which writes a ref field and reports whether it changed. The OR of those
 * results decides whether the settings are synced and reapplied once at the end of the pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RVA {
	// Modifier + F8 (the key is configurable) opens a small in-game editor for the aurora settings;
	// edits write the same values that settings.cfg holds.
	public class AuroraTuningWindow : MonoBehaviour {
		/// <summary>
		/// Set from outside; OnGUI draws nothing while it is null, and DrawWindow dereferences it
		/// directly, relying on that check.
		/// </summary>
		public RVAFlightSetup owner;
		/// <summary>
		/// Start position and minimum size; GUILayout.Window hands back the dragged and
		/// content-sized rect each pass, and OnGUI tests the same rect for mouse-over.
		/// </summary>
		private Rect windowRect = new Rect(80, 80, 600, 100);
		/// <summary>
		/// Fixed id that IMGUI uses to recognise this window from one pass to the next.
		/// </summary>
		private const int WindowId = 1095194417;
		/// <summary>
		/// SetControlLock and RemoveControlLock must use this same name, or the camera lock is
		/// never released.
		/// </summary>
		private const string LockId = "RealisticVolumetricAuroraeTuning";
		private Vector2 scroll;
		private bool visible;
		private KeyCode toggleKey = KeyCode.F8;
		/// <summary>
		/// Exponential average of frames per second, updated in Update.
		/// </summary>
		private float fps;
		/// <summary>
		/// Whether this component currently holds the camera lock, so the lock is set only when the
		/// pointer enters the window and removed only once.
		/// </summary>
		private bool cameraLocked;

		/// <summary>
		/// Row widths in pixels. A slider row is LabelW + SliderW + ValueW + DefW = 220 + 200 + 56
		/// + 34 = 510.
		/// </summary>
		private const float LabelW = 220f;
		private const float SliderW = 200f;
		private const float ValueW = 56f;
		private const float DefW = 34f;
		/// <summary>
		/// ToggleW + DefW = 484 + 34 = 518, the same width the full-row buttons below ask for.
		/// </summary>
		private const float ToggleW = 484f;
		/// <summary>
		/// Space kept for the checkbox itself, so toggle text gets 484 - 40 = 444 px.
		/// </summary>
		private const float ToggleBox = 40f;
		/// <summary>
		/// HelpIndent + HelpW = 16 + 506 = 522 px for a help line.
		/// </summary>
		private const float HelpIndent = 16f;
		private const float HelpW = 506f;

		/// <summary>
		/// Status message shown at the top of the window while Time.unscaledTime &lt; flashUntil;
		/// set only through Flash.
		/// </summary>
		private string flash = "";
		private float flashUntil;

		/// <summary>
		/// Not readonly: OnGUI and a tab click replace it with the edited body's preset, and every
		/// "def" button reads its value from here.
		/// </summary>
		private static AuroraSettings Defaults = new AuroraSettings();
		/// <summary>
		/// Built once when the type initialises; a row's field string must match a public field
		/// name exactly, or the Def helpers throw KeyNotFoundException.
		/// </summary>
		private static readonly Dictionary<string, FieldInfo> Fields = BuildFieldMap();

		// The body whose settings are being edited; the "def" buttons use its preset.
		private string editBody;

		// Public settings fields by name, for reading the defaults of a row.
		private static Dictionary<string, FieldInfo> BuildFieldMap() {
			var map = new Dictionary<string, FieldInfo>();
			// Only public instance fields are mapped, so a "def" button can reset fields but not
			// properties.
			foreach (FieldInfo f in typeof(AuroraSettings).GetFields(BindingFlags.Instance | BindingFlags.Public)) {
				map[f.Name] = f;
			}
			return map;
		}
		/// <summary>
		/// Each helper unboxes with a direct cast, so it must match the field's declared type; DefF
		/// on an int field throws InvalidCastException.
		/// </summary>
		private static float DefF(string n) { return (float)Fields[n].GetValue(Defaults); }
		private static int DefI(string n) { return (int)Fields[n].GetValue(Defaults); }
		private static bool DefB(string n) { return (bool)Fields[n].GetValue(Defaults); }
		private static Color DefC(string n) { return (Color)Fields[n].GetValue(Defaults); }

		// Fields not exposed in this build get no row at all.
		private static bool Hidden(string field) {
			return !AuroraSettings.Exposed(field);
		}
		// Dev builds show extra diagnostic rows.
		private static bool Dev { get { return AuroraSettings.DevBuild; } }
		/// <summary>
		/// Looked up again on every read, falling back to owner.Settings when the config has
		/// nothing for editBody; the sync at the end of DrawWindow uses this rather than its local
		/// copy.
		/// </summary>
		private AuroraSettings EditSettings {
			get { return AuroraConfigs.Get(editBody) ?? owner.Settings; }
		}
		// True when the edited body is the one the local renderer draws.
		private bool EditingLocal {
			// Case-insensitive, like the tab comparison in DrawWindow, so a body named with
			// different casing still counts as local.
			get { return owner != null && owner.BodyName != null
				&& string.Equals(editBody, owner.BodyName, StringComparison.OrdinalIgnoreCase); }
		}
		// The scaled-space instance for the edited body, or null when editing the local body.
		private ScaledAuroraInstance EditInstance {
			// Also null when DistantFor finds no instance for the body; every caller tests it
			// before use.
			get { return EditingLocal ? null : owner.DistantFor(editBody); }
		}

		/// <summary>
		/// Depth readout state: the dev toggle switches it on, depthProbeNext holds the unscaled
		/// time of the next sample, and depthProbeLast is the line shown under the toggle.
		/// </summary>
		private bool depthProbeOn;
		private float depthProbeNext;
		private string depthProbeLast = "";

		private void Start() {
			// The key is read once here; the "Reload file" button reads it again.
			ParseToggleKey();
		}

		private void ParseToggleKey() {
			// Case-insensitive parse, so "f8" works; a null config value is treated as "F8", and
			// text that does not parse falls back to F8.
			if (!Enum.TryParse(AuroraConfigs.Global.toggleKey ?? "F8", true, out toggleKey)) {
				toggleKey = KeyCode.F8;
			}
		}

		// Keeps the current body if it is configured, else the body the owner draws, else the
		// first configured body.
		private void PickEditBody() {
			var bodies = AuroraConfigs.Bodies;
			// Keeps the current choice only while the config still has that body.
			if (editBody != null && AuroraConfigs.Has(editBody)) return;
			if (owner != null && owner.BodyName != null && AuroraConfigs.Has(owner.BodyName)) {
				editBody = owner.BodyName;
				return;
			}
			// With no configured bodies, falls back to a fixed body name.
			editBody = bodies.Count > 0 ? bodies[0] : "Kerbin";
		}

		private void Update() {
			// The toggle needs the game's modifier key held
			if (GameSettings.MODIFIER_KEY.GetKey() && Input.GetKeyDown(toggleKey)) {
				visible = !visible;
			}
			// Unscaled time keeps the readout moving while the game is paused; the dt > 0 guard
			// avoids dividing by zero.
			float dt = Time.unscaledDeltaTime;
			// Each frame moves the average 5 % toward the instant rate: at 60 fps, a 20 ms frame
			// (50 fps) gives 60 + 0.05 * (50 - 60) = 59.5.
			if (dt > 0f) fps = Mathf.Lerp(fps, 1f / dt, 0.05f);
			// Samples only while the window is shown, at most once per second of unscaled time.
			if (depthProbeOn && visible && Time.unscaledTime >= depthProbeNext) {
				depthProbeNext = Time.unscaledTime + 1f;
				var probe = EditInstance;
				// Same renderer choice as DrawWindow: the owner's for the local body, else the
				// scaled-space instance's, else none.
				AuroraRenderer r = EditingLocal ? owner.Renderer
					: (probe == null ? null : probe.Renderer);
				if (r != null) {
					try {
						// Input.mousePosition has a bottom-left origin and is passed on unflipped.
						string p = r.DepthProbe(new Vector2(Input.mousePosition.x, Input.mousePosition.y));
						Debug.Log("[RVA:depth] " + editBody + ": " + p);
						// The full readout goes to the log, but the window shows only its second
						// line: "a\nb\nc" becomes "   b". A string with no newline, or one that
						// starts with a newline (nl is 0), is shown whole.
						int nl = p.IndexOf('\n');
						depthProbeLast = nl > 0 ? "   " + p.Substring(nl + 1).Split('\n')[0].Trim() : p;
					} catch (Exception ex) {
						// A failing readout turns itself off so it does not throw every second;
						// the message stays visible under the toggle.
						depthProbeLast = "depth readout failed: " + ex.Message;
						depthProbeOn = false;
					}
				}
			}
			// Visible ended without going through OnGUI (set false elsewhere, destroyed)
			if (!visible && cameraLocked) Unlock();
		}

		/// <summary>
		/// Every release path goes through here so the flag and the lock manager stay in step.
		/// </summary>
		private void Unlock() {
			InputLockManager.RemoveControlLock(LockId);
			cameraLocked = false;
		}

		// Pausing or changing scenes must not leave the camera locked
		private void OnDisable() { if (cameraLocked) Unlock(); }
		private void OnDestroy() { if (cameraLocked) Unlock(); }

		private void OnGUI() {
			// Returning early skips the lock code below; Update releases a lock still held once
			// visible is false.
			if (!visible || owner == null) return;
			PickEditBody();
			// IMGUI calls OnGUI several times per frame, and Defaults is refreshed on each call
			// before any "def" button is drawn, so it always holds the edited body's preset.
			Defaults = AuroraConfigs.Preset(editBody);

			GUI.skin = HighLogic.Skin;
			// GUILayout.Window calls DrawWindow and returns the new rect; the height grows from
			// 100 to fit the content.
			windowRect = GUILayout.Window(WindowId, windowRect, DrawWindow,
				"Realistic Volumetric Aurorae v1.2.2, live tuning" + (Dev ? " (dev build)" : ""),
				GUILayout.Width(620f));

			// GUI rects use a top-left origin, so y is flipped: with a 1080 px screen, mouse y
			// 1000 becomes 80, near the top.
			Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
			bool over = windowRect.Contains(mouse);
			// While the pointer is over the window, camera controls are locked so drags and
			// scrolling act only on the window.
			if (over && !cameraLocked) {
				InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS, LockId);
				cameraLocked = true;
			} else if (!over && cameraLocked) {
				Unlock();
			}
		}

		private void DrawWindow(int windowId) {
			// All rows write straight into this object through ref parameters; changed only
			// decides whether to sync and reapply.
			AuroraSettings s = EditSettings;
			bool changed = false;

			var drawn = EditInstance;
			// Converts radius fractions into kilometres for labels, with 600 km when no body is
			// known: altBaseFraction 0.15 shows as "90 km".
			float bodyRadiusKm = EditingLocal ? owner.Radius / 1000f
				: (drawn != null && drawn.Body != null ? (float)drawn.Body.Radius / 1000f : 600f);
			// The instance being edited: the local renderer, or the scaled-space instance for that body
			AuroraRenderer activeRenderer = EditingLocal ? owner.Renderer
				: (drawn != null ? drawn.Renderer : null);
			AuroraStormScheduler activeStorm = EditingLocal ? owner.Storm
				: (drawn != null ? drawn.Storm : null);
			AuroraMeanderTexture activeMeander = EditingLocal ? owner.Meander
				: (drawn != null ? drawn.Meander : null);

			// Body tabs, in case a config has more than one planet. Flips the settings you're
			// editing; the render keeps showing where you actually are.
			GUILayout.BeginHorizontal();
			GUILayout.Label("Body:", GUILayout.Width(60));
			// Toggle returns true for the tab that is already selected, hence the !selected test.
			// On a real switch, the horizontal group is closed so Begin/End stay balanced, and the
			// pass ends before any row is drawn against the old body's settings.
			foreach (string body in AuroraConfigs.Bodies) {
				// "(here)" marks the body the local renderer draws
				bool here = owner.BodyName != null && string.Equals(body, owner.BodyName, StringComparison.OrdinalIgnoreCase);
				bool selected = string.Equals(body, editBody, StringComparison.OrdinalIgnoreCase);
				if (GUILayout.Toggle(selected, here ? body + " (here)" : body, HighLogic.Skin.button)
						&& !selected) {
					editBody = body;
					Defaults = AuroraConfigs.Preset(body);
					GUILayout.EndHorizontal();
					GUI.DragWindow();
					return;
				}
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			// Another body is being edited: shows its instance status, or that it is absent from
			// this scene.
			if (!EditingLocal) {
				GUILayout.Label(drawn != null
					? "   " + editBody + ": scaled-space instance: " + drawn.Status
					: "   " + editBody + ": not in this scene (edits apply when it is)", Wrap);
			}

			// Compares the shader build the bootstrap found with the one this plugin expects.
			string shaderState = RVABootstrap.ShaderBuildMatches
				? "shader build 1132"
				: "SHADER BUILD " + RVABootstrap.ShaderBuildFound + " DOES NOT MATCH PLUGIN 1132, rebuild both from the same kit";
			// Dev builds add the renderer status to the status line
			if (Dev) {
				GUILayout.Label("FPS " + fps.ToString("F0") + "   |   " + shaderState + "   |   "
					+ (activeRenderer != null ? activeRenderer.Status : "renderer n/a"), Wrap);
			} else {
				GUILayout.Label("FPS " + fps.ToString("F0") + "   |   " + shaderState, Wrap);
			}

			// Storm intensity to two decimals, "manual" while overridden, otherwise the
			// scheduler's status, then the settings file path.
			GUILayout.Label((activeStorm != null
				? "storm " + activeStorm.currentStormIntensity.ToString("F2")
					+ " (" + (activeStorm.manualOverride ? "manual" : activeStorm.Status) + ")"
				: "storm n/a") + "   |   " + AuroraSettings.FilePath, Wrap);

			// Render switch for A/B comparison; dev builds also show the renderer's CPU time.
			if (activeRenderer != null) {
				// Written straight to the renderer, outside changed, so it is neither synced nor
				// saved.
				bool rendering = GUILayout.Toggle(activeRenderer.renderingEnabled, " Aurora render (A/B test, not saved)",
					GUILayout.Width(ToggleW));
				if (rendering != activeRenderer.renderingEnabled) activeRenderer.renderingEnabled = rendering;
			}
			if (Dev) GUILayout.Label(
				"CPU/frame: renderer " + (activeRenderer != null ? activeRenderer.LastPreCullMs : 0f).ToString("F2") + " ms"
					+ (activeMeander != null ? "   |   LUT: " + activeMeander.Status : ""),
				Wrap);

			// The message disappears 8 s after Flash without being cleared.
			if (!string.IsNullOrEmpty(flash) && Time.unscaledTime < flashUntil) {
				GUILayout.Label(flash, Wrap);
			}

			// Height is Screen.height - 260 clamped to 300..820: 1080 gives 820, 720 gives 460,
			// 500 gives 300.
			scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Clamp(Screen.height - 260, 300, 820)));

			Header("Look");
			// Each call draws one row and returns true only when the value moved or "def" restored
			// a different value.
			changed |= Slider("Brightness", ref s.brightness, 0f, 40f, "F1", "brightness");
			changed |= Slider("Exposure", ref s.exposure, 0.1f, 4f, "F2", "exposure");
			changed |= Slider("High-alt density boost", ref s.highAltBoost, 0f, 3f, "F2", "highAltBoost");

			Header("Colours (RGB)");
			// One colour is three 0..1 channel rows, each with its own default.
			changed |= ColorRows("Bottom (green)", ref s.colorLow, "colorLow");
			changed |= ColorRows("Middle (blue)", ref s.colorMid, "colorMid");
			changed |= ColorRows("Top (pink)", ref s.colorHigh, "colorHigh");
			changed |= Slider("Bottom brightness", ref s.gainLow, 0f, 3f, "F2", "gainLow");
			changed |= Slider("Middle brightness", ref s.gainMid, 0f, 3f, "F2", "gainMid");
			changed |= Slider("Top brightness", ref s.gainHigh, 0f, 3f, "F2", "gainHigh");

			Header("Colour layout (0 = band bottom, 1 = top)");
			changed |= Slider("Bottom colour until", ref s.greenTop, 0f, 1f, "F2", "greenTop");
			changed |= Slider("Middle colour from", ref s.blueBottom, 0f, 1f, "F2", "blueBottom");
			changed |= Slider("Middle colour until", ref s.blueTop, 0f, 1f, "F2", "blueTop");
			changed |= Slider("Top colour from", ref s.pinkBottom, 0f, 1f, "F2", "pinkBottom");

			Header("Structure");
			changed |= Slider("Upper band compression", ref s.compressFactor, 0.2f, 1f, "F2", "compressFactor");
			changed |= Slider("Ray threshold (higher = sparser)", ref s.rayThreshold, 0f, 0.6f, "F2", "rayThreshold");
			changed |= Slider("Ray contrast (higher = crisper)", ref s.rayGain, 0.5f, 5f, "F2", "rayGain");

			changed |= Slider("Ray taper (columns widest at the base, tips at the top)", ref s.rayTaper, 0f, 1f, "F2", "rayTaper");
			changed |= Slider("Ray zone (+1 rays on top, 0 full height, -1 rays at the bottom)", ref s.rayZone, -1f, 1f, "F2", "rayZone");
			changed |= Slider("Ray fineness (higher = thinner)", ref s.rayScale, 0.5f, 6f, "F2", "rayScale");

			changed |= Slider("Ribbon edge sharpness", ref s.edgeSharpness, 0f, 1f, "F2", "edgeSharpness");
			changed |= Slider("Top spread (diffuse cap)", ref s.topSpread, 0f, 3f, "F2", "topSpread");
			changed |= Slider("Bottom edge softness", ref s.bottomSoftness, 0.02f, 0.3f, "F3", "bottomSoftness");

			changed |= Slider("Close-range detail", ref s.detailStrength, 0f, 1f, "F2", "detailStrength");
			changed |= Slider("Hide in daylight", ref s.daylightFade, 0f, 1f, "F2", "daylightFade");
			changed |= Toggle("   Eclipses (no daylight fade while the parent body hides the sun; all bodies)",
				ref s.eclipses, "eclipses");
			changed |= Slider("Noise scale", ref s.noiseScale, 0.5f, 5f, "F2", "noiseScale");

			Header("Geometry");
			// Labels are rebuilt from the current values on each pass, so the kilometre figures
			// follow the slider.
			changed |= Slider("Lift (" + (s.altBaseFraction * bodyRadiusKm).ToString("F0") + " km: band bottom)",
				ref s.altBaseFraction, 0f, 0.4f, "F3", "altBaseFraction");
			changed |= Slider("Height (" + (s.altTopFraction * bodyRadiusKm).ToString("F0") + " km: band thickness)",
				ref s.altTopFraction, 0.02f, 0.3f, "F3", "altTopFraction");
			changed |= Slider("Storm height gain", ref s.stormHeightGain, 1f, 1.6f, "F2", "stormHeightGain");
			// Degrees are fraction * 90: latCenter 0.7 shows as 63°, and foldStrength uses * 45,
			// so 0.2 shows as 9.0°.
			changed |= Slider("Latitude center (" + (s.latCenter * 90f).ToString("F0") + "°)", ref s.latCenter, 0.4f, 0.9f, "F3", "latCenter");
			changed |= Slider("Ribbon half-width (+/-" + (s.latWidth * 90f).ToString("F1") + "°)", ref s.latWidth, 0.005f, 0.2f, "F3", "latWidth");
			changed |= Slider("Ribbon folds (+/-" + (s.foldStrength * 45f).ToString("F1") + "°)", ref s.foldStrength, 0f, 0.3f, "F3", "foldStrength");
			changed |= Slider("Fold scale (higher = tighter curls)", ref s.foldScale, 0.2f, 4f, "F2", "foldScale");
			changed |= Slider("Arc spacing (the three arcs; 0 = on one line)", ref s.bandSpacing, 0f, 2f, "F2", "bandSpacing");
			changed |= Slider("Arc independence (0 = parallel, 1 = free)", ref s.bandIndependence, 0f, 1f, "F2", "bandIndependence");
			changed |= Slider("Width variance (0 = even width, higher = thick and thin stretches)", ref s.widthVariance, 0f, 3f, "F2", "widthVariance");
			changed |= Slider("Height variance", ref s.heightVariance, 0f, 1f, "F2", "heightVariance");
			changed |= Slider("Spike height", ref s.spikiness, 0f, 2f, "F2", "spikiness");
			changed |= Slider("Spike sparsity (higher = fewer)", ref s.spikeThreshold, 0.3f, 0.9f, "F2", "spikeThreshold");
			changed |= Slider("Green rays into upper bands", ref s.greenSpikes, 0f, 1f, "F2", "greenSpikes");

			Header("Storm");
			// Manual intensity overrides the storm scheduler of the edited instance.
			if (activeStorm != null) {
				// Override and intensity are written to the storm object, not to s, so they bypass
				// changed and are not saved.
				bool manual = GUILayout.Toggle(activeStorm.manualOverride,
					" Manual storm intensity (scheduler paused)", GUILayout.Width(ToggleW));
				if (manual != activeStorm.manualOverride) activeStorm.manualOverride = manual;
				if (manual) {
					float v = activeStorm.currentStormIntensity;
					// SliderValue has no "def" button but keeps its space, so the value column
					// lines up with other rows.
					float nv = SliderValue("Storm intensity", v, 0f, 1f, "F2");
					if (nv != v) activeStorm.currentStormIntensity = nv;
				} else if (GUILayout.Button("Storm now")) {
					activeStorm.TriggerStorm();
				}
			}
			changed |= Slider("Base activity", ref s.baseActivity, 0f, 1f, "F2", "baseActivity");
			changed |= Slider("Storm activity", ref s.stormActivity, 0f, 1f, "F2", "stormActivity");
			changed |= Slider("Base anim speed", ref s.baseAnimSpeed, 0f, 2f, "F2", "baseAnimSpeed");
			changed |= Slider("Storm anim speed", ref s.stormAnimSpeed, 0f, 3f, "F2", "stormAnimSpeed");
			// Stored in seconds, shown in minutes. The slider runs 0.5..120 min, and a new value
			// goes back rounded to whole seconds: 7.25 min becomes 435 s.
			if (!Hidden("averageQuietDuration")) {
				GUILayout.BeginHorizontal();
				string lbl, help;
				// If the label is too wide it splits at " (": name "Avg time between storms", help
				// "Min, real time".
				SplitLabel("Avg time between storms (min, real time)", LabelW, out lbl, out help);
				NameLabel(lbl);
				float v = s.averageQuietDuration / 60f;
				float nv = GUILayout.HorizontalSlider(v, 0.5f, 120f, GUILayout.Width(SliderW));
				GUILayout.Label(nv.ToString("F1"), GUILayout.Width(ValueW));
				// The preset value is converted from seconds the same way, so "def" and the slider
				// share one path.
				if (GUILayout.Button("def", GUILayout.Width(DefW))) nv = DefF("averageQuietDuration") / 60f;
				GUILayout.EndHorizontal();
				HelpLine(help);
				if (nv != v) { s.averageQuietDuration = Mathf.Round(nv * 60f); changed = true; }
			}
			if (Dev)
				GUILayout.Label("   The oval through a storm (preview with manual intensity):", Wrap);
			changed |= Slider("Quiet arc spacing (times the arc spacing)", ref s.ovalQuietSpread, 0f, 1f, "F2", "ovalQuietSpread");
			changed |= Toggle("Storms reach the equator (arcs fan out down to the latitude below at peak)", ref s.stormToEquator, "stormToEquator");
			// Only one of the two shapes is editable at a time; the hidden pair keeps its values.
			if (s.stormToEquator) {
				changed |= Slider("   ... down to " + (s.stormReach * 90f).ToString("F1") + "° at peak",
					ref s.stormReach, 0f, 0.6f, "F3", "stormReach");
				changed |= Slider("   fold gain at peak", ref s.stormFoldGain, 1f, 4f, "F2", "stormFoldGain");
			} else {
				changed |= Slider("Peak storm arc spacing (times the arc spacing)", ref s.ovalStormSpread, 1f, 3f, "F2", "ovalStormSpread");
				changed |= Slider("Equatorward shift at peak (" + (s.ovalEquatorward * 90f).ToString("F1") + "°)", ref s.ovalEquatorward, 0f, 0.15f, "F3", "ovalEquatorward");
			}
			changed |= Slider("Sheets widen at peak (half-width times 1 + this)", ref s.ovalStormWiden, 0f, 2f, "F2", "ovalStormWiden");
			changed |= Slider("Second arc in at (storm intensity, 0 = always on)", ref s.arc2Appears, 0f, 1f, "F2", "arc2Appears");
			changed |= Slider("Third arc in at (storm intensity, 0 = always on)", ref s.arc3Appears, 0f, 1f, "F2", "arc3Appears");

			Header("Light on the vessel");
			changed |= Toggle("Light the vessel from the aurora", ref s.vesselLight, "vesselLight");
			if (s.vesselLight) {
				changed |= Slider("   intensity (under a quiet ribbon)", ref s.vesselLightIntensity, 0f, 2f, "F2", "vesselLightIntensity");
				if (!Hidden("vesselLightCount")) {
					// Number of vessel lights: one, east/west, or four quarters
					GUILayout.BeginHorizontal();
					string lbl, help;
					SplitLabel("   lights", LabelW, out lbl, out help);
					NameLabel(lbl);
					// Three buttons for 1, 2 or 4 lights; "def" counts as a change only if it
					// differs.
					changed |= Choice(ref s.vesselLightCount, 1, "1: mean direction");
					changed |= Choice(ref s.vesselLightCount, 2, "2: east / west");
					changed |= Choice(ref s.vesselLightCount, 4, "4: quarters");
					if (GUILayout.Button("def", GUILayout.Width(DefW))) {
						int dv = DefI("vesselLightCount");
						if (dv != s.vesselLightCount) { s.vesselLightCount = dv; changed = true; }
					}
					GUILayout.EndHorizontal();
					HelpLine(help);
				}
				changed |= Toggle("   per-pixel (off = per-vertex, free but can pulse against the craft's own lights)", ref s.vesselLightPixel, "vesselLightPixel");
				if (Dev) {
					changed |= IntSlider("   trace steps", ref s.vesselLightSamples, 16, 128, "vesselLightSamples");
					changed |= Slider("   smoothing (s)", ref s.vesselLightSmoothing, 0f, 2f, "F2", "vesselLightSmoothing");
				}
				// Vessel light status and logging belong to the owner, so they appear only for the
				// local body.
				if (EditingLocal && owner.VesselLight != null) {
					GUILayout.Label("   " + owner.VesselLight.Status, Wrap);
					GUILayout.BeginHorizontal();
					GUILayout.Label("   ", GUILayout.Width(20));
					if (GUILayout.Button(owner.VesselLight.Logging ? "Logging the light to KSP.log..." : "Log the light to KSP.log for 10 s", Wrap)) {
						owner.VesselLight.LogFrames(10f);
						Flash("Logging the vessel light for 10 s, see [RVA:VesselLight] in KSP.log");
					}
					GUILayout.EndHorizontal();
				}
			}

			Header("Performance / sampling for " + editBody);
			// When the renderer runs at a different scale than the setting (by more than 0.001),
			// the label shows the actual one: setting 0.75, renderer 0.50 gives "now 0.50 by pixel
			// budget".
			changed |= Slider(activeRenderer != null && Mathf.Abs(activeRenderer.renderScale - s.renderScale) > 0.001f
				? "Render scale (now " + activeRenderer.renderScale.ToString("F2") + " by pixel budget)"
				: "Render scale", ref s.renderScale, 0.1f, 1f, "F2", "renderScale");
			// Step lengths are shown in kilometres
			changed |= Slider("Step length (" + (s.stepLength * bodyRadiusKm).ToString("F1") + " km far away)", ref s.stepLength, 0.001f, 0.03f, "F4", "stepLength");
			// Near step in km is stepLength * nearStepScale * radius: 0.01 * 0.25 * 600 = 1.50 km.
			changed |= Slider("Near step (" + (s.stepLength * s.nearStepScale * bodyRadiusKm).ToString("F2") + " km, up close)", ref s.nearStepScale, 0.05f, 1f, "F3", "nearStepScale");
			// Shown as a percentage: 0.02 shows as "2.0 %".
			changed |= Slider("Step growth (" + (s.stepGrowth * 100f).ToString("F1") + " % of the distance from the camera)", ref s.stepGrowth, 0f, 0.1f, "F3", "stepGrowth");
			changed |= Slider("Far step (times the step; " + (s.stepLength * s.stepFarMul * bodyRadiusKm).ToString("F1") + " km)", ref s.stepFarMul, 1f, 8f, "F1", "stepFarMul");
			// Stored as a float, shown without decimals.
			changed |= Slider("Max steps per ray (safety cap)", ref s.maxSteps, 8f, 512f, "F0", "maxSteps");
			changed |= Slider("Sample jitter (hides layering)", ref s.jitter, 0f, 1f, "F2", "jitter");
			changed |= Slider("Noise filter width (fraction of the step, lower = finer rays)", ref s.stepFilter, 0.2f, 1.5f, "F2", "stepFilter");
			changed |= Slider("Upsample smoothing (hides grain)", ref s.upsampleSmoothing, 0f, 1f, "F2", "upsampleSmoothing");
			changed |= Toggle("Depth-aware upsample (sharp silhouettes, needs depth occlusion)", ref s.edgeAwareUpsample, "edgeAwareUpsample");
			changed |= Toggle("Temporal accumulation (average frames over time, kills the grain)", ref s.temporalAccumulation, "temporalAccumulation");
			// History rows appear only while temporal accumulation is on; their values persist
			// either way.
			if (s.temporalAccumulation) {
				changed |= Slider("   history weight (higher = smoother, slower to follow)", ref s.temporalWeight, 0.5f, 0.98f, "F2", "temporalWeight");
				changed |= Slider("   history resolution (times the render scale)", ref s.temporalUpscale, 1f, 2f, "F2", "temporalUpscale");
				changed |= Slider("   history clamp (lower = less ghosting, more flicker)", ref s.temporalClamp, 0.5f, 4f, "F1", "temporalClamp");
				changed |= Slider("   parallax limit (lower = crisper fast camera moves, more grain while they last)",
					ref s.temporalParallax, 0.5f, 12f, "F1", "temporalParallax");
			}

			// Dev: the renderer's performance status
			if (Dev && activeRenderer != null && !string.IsNullOrEmpty(activeRenderer.PerfStatus))
				GUILayout.Label("   " + activeRenderer.PerfStatus, Wrap);

			// Meander LUT
			changed |= IntSlider("Meander LUT resolution", ref s.meanderResolution, 32, 1024, "meanderResolution");
			// Row values only go into s; any rebuild happens through owner.ApplySettings at the
			// end of the pass.
			changed |= Toggle("Meander LUT on a worker thread", ref s.meanderThreaded, "meanderThreaded");
			if (Dev && activeMeander != null)
				GUILayout.Label("   LUT: " + activeMeander.Status, Wrap);
			changed |= Toggle("Cloud top from EVE's configs (highest volumetric layer)", ref s.cloudTopAuto, "cloudTopAuto");
			// Redescribed on every pass from the current settings.
			GUILayout.Label("   " + AuroraCloudTops.Describe(s, editBody), Wrap);
			changed |= Slider("Horizon boost (thickens the clouds along the horizon, 0 = off)", ref s.cloudGrazeBoost, 0f, 4f, "F2", "cloudGrazeBoost");
			if (Dev) {
				Header("Composite / debug");
				changed |= Toggle("EVE clouds occlude the aurora (per pixel)", ref s.cloudOcclusion, "cloudOcclusion");
				// Two format codes, 2 and 0, shown as buttons in that order.
				if (!Hidden("cloudBufferFormat")) {
					GUILayout.BeginHorizontal();
					NameLabel("   EVE buffer alpha is:");
					changed |= Choice(ref s.cloudBufferFormat, 2, "transmittance");
					changed |= Choice(ref s.cloudBufferFormat, 0, "opacity");
					if (GUILayout.Button("def", GUILayout.Width(DefW))) {
						int dvf = DefI("cloudBufferFormat");
						if (dvf != s.cloudBufferFormat) { s.cloudBufferFormat = dvf; changed = true; }
					}
					GUILayout.EndHorizontal();
				}
				changed |= Toggle("   flip EVE's buffer vertically", ref s.cloudBufferFlipY, "cloudBufferFlipY");
				// Manual cloud top altitude is shown only when it is not read automatically.
				if (!AuroraCloudTops.IsAuto(s, editBody))
					changed |= Slider("Cloud top altitude (km, when not read from EVE)", ref s.cloudTopKm,
						2f, 120f, "F0", "cloudTopKm");
				changed |= Toggle("Switch the composite event above the cloud tops", ref s.autoAboveClouds, "autoAboveClouds");
				// Buttons appear in the order of the codes passed; the label gains "(below)" once
				// a second row for the above-cloud event appears.
				changed |= EventRow(s.autoAboveClouds ? "Composite at (below):" : "Composite at:",
					ref s.compositeEvent, "compositeEvent", 5, 3, 0, 2, 1, 4);
				if (s.autoAboveClouds)
					changed |= EventRow("Composite at (above):", ref s.compositeEventAbove, "compositeEventAbove",
						5, 3, 0, 2, 1, 4);
				changed |= Toggle("Depth occlusion (vessel / nearby terrain)", ref s.sceneDepthOcclusion, "sceneDepthOcclusion");
				// Logs what's under the mouse once a second
				if (activeRenderer != null) {
					// Resetting depthProbeNext to 0 makes the next Update take a sample at once.
					bool probe = GUILayout.Toggle(depthProbeOn,
						" Depth readout (logs whats under the mouse once a second, [RVA:depth])", GUILayout.Width(518f));
					if (probe != depthProbeOn) { depthProbeOn = probe; depthProbeNext = 0f; }
					if (depthProbeOn && !string.IsNullOrEmpty(depthProbeLast)) GUILayout.Label(depthProbeLast, Wrap);
				}
				// The terrain map of the current body: its state, or a button to build it
				CelestialBody here = FlightGlobals.currentMainBody;
				// The state is only looked at here; AuroraTerrainMap.Get runs only when the build
				// button is pressed.
				var thisMap = here != null ? AuroraTerrainMap.Peek(here) : null;
				if (here != null) {
					if (here.pqsController == null)
						GUILayout.Label("Terrain map for " + here.bodyName + ": none needed, no terrain", Wrap);
					else if (thisMap == null) {
						// No terrain controller means no map is needed; no map yet shows the build
						// button; otherwise ready, failed or progress.
						if (GUILayout.Button("Build the terrain map for " + here.bodyName + " now (~20 s)", GUILayout.Width(518f)))
							AuroraTerrainMap.Get(here);
					} else
						GUILayout.Label("Terrain map for " + here.bodyName + ": "
							+ (thisMap.Ready ? "ready (" + thisMap.Source + ", "
								+ thisMap.MinHeight.ToString("+0;-0") + " to " + thisMap.MaxHeight.ToString("+0;-0") + " m)"
								: thisMap.Failed ? "failed, see KSP.log"
								: (thisMap.Progress * 100f).ToString("F0") + " %"), Wrap);
				}
				// Camera setup dump: to the log and the clipboard
				if (activeRenderer != null && GUILayout.Button("Log cameras + command buffers to KSP.log"))
				{
					// The same text goes to the log and the system clipboard.
					string dump = activeRenderer.DumpCameraInfo();
					Debug.Log("[RVA:Renderer] " + dump);
					GUIUtility.systemCopyBuffer = dump;
					Flash("Camera dump in KSP.log and on the clipboard");
				}
			}

			Header("Map view / tracking station / other bodies");
			// Settings for drawing other bodies and map views.
			changed |= Toggle("   Draw in the map view / tracking station / on other bodies", ref s.mapView, "mapView");
			changed |= Toggle("   Draw on the main menu planet (next time the menu loads)", ref s.mainMenu, "mainMenu");
			changed |= Slider("   Map render scale", ref s.mapRenderScale, 0.1f, 1f, "F2", "mapRenderScale");
			changed |= Slider("   Map scale cap (per body, keeps vram in check with several in view)", ref s.mapAutoScaleMax, 0.3f, 1f, "F2", "mapAutoScaleMax");
			changed |= Slider("   Other bodies drawn from (degrees of view the band spans)", ref s.distantMinAngleDeg, 0f, 5f, "F2", "distantMinAngleDeg");
			changed |= Toggle("   Render scale by pixel budget (a body thats small on screen renders sharper for the same cost, the one your at too)", ref s.distantAutoScale, "distantAutoScale");
			// Same picker as above with a different button order.
			changed |= EventRow("   Map composite at:", ref s.mapCompositeEvent, "mapCompositeEvent", 0, 2, 1, 4, 3, 5);
			// Map status belongs to the owner, so it appears only when editing the local body.
			if (Dev && EditingLocal && owner.Scaled != null) {
				GUILayout.Label("   map view: " + owner.Scaled.Status, Wrap);
			}
			if (Dev) {
				// One status line per other body
				foreach (var instance in owner.Distant) {
					if (instance != null) GUILayout.Label("   " + instance.BodyName + ": " + instance.Status, Wrap);
				}
			}

			if (Dev) {
				changed |= Toggle("Flip Y", ref s.flipY, "flipY");
				if (activeRenderer != null) {
					// Written straight to the renderer, so not saved.
					bool auroraOnly = GUILayout.Toggle(activeRenderer.auroraOnly, " Aurora only (raw buffer)", GUILayout.Width(ToggleW));
					if (auroraOnly != activeRenderer.auroraOnly) activeRenderer.auroraOnly = auroraOnly;
				}

				Header("Diagnostics (KSP.log, prefix [RVA:diag])");
				changed |= Toggle("Log hitches, GC runs, anim jumps, origin shifts, LUT stalls", ref s.diagnostics, "diagnostics");
				// The recent events, shown in the window too
				if (owner.Diag != null && s.diagnostics) {
					var recent = owner.Diag.Recent;
					if (recent.Count == 0) {
						// Average frame time is 1000 / fps, with fps floored at 1 because it
						// starts at 0: 60 fps gives 16.7 ms.
						GUILayout.Label("   nothing yet (frames average " + (1000f / Mathf.Max(fps, 1f)).ToString("F1") + " ms)");
					}
					for (int i = 0; i < recent.Count; i++) {
						GUILayout.Label("   " + recent[i], Wrap);
					}
				}

				// Shader debug modes
				GUILayout.BeginHorizontal();
				NameLabel("Shader debug:");
				// Debug modes are float codes; ChoiceF treats a value within 0.01 as selected, so
				// 6.004 still highlights "density probe".
				changed |= ChoiceF(ref s.debugMode, 0f, "off");
				changed |= ChoiceF(ref s.debugMode, 1f, "red mesh");
				changed |= ChoiceF(ref s.debugMode, 2f, "blue shell");
				changed |= ChoiceF(ref s.debugMode, 6f, "density probe");
				changed |= ChoiceF(ref s.debugMode, 7f, "occlusion probe");
				changed |= ChoiceF(ref s.debugMode, 8f, "depth probe");
				changed |= ChoiceF(ref s.debugMode, 9f, "model probe");
				changed |= ChoiceF(ref s.debugMode, 10f, "cloud buffer");
				GUILayout.EndHorizontal();
			}

			// Must close the BeginScrollView above before the button row is drawn.
			GUILayout.EndScrollView();

			// Buttons
			GUILayout.BeginHorizontal();
			// A failing sync or save is shown in the flash line instead of escaping DrawWindow.
			if (GUILayout.Button("Save to settings.cfg (all bodies)")) {
				try {
					AuroraConfigs.SyncGlobals(s);
					AuroraConfigs.Save();
					Flash("Saved " + AuroraSettings.FilePath);
				} catch (Exception ex) {
					Flash("Save failed: " + ex.Message);
				}
			}
			if (GUILayout.Button("Copy + log " + editBody + "'s values")) {
				// The same text goes to the clipboard and the log.
				string text = s.ToText(editBody);
				GUIUtility.systemCopyBuffer = text;
				Debug.Log("[RVA] Current settings for " + editBody + ":\n" + text);
				Flash("Copied to the clipboard and written to KSP.log");
			}
			if (GUILayout.Button("Reload file")) {
				// Load writes its message into flash, Flash restarts the 8 s timer for it, the
				// toggle key is reread, and changed forces a reapply of whatever was loaded.
				AuroraConfigs.Load(out flash);
				ParseToggleKey();
				Flash(flash);
				changed = true;
			}
			if (GUILayout.Button(editBody + ": preset values")) {
				// Only the in-memory settings go back to the preset; changed forces a reapply, but
				// nothing is saved.
				AuroraConfigs.ResetToPreset(editBody);
				Flash(editBody + " back to its preset (not saved)");
				changed = true;
			}
			// Dev-only: writes the body's preset file and shows its path, or the error.
			if (Dev && GUILayout.Button("Write Config/" + editBody + ".cfg")) {
				try {
					string p = AuroraConfigs.WritePresetFile(editBody);
					Flash("Preset written: " + p);
				} catch (Exception ex) {
					Flash("Preset write failed: " + ex.Message);
				}
			}
			// Hiding here lets Update release the camera lock on the next frame.
			if (GUILayout.Button("Close")) visible = false;
			GUILayout.EndHorizontal();

			// One sync and one apply per pass, however many rows changed, using a fresh
			// EditSettings lookup.
			if (changed) {
				AuroraConfigs.SyncGlobals(EditSettings);
				owner.ApplySettings();
			}
			// Called last so the controls above get their clicks first; with no rect, the whole
			// window is the drag area.
			GUI.DragWindow();
		}

		/// <summary>
		/// Built lazily from HighLogic.Skin on the first GUI call that uses them, then cached for
		/// the lifetime of the type.
		/// </summary>
		private static GUIStyle wrapStyle, nameStyle, helpStyle;
		private static GUIStyle measureStyle;
		private static readonly GUIContent measure = new GUIContent();

		// Word-wrapped label in the game's skin
		private static GUIStyle Wrap {
			get { if (wrapStyle == null) { wrapStyle = new GUIStyle(HighLogic.Skin.label); wrapStyle.wordWrap = true; } return wrapStyle; }
		}
		// Slider names may wrap too
		private static GUIStyle Name {
			get { if (nameStyle == null) { nameStyle = new GUIStyle(HighLogic.Skin.label); nameStyle.wordWrap = true; } return nameStyle; }
		}
		// The help text: smaller (skin size minus one, floor 9) and faint
		private static GUIStyle Help {
			get {
				if (helpStyle == null) {
					helpStyle = new GUIStyle(HighLogic.Skin.label);
					helpStyle.wordWrap = true;
					// Font size 0 means the skin default and is left alone; otherwise one point
					// smaller with a floor of 9: 12 becomes 11, 9 stays 9.
					if (helpStyle.fontSize > 0) helpStyle.fontSize = Mathf.Max(helpStyle.fontSize - 1, 9);
					Color c = helpStyle.normal.textColor;
					// Same colour at 0.75 alpha.
					helpStyle.normal.textColor = new Color(c.r, c.g, c.b, 0.75f);
					// No top margin, so the help line sits close to its row
					helpStyle.margin = new RectOffset(helpStyle.margin.left, helpStyle.margin.right, 0, helpStyle.margin.bottom);
				}
				return helpStyle;
			}
		}
		// Unwrapped, unbounded width for CalcSize: the skin's label style wraps at its own width
		private static GUIStyle MeasureStyle {
			get {
				if (measureStyle == null) {
					measureStyle = new GUIStyle(HighLogic.Skin.label);
					measureStyle.wordWrap = false;
					// Zero means not fixed, so CalcSize returns the text's natural width.
					measureStyle.fixedWidth = 0f;
					measureStyle.fixedHeight = 0f;
				}
				return measureStyle;
			}
		}
		// True when the text fits the width with a 2 px margin
		private static bool Fits(string text, float width) {
			// One shared GUIContent is reused, its text overwritten on each call.
			measure.text = text;
			// Needs 2 px to spare: in a 220 px column, text fits up to 218 px.
			return MeasureStyle.CalcSize(measure).x <= width - 2f;
		}
		private static string Shorten(string text, float width) {
			string t = text.TrimEnd();
			// Drops one trailing word per pass until text plus "..." fits. With no space past
			// index 3 it cuts 4 characters instead, and it stops at 8 characters even if still too
			// wide.
			while (t.Length > 8 && !Fits(t + "...", width)) {
				int cut = t.LastIndexOf(' ');
				t = (cut > 3) ? t.Substring(0, cut).TrimEnd() : t.Substring(0, t.Length - 4);
			}
			return t + "...";
		}
		// A label that doesn't fit is split into a name and a help line at the first of ": ",
		// " - " or a trailing " (...)" (the parentheses dropped); the help line starts with a capital.
		private static void SplitLabel(string label, float width, out string nm, out string hp) {
			nm = label; hp = null;
			// A label that already fits stays whole, with no help line.
			if (Fits(label, width)) return;
			// A " (" counts only when the label ends with ")"; the earliest separator wins.
			int colon = label.IndexOf(": ", StringComparison.Ordinal), dash = label.IndexOf(" - ", StringComparison.Ordinal),
				paren = label.EndsWith(")", StringComparison.Ordinal) ? label.IndexOf(" (", StringComparison.Ordinal) : -1;
			int best = -1, take = 0;
			bool parenthesized = false;
			if (colon > 0) { best = colon; take = 2; }
			if (dash > 0 && (best < 0 || dash < best)) { best = dash; take = 3; parenthesized = false; }
			if (paren > 0 && (best < 0 || paren < best)) { best = paren; take = 2; parenthesized = true; }
			// With no separator the whole label stays as the name; slider names then wrap through
			// the Name style.
			if (best <= 0) return;
			nm = label.Substring(0, best);
			// "Lift (90 km: band bottom)" splits at " (", which comes before ": ", giving name
			// "Lift" and help "90 km: band bottom".
			hp = label.Substring(best + take);
			if (parenthesized) hp = hp.Substring(0, hp.Length - 1);
			hp = hp.Trim();
			// Only an ASCII lowercase first letter is raised: "the three arcs; 0 = on one line"
			// becomes "The three arcs; ...", while "+1 rays..." stays as is.
			if (hp.Length > 0 && hp[0] < 128 && char.IsLower(hp[0])) hp = char.ToUpperInvariant(hp[0]) + hp.Substring(1);
		}
		private static void NameLabel(string nm) {
			// Fixed 220 px with wrapping, so long names grow the row's height instead of its
			// width.
			GUILayout.Label(nm, Name, GUILayout.Width(LabelW));
		}
		private static void HelpLine(string hp) {
			// Rows with no help text take no extra line.
			if (string.IsNullOrEmpty(hp)) return;
			GUILayout.BeginHorizontal();
			GUILayout.Space(HelpIndent);
			GUILayout.Label(hp, Help, GUILayout.Width(HelpW));
			GUILayout.EndHorizontal();
		}
		private static void Header(string text) {
			GUILayout.Space(8f);
			GUILayout.Label("--- " + text + " ---", Wrap);
		}

		/// <summary>
		/// Like Slider but with no field, no hidden check and no "def"; the caller decides what a
		/// new value means.
		/// </summary>
		private static float SliderValue(string label, float v, float min, float max, string fmt) {
			string nm, hp;
			SplitLabel(label, LabelW, out nm, out hp);
			GUILayout.BeginHorizontal();
			NameLabel(nm);
			float o = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(SliderW));
			GUILayout.Label(o.ToString(fmt), GUILayout.Width(ValueW));
			GUILayout.Space(DefW);
			GUILayout.EndHorizontal();
			HelpLine(hp);
			return o;
		}

		private static bool Slider(string label, ref float v, float min, float max, string fmt, string field) {
			// Hidden rows draw nothing and leave the field untouched.
			if (Hidden(field)) return false;
			string nm, hp;
			SplitLabel(label, LabelW, out nm, out hp);
			GUILayout.BeginHorizontal();
			NameLabel(nm);
			float o = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(SliderW));
			GUILayout.Label(o.ToString(fmt), GUILayout.Width(ValueW));
			// "def" replaces the slider value in the same pass; the exact comparison below still
			// treats an untouched slider as unchanged.
			if (GUILayout.Button("def", GUILayout.Width(DefW))) o = DefF(field);
			GUILayout.EndHorizontal();
			HelpLine(hp);
			if (o == v) return false;
			v = o;
			return true;
		}

		private static bool IntSlider(string label, ref int v, int min, int max, string field) {
			if (Hidden(field)) return false;
			string nm, hp;
			SplitLabel(label, LabelW, out nm, out hp);
			GUILayout.BeginHorizontal();
			NameLabel(nm);
			// The float slider is rounded: 511.6 becomes 512.
			int o = Mathf.RoundToInt(GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(SliderW)));
			GUILayout.Label(o.ToString(), GUILayout.Width(ValueW));
			if (GUILayout.Button("def", GUILayout.Width(DefW))) o = DefI(field);
			GUILayout.EndHorizontal();
			HelpLine(hp);
			if (o == v) return false;
			v = o;
			return true;
		}

		private static bool Toggle(string label, ref bool v, string field) {
			if (Hidden(field)) return false;
			// Names that still don't fit are shortened; the full text moves to the help line.
			const float ToggleLabelW = ToggleW - ToggleBox;
			string nm, hp;
			SplitLabel(label, ToggleLabelW, out nm, out hp);
			// If the name still does not fit, the help line becomes "name: help" (or just the
			// name) and the name is cut down with "...".
			if (!Fits(nm, ToggleLabelW)) {
				hp = (hp == null) ? nm.Trim() : nm.Trim() + ": " + hp;
				nm = Shorten(nm, ToggleLabelW);
			}
			GUILayout.BeginHorizontal();
			// The leading space pads the text away from the checkbox.
			bool o = GUILayout.Toggle(v, " " + nm, GUILayout.Width(ToggleW));
			if (GUILayout.Button("def", GUILayout.Width(DefW))) o = DefB(field);
			GUILayout.EndHorizontal();
			HelpLine(hp);
			if (o == v) return false;
			v = o;
			return true;
		}

		private static bool ColorRows(string label, ref Color c, string field) {
			bool changed = false;
			// The hidden check comes before DefC, so hidden colours never touch the field map.
			if (Hidden(field)) return false;
			Color def = DefC(field);
			float r = c.r, g = c.g, b = c.b;
			changed |= Channel(label + "  R", ref r, def.r);
			changed |= Channel(label + "  G", ref g, def.g);
			changed |= Channel(label + "  B", ref b, def.b);
			// A new colour is built only when a channel changed, and its alpha is always set to 1.
			if (changed) c = new Color(r, g, b, 1f);
			return changed;
		}

		/// <summary>
		/// No hidden check here; ColorRows has already made that decision for all three channels.
		/// </summary>
		private static bool Channel(string label, ref float v, float def) {
			GUILayout.BeginHorizontal();
			NameLabel(label);
			float o = GUILayout.HorizontalSlider(v, 0f, 1f, GUILayout.Width(SliderW));
			GUILayout.Label(o.ToString("F2"), GUILayout.Width(ValueW));
			if (GUILayout.Button("def", GUILayout.Width(DefW))) o = def;
			GUILayout.EndHorizontal();
			if (o == v) return false;
			v = o;
			return true;
		}

		// Composite event picker: one choice button per event code, plus "def"
		private static bool EventRow(string label, ref int field, string settingName, params int[] codes) {
			// The codes are the event numbers in button order; the setting's default is read by
			// name for "def".
			if (Hidden(settingName)) return false;
			bool changed = false;
			string nm, hp;
			SplitLabel(label, LabelW, out nm, out hp);
			GUILayout.BeginHorizontal();
			NameLabel(nm);
			foreach (int code in codes) changed |= Choice(ref field, code, ShortEventName(code));
			if (GUILayout.Button("def", GUILayout.Width(DefW))) {
				int d = DefI(settingName);
				if (d != field) { field = d; changed = true; }
			}
			GUILayout.EndHorizontal();
			HelpLine(hp);
			return changed;
		}

		// Short event names so the row fits
		private static string ShortEventName(int code) {
			// Unknown codes are shown as their number.
			switch (code) {
				case 0: return "AftAlpha";
				case 1: return "AftImgFx";
				case 2: return "BefImgFx";
				case 3: return "BefAlpha";
				case 4: return "AftAll";
				case 5: return "AftOpaque";
				default: return code.ToString();
			}
		}

		// One button of a single-choice row
		private static bool Choice(ref int field, int value, string label) {
			// Toggle returns true while a button is on, so only a click on an unselected button
			// changes the field; clicking the selected one cannot clear it.
			bool on = field == value;
			if (GUILayout.Toggle(on, label, HighLogic.Skin.button) && !on) {
				field = value;
				return true;
			}
			return false;
		}

		// Float-valued mode choice; near-equal values count as equal.
		private static bool ChoiceF(ref float field, float value, string label) {
			// Tolerance 0.01, so a value read back with rounding error still matches its button.
			bool on = Mathf.Abs(field - value) < 0.01f;
			if (GUILayout.Toggle(on, label, HighLogic.Skin.button) && !on) {
				field = value;
				return true;
			}
			return false;
		}

		private void Flash(string msg) {
			flash = msg;
			// Unscaled time keeps the 8 s countdown running while the game is paused.
			flashUntil = Time.unscaledTime + 8f;
		}
	}
}
