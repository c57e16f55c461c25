// Stand-in for Unity's immediate-mode GUI (IMGUI: GUI, GUILayout, GUIStyle, GUISkin, ...). It draws
// nothing: every control drawn during the frame's repaint pass is recorded as a line of text
// (GUIRecording), and inputs queued for the next frame click a button or toggle, or move a slider,
// found by its text, in an input pass that runs before the repaint, as the engine's input events do.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine {
	public static class GUI {
		private static GUISkin current;
		// Never null, like the engine's: unset, it is a default skin.
		public static GUISkin skin {
			get { return current ?? (current = new GUISkin()); }
			set { current = value; }
		}
		// Nothing drags windows here: the mouse only hovers.
		public static void DragWindow() { }
		public delegate void WindowFunction(int id);
	}

	// A fixed width or height for a control, a scroll view or a window.
	public sealed class GUILayoutOption {
		internal readonly bool IsWidth;
		internal readonly float Value;
		internal GUILayoutOption(bool isWidth, float value) { IsWidth = isWidth; Value = value; }

		// The last option of the kind, or null.
		internal static float? Find(GUILayoutOption[] options, bool width) {
			float? found = null;
			if (options != null) foreach (GUILayoutOption o in options) if (o != null && o.IsWidth == width) found = o.Value;
			return found;
		}
	}

	public static class GUILayout {
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(true, width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(false, height); }

		public static void BeginHorizontal(params GUILayoutOption[] options) { GUIRecording.BeginGroup(); }
		public static void EndHorizontal() { GUIRecording.EndGroup(); }
		// Nothing scrolls: the position comes back as given, and every row inside is recorded. A
		// Height option fixes the view's height in the window's layout.
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) {
			GUIRecording.BeginScroll(GUILayoutOption.Find(options, false));
			return scrollPosition;
		}
		public static void EndScrollView() { GUIRecording.EndScroll(); }
		public static void FlexibleSpace() { }
		public static void Space(float pixels) { }

		public static void Label(string text, params GUILayoutOption[] options) { GUIRecording.Label(text); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIRecording.Label(text); }
		public static bool Button(string text, params GUILayoutOption[] options) { return GUIRecording.Button(text); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUIRecording.Button(text); }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUIRecording.Toggle(value, text); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUIRecording.Toggle(value, text); }
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) {
			return GUIRecording.Slider(value, leftValue, rightValue);
		}

		// Records the title and runs the window function at once. Groups the function left open are
		// closed (and reported) when it returns. The rect comes back at its place, resized as the
		// engine's layout fits the window: a Width or Height option fixes that side; a height too small
		// for the content grows to it (a 20 px title bar, GUIRecording.RowHeight per row drawn outside
		// fixed-height scroll views, and those views' heights).
		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
			int depth = GUIRecording.Window(text);
			float content;
			try { func(id); } finally { content = GUIRecording.CloseGroups(depth); }
			float width = GUILayoutOption.Find(options, true) ?? screenRect.width;
			float height = GUILayoutOption.Find(options, false) ?? Math.Max(screenRect.height, GUIRecording.TitleHeight + content);
			return new Rect(screenRect.x, screenRect.y, width, height);
		}
	}

	public sealed class GUISkin : Object {
		public GUISkin() {
			button = new GUIStyle();
			label = new GUIStyle();
		}
		public GUIStyle button { get; }
		public GUIStyle label { get; }
	}

	public sealed class GUIStyle {
		public GUIStyle() { }
		// A full copy: changing the copy's state or margin leaves the original alone.
		public GUIStyle(GUIStyle other) {
			fixedHeight = other.fixedHeight;
			fixedWidth = other.fixedWidth;
			fontSize = other.fontSize;
			wordWrap = other.wordWrap;
			normal.textColor = other.normal.textColor;
			RectOffset m = other.margin;
			margin = new RectOffset(m.left, m.right, m.top, m.bottom);
		}
		public float fixedHeight { get; set; }
		public float fixedWidth { get; set; }
		// 0 means the font's own size.
		public int fontSize { get; set; }
		public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
		public GUIStyleState normal { get; } = new GUIStyleState();
		public bool wordWrap { get; set; }

		// Text is measured at 7 px a character (the longest line) and one line height (the font size,
		// 14 when 0) per line; a non-zero fixed width or height wins.
		public Vector2 CalcSize(GUIContent content) {
			string[] lines = (content == null || content.text == null ? "" : content.text).Split('\n');
			int longest = 0;
			foreach (string l in lines) longest = Math.Max(longest, l.Length);
			float lineHeight = fontSize > 0 ? fontSize : 14f;
			return new Vector2(fixedWidth != 0f ? fixedWidth : longest * 7f,
				fixedHeight != 0f ? fixedHeight : lineHeight * lines.Length);
		}
	}

	public class GUIStyleState {
		public Color textColor { get; set; }
	}

	public class GUIContent {
		public GUIContent() { }
		public string text { get; set; } = "";
	}

	public class RectOffset {
		public RectOffset(int left, int right, int top, int bottom) {
			this.left = left; this.right = right; this.top = top; this.bottom = bottom;
		}
		public int left { get; }
		public int right { get; }
		public int top { get; }
		public int bottom { get; }
	}

	public static class GUIUtility {
		// The clipboard: keeps the text last set.
		public static string systemCopyBuffer { get; set; } = "";
	}

	/// <summary>
	/// The record of what IMGUI drew in the frame's repaint pass, and the inputs for it. A frame with
	/// inputs in effect calls OnGUI twice, as the engine does for an input event and the repaint after
	/// it: the input pass, where the controls take the inputs and what they draw is not recorded, then
	/// the repaint pass, recorded. So the record shows the state after the inputs (a window closed by
	/// its button is gone). One line per control, in drawing order:
	/// <c>window: T</c>, <c>label: T</c>, <c>button: T</c>, <c>toggle [x] T</c> / <c>toggle [ ] T</c>
	/// (the state returned), <c>slider V (MIN..MAX)</c> (the value returned). The controls of one
	/// BeginHorizontal/EndHorizontal group share a line, joined by " | ", e.g.
	/// <c>label: Brightness | slider 1 (0..40) | label: 1.0 | button: def</c>. Button and toggle texts
	/// are shown without leading spaces, labels as given; a newline in a text shows as \n. Unbalanced
	/// groups add a line starting "error: ".
	/// </summary>
	public static class GUIRecording {
		private sealed class Input {
			public string Prefix;
			public bool Slide;
			public float Value;
		}
		// An open horizontal group (levels[0] is the top level, whose controls go straight to lines).
		private sealed class Level {
			public readonly List<string> Items = new List<string>();
			public string LastLabel;
		}

		/// <summary>The height of one row of controls in a window's layout: a line of text and margins.</summary>
		public const float RowHeight = 20f;
		/// <summary>The height of a window's title bar.</summary>
		public const float TitleHeight = 20f;

		private static readonly List<string> lines = new List<string>();
		private static readonly List<Input> queued = new List<Input>();
		private static readonly List<Input> active = new List<Input>();
		private static readonly List<Input> unmatched = new List<Input>();
		private static readonly List<Level> levels = new List<Level> { new Level() };
		// The open scroll views' fixed heights (null: sized by their rows), and the window's content height.
		private static readonly List<float?> scrolls = new List<float?>();
		private static float content;

		/// <summary>The controls drawn in the last repaint pass, one line each.</summary>
		public static IReadOnlyList<string> Lines { get { return lines; } }

		/// <summary>
		/// The prefixes of the inputs of the last frame's input pass that no control took (read after
		/// the frame; empty when the frame had no inputs).
		/// </summary>
		public static IReadOnlyList<string> Unmatched { get { return unmatched.ConvertAll(i => i.Prefix); } }

		/// <summary>
		/// Called by the frame loop before the frame's OnGUI calls: puts the queued inputs into effect
		/// for this frame and starts a pass. True when there are inputs: the loop then runs the input
		/// pass, calls BeginRepaint and runs the repaint pass; otherwise the one pass is the repaint.
		/// </summary>
		public static bool BeginFrame() {
			active.Clear();
			active.AddRange(queued);
			queued.Clear();
			unmatched.Clear();
			StartPass();
			return active.Count > 0;
		}

		/// <summary>
		/// Called by the frame loop between the input pass and the repaint pass: the inputs no control
		/// took become Unmatched, and the recording starts again.
		/// </summary>
		public static void BeginRepaint() {
			unmatched.AddRange(active);
			active.Clear();
			StartPass();
		}

		private static void StartPass() {
			lines.Clear();
			levels.Clear();
			levels.Add(new Level());
			scrolls.Clear();
		}

		/// <summary>
		/// Next frame, the first Button or Toggle whose text, leading spaces ignored, starts with the
		/// prefix (ordinal) is clicked: the Button returns true, the Toggle the opposite of its value.
		/// </summary>
		public static void QueueClick(string textPrefix) {
			queued.Add(new Input { Prefix = textPrefix ?? "" });
		}

		/// <summary>
		/// Next frame, the first HorizontalSlider whose row label starts with the prefix returns the
		/// value, clamped to its range. A row's label is the last Label drawn before the slider in the
		/// same horizontal group; leading spaces are ignored.
		/// </summary>
		public static void QueueSlide(string labelPrefix, float value) {
			queued.Add(new Input { Prefix = labelPrefix ?? "", Slide = true, Value = value });
		}

		/// <summary>The recorded lines joined with newlines.</summary>
		public static string Text() { return string.Join("\n", lines); }

		private static Level Top { get { return levels[levels.Count - 1]; } }

		private static void Add(string item) {
			if (levels.Count == 1) Row(item); else Top.Items.Add(item);
		}

		// A row of the screen; it takes a row's height in the window unless a fixed-height view holds it.
		private static void Row(string line) {
			lines.Add(line);
			if (!scrolls.Exists(h => h.HasValue)) content += RowHeight;
		}

		private static string Show(string text) {
			return (text ?? "").Replace("\r\n", "\n").Replace("\n", "\\n");
		}

		private static string Num(float v) { return v.ToString(CultureInfo.InvariantCulture); }

		// Takes the first input in effect of the kind whose prefix starts the text.
		private static Input Take(bool slide, string text) {
			if (text == null) return null;
			string t = text.TrimStart();
			for (int i = 0; i < active.Count; i++) {
				Input input = active[i];
				if (input.Slide == slide && t.StartsWith(input.Prefix.TrimStart(), StringComparison.Ordinal)) {
					active.RemoveAt(i);
					return input;
				}
			}
			return null;
		}

		internal static void BeginGroup() { levels.Add(new Level()); }

		internal static void EndGroup() {
			if (levels.Count == 1) {
				lines.Add("error: EndHorizontal without BeginHorizontal");
				return;
			}
			Level group = Top;
			levels.RemoveAt(levels.Count - 1);
			if (group.Items.Count > 0) Add(string.Join(" | ", group.Items));
		}

		internal static void BeginScroll(float? height) { scrolls.Add(height); }

		internal static void EndScroll() {
			if (scrolls.Count == 0) {
				lines.Add("error: EndScrollView without BeginScrollView");
				return;
			}
			float? height = scrolls[scrolls.Count - 1];
			scrolls.RemoveAt(scrolls.Count - 1);
			if (height.HasValue && !scrolls.Exists(h => h.HasValue)) content += height.Value;
		}

		// Starts a window's record; returns the group depth to close to.
		internal static int Window(string title) {
			lines.Add("window: " + Show(title));
			content = 0f;
			return levels.Count;
		}

		// Closes what the window function left open; returns the height of the window's content.
		internal static float CloseGroups(int depth) {
			while (levels.Count > depth) {
				EndGroup();
				lines.Add("error: BeginHorizontal without EndHorizontal");
			}
			if (scrolls.Count > 0) {
				scrolls.Clear();
				lines.Add("error: BeginScrollView without EndScrollView");
			}
			return content;
		}

		internal static void Label(string text) {
			Add("label: " + Show(text));
			Top.LastLabel = text;
		}

		internal static bool Button(string text) {
			bool clicked = Take(false, text) != null;
			Add("button: " + Show(text).TrimStart());
			return clicked;
		}

		internal static bool Toggle(bool value, string text) {
			bool result = Take(false, text) != null ? !value : value;
			Add("toggle " + (result ? "[x] " : "[ ] ") + Show(text).TrimStart());
			return result;
		}

		internal static float Slider(float value, float left, float right) {
			Input input = Take(true, Top.LastLabel);
			float result = input == null ? value
				: Math.Max(Math.Min(left, right), Math.Min(Math.Max(left, right), input.Value));
			Add("slider " + Num(result) + " (" + Num(left) + ".." + Num(right) + ")");
			return result;
		}
	}
}
