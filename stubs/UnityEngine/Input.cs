// Stands in for Unity's Input: mouse, keys, touches and the accelerometer, as the host's commands set them.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Return = 13, Escape = 27, Space = 32,
		UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
		RightShift = 303, LeftShift = 304, Menu = 319,
		Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public int fingerId;
		public Vector2 position, deltaPosition;
		public int tapCount;
		public TouchPhase phase;
	}

	public static class Input
	{
		// Keys and mouse buttons held; pressed and released since the last frame.
		internal static HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();
		internal static Vector3 mouse;
		static List<Touch> touchList = new List<Touch>();

		public static Vector3 mousePosition { get { return mouse; } }
		public static Vector3 acceleration { get; internal set; }

		public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return pressed.Contains(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return released.Contains(KeyCode.Mouse0 + button); }
		public static bool GetKey(KeyCode key) { return held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return released.Contains(key); }
		public static bool anyKey { get { return held.Count > 0; } }
		public static bool anyKeyDown { get { return pressed.Count > 0; } }

		// The arrow keys, without smoothing.
		public static float GetAxis(string axisName)
		{
			if (axisName == "Horizontal") return (GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) ? 1f : 0f);
			if (axisName == "Vertical") return (GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) ? 1f : 0f);
			throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
		}

		public static int touchCount { get { return touchList.Count; } }
		public static Touch GetTouch(int index) { return touchList[index]; }
		public static Touch[] touches { get { return touchList.ToArray(); } }

		// Finger 0: Began, Moved or Ended (x is NaN: where it was).
		internal static void SetTouch(TouchPhase phase, float x, float y)
		{
			var t = new Touch();
			// Only one touch, finger 0, is ever kept, so touchCount never exceeds 1, while Unity
			// reports every finger on the screen.
			if (touchList.Count > 0) t = touchList[0];
			else if (phase != TouchPhase.Began) return;
			var at = float.IsNaN(x) ? t.position : new Vector2(x, y);
			t.deltaPosition = phase == TouchPhase.Began ? Vector2.zero : at - t.position;
			t.position = at;
			t.phase = phase;
			// tapCount is always 1 here, whereas Unity counts quick repeated taps at the same
			// spot.
			t.tapCount = 1;
			if (touchList.Count > 0) touchList[0] = t; else touchList.Add(t);
		}

		internal static void EndFrame()
		{
			pressed.Clear();
			released.Clear();
			for (int i = touchList.Count - 1; i >= 0; i--)
			{
				var t = touchList[i];
				if (t.phase == TouchPhase.Ended) { touchList.RemoveAt(i); continue; }
				t.phase = TouchPhase.Stationary;
				t.deltaPosition = Vector2.zero;
				touchList[i] = t;
			}
		}

		internal static void Clear()
		{
			held.Clear();
			EndFrame();
			touchList.Clear();
			mouse = Vector3.zero;
			acceleration = Vector3.zero;
		}
	}
}
