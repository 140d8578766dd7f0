// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent): one OnGUI pass a frame, recorded for the screen dump.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public enum TextAlignment { Left, Center, Right }
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

	public class GUIContent
	{
		public string text;
		public GUIContent(string text) { this.text = text; }
	}

	public class GUIStyleState
	{
		public Color textColor = Color.black;
	}

	// Without font assets, text is measured in the built-in font: 16 pixels a line, 8 a character.
	public class GUIStyle
	{
		const float charWidth = 8f;
		public Font font;
		public bool wordWrap;
		public TextAnchor alignment;
		public GUIStyleState normal = new GUIStyleState();

		public GUIStyle() { }

		public GUIStyle(GUIStyle other)
		{
			font = other.font;
			wordWrap = other.wordWrap;
			alignment = other.alignment;
			normal.textColor = other.normal.textColor;
		}

		public static GUIStyle none { get { return new GUIStyle(); } }

		public float lineHeight { get { return 16f; } }

		public float CalcHeight(GUIContent content, float width)
		{
			int lines = 0, perLine = Math.Max(1, (int)(width / charWidth));
			foreach (var paragraph in content.text.Split('\n'))
			{
				int used = 0;
				lines++;
				foreach (var word in paragraph.Split(' '))
				{
					if (wordWrap && used > 0 && used + 1 + word.Length > perLine) { lines++; used = 0; }
					used += (used > 0 ? 1 : 0) + word.Length;
				}
			}
			return lines * lineHeight;
		}
	}

	// A button takes the click released in its rect during the pass (GUI coordinates: origin top left;
	// groups and scroll views offset and clip); the first text area drawn takes the text typed since the last pass.
	public class GUI
	{
		internal static string typed = "";
		static List<string> drawn = new List<string>();
		static List<Rect> clips = new List<Rect>();
		static Vector2 offset;
		static List<Vector2> offsets = new List<Vector2>();
		static bool clicked;
		static Vector2 click;

		/// <summary>
		/// Stored but never applied to what is drawn, unlike Unity, which tints the controls drawn
		/// after it.
		/// </summary>
		public static Color color { get; set; } = Color.white;

		internal static void BeginPass()
		{
			drawn = new List<string>();
			clips.Clear();
			offsets.Clear();
			offset = Vector2.zero;
			clicked = Input.GetMouseButtonUp(0);
			click = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
		}

		internal static List<string> EndPass()
		{
			typed = "";
			return drawn;
		}

		static Rect Place(Rect r) { return new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height); }

		static void Record(string control, Rect position, string what)
		{
			Rect r = Place(position);
			drawn.Add(control + " " + what + " at " + F(r.x) + "," + F(r.y) + " " + F(r.width) + "x" + F(r.height));
		}

		static string F(float v) { return Math.Round(v, 1).ToString(CultureInfo.InvariantCulture); }

		static string Name(Texture image) { return image ? "[" + image.name + "]" : "[none]"; }

		static bool Hit(Rect position)
		{
			if (!clicked || !Place(position).Contains(click)) return false;
			foreach (var clip in clips)
				if (!clip.Contains(click)) return false;
			clicked = false;
			return true;
		}

		/// <summary>
		/// The style argument is ignored in this stub, unlike Unity, which draws the button with
		/// it.
		/// </summary>
		public static bool Button(Rect position, string text, GUIStyle style)
		{
			Record("Button", position, "\"" + text + "\"");
			return Hit(position);
		}

		public static bool Button(Rect position, Texture image, GUIStyle style)
		{
			Record("Button", position, Name(image));
			return Hit(position);
		}

		public static void Label(Rect position, string text, GUIStyle style) { Record("Label", position, "\"" + text + "\""); }

		public static void Label(Rect position, GUIContent content, GUIStyle style) { Label(position, content.text, style); }

		// A backspace ('\b') removes the last character.
		public static string TextArea(Rect position, string text)
		{
			foreach (char c in typed)
				text = c != '\b' ? text + c : text.Substring(0, Math.Max(0, text.Length - 1));
			typed = "";
			Record("TextArea", position, "\"" + text + "\"");
			return text;
		}

		public static void DrawTexture(Rect position, Texture image) { Record("Texture", position, Name(image)); }

		/// <summary>
		/// Scale mode and blending are ignored and only the rect and texture name are recorded,
		/// unlike Unity, which fits and blends the image.
		/// </summary>
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image); }

		/// <summary>
		/// Only records the bar and returns value unchanged, unlike Unity, where dragging or
		/// clicking the bar moves it.
		/// </summary>
		public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue)
		{
			Record("Scrollbar", position, F(value) + "+" + F(size) + " of " + F(leftValue) + ".." + F(rightValue));
			return value;
		}

		public static void BeginGroup(Rect position)
		{
			clips.Add(Place(position));
			offsets.Add(offset);
			offset = new Vector2(offset.x + position.x, offset.y + position.y);
		}

		public static void EndGroup()
		{
			clips.RemoveAt(clips.Count - 1);
			offset = offsets[offsets.Count - 1];
			offsets.RemoveAt(offsets.Count - 1);
		}

		// The scroll position is kept within the contents; viewRect's corner shows at the view's corner when not scrolled.
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false, bool alwaysShowVertical = false)
		{
			scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
			scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
			BeginGroup(position);
			offset -= scrollPosition + new Vector2(viewRect.x, viewRect.y);
			return scrollPosition;
		}

		public static void EndScrollView() { EndGroup(); }
	}
}
