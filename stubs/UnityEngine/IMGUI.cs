// Stand-in for Unity's immediate-mode GUI (IMGUI: GUI, GUILayout, GUIStyle, GUISkin, ...). It draws
// nothing: every control drawn during an OnGUI pass is recorded as a line of text (GUIRecording), and
// inputs queued for the next pass click a button or toggle, or move a slider, found by its text.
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
		// Windows are not moved here: the rect given to GUILayout.Window comes back unchanged.
		public static void DragWindow() { }
		public delegate void WindowFunction(int id);
	}

	// Layout options only size controls, which are not laid out here.
	public sealed class GUILayoutOption {
		internal GUILayoutOption() { }
	}

	public static class GUILayout {
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

		public static void BeginHorizontal(params GUILayoutOption[] options) { GUIRecording.BeginGroup(); }
		public static void EndHorizontal() { GUIRecording.EndGroup(); }
		// Nothing scrolls: the position comes back as given.
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }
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

		// Records the title, runs the window function at once and returns the rect unchanged. Groups the
		// function left open are closed (and reported) when it returns.
		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
			int depth = GUIRecording.Window(text);
			try { func(id); } finally { GUIRecording.CloseGroups(depth); }
			return screenRect;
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
	/// The record of what IMGUI drew, and the inputs for it. One line per control, in drawing order:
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

		private static readonly List<string> lines = new List<string>();
		private static readonly List<Input> queued = new List<Input>();
		private static readonly List<Input> active = new List<Input>();
		private static readonly List<Level> levels = new List<Level> { new Level() };

		/// <summary>The controls drawn since the last BeginFrame, one line each.</summary>
		public static IReadOnlyList<string> Lines { get { return lines; } }

		/// <summary>
		/// The prefixes of the inputs put into effect by the last BeginFrame that no control has taken;
		/// read after the frame's OnGUI calls, these found no control.
		/// </summary>
		public static IReadOnlyList<string> Unmatched { get { return active.ConvertAll(i => i.Prefix); } }

		/// <summary>
		/// Called by the frame loop before the frame's OnGUI calls: clears the lines and puts the queued
		/// inputs into effect for this frame (inputs of the last frame that found no control are dropped).
		/// </summary>
		public static void BeginFrame() {
			lines.Clear();
			levels.Clear();
			levels.Add(new Level());
			active.Clear();
			active.AddRange(queued);
			queued.Clear();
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
			if (levels.Count == 1) lines.Add(item); else Top.Items.Add(item);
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

		internal static int Window(string title) {
			Add("window: " + Show(title));
			return levels.Count;
		}

		internal static void CloseGroups(int depth) {
			while (levels.Count > depth) {
				EndGroup();
				lines.Add("error: BeginHorizontal without EndHorizontal");
			}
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
