// Stands in for Unity's player loop, the frame loop that calls the scripts in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	// The engine's side that the host (examples/Player) drives: it registers the scene table, loads scenes,
	// feeds input, runs frames and reads what the last OnGUI pass drew.
	public static class Engine
	{
		internal static List<GameObject> objects = new List<GameObject>();
		internal static List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		internal static int pendingLevel = -1;
		internal static bool pendingAdditive;
		internal static List<AsyncOperation> pendingOperations = new List<AsyncOperation>();
		static Action<int> buildScene;
		static int building;
		static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

		// The scene table: scene names by build index, and the callback that builds scene N into the empty world.
		public static string[] SceneNames { get; private set; } = new string[0];

		public static void SetScenes(string[] names, Action<int> build)
		{
			SceneNames = names;
			buildScene = build;
		}

		// Set by Application.Quit: the host stops.
		public static bool QuitRequested { get; internal set; }

		// What the last OnGUI pass drew, one line a control.
		public static List<string> GuiDrawn { get; internal set; } = new List<string>();

		// Loads scene N at once (between frames), as Application.LoadLevel does at the end of a frame.
		public static void LoadScene(int index)
		{
			pendingLevel = index;
			pendingAdditive = false;
			LoadPending();
		}

		public static void RunFrame()
		{
			Time.NextFrame();
			StartPending();
			while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
			{
				Time.fixedTime += Time.fixedDeltaTime;
				Time.inFixedUpdate = true;
				CallAll("FixedUpdate");
				Time.inFixedUpdate = false;
			}
			CallAll("Update");
			foreach (var mb in Behaviours(false))
				foreach (var co in mb.coroutines.ToArray())
					if (mb.gameObject.activeSelf && !mb.destroyed) co.Step(mb);
			CallAll("LateUpdate");
			GUI.BeginPass();
			CallAll("OnGUI");
			GuiDrawn = GUI.EndPass();
			foreach (var d in destroyQueue.ToArray())
				if (d.Value <= Time.time)
				{
					destroyQueue.Remove(d);
					DestroyNow(d.Key);
				}
			if (pendingLevel >= 0) LoadPending();
			Input.EndFrame();
		}

		// For tests: an empty world at time 0 with no input.
		public static void Reset()
		{
			foreach (var go in objects.ToArray()) DestroyNow(go);
			destroyQueue.Clear();
			pendingLevel = -1;
			pendingOperations.Clear();
			QuitRequested = false;
			GuiDrawn = new List<string>();
			Application.loadedLevel = 0;
			Application.loadedLevelName = "";
			Time.Reset();
			Input.Clear();
			PlayerPrefs.keys = null; // read from the file again, as a new start of the game does
		}

		// Input, in Unity's screen coordinates (origin bottom left); the frames that follow see it.
		public static void MouseMove(float x, float y) { Input.mouse = new Vector3(x, y, 0); }
		public static void MouseDown(float x, float y) { MouseMove(x, y); KeyDown(KeyCode.Mouse0); }
		public static void MouseUp(float x, float y) { MouseMove(x, y); KeyUp(KeyCode.Mouse0); }
		public static void KeyDown(KeyCode key) { if (Input.held.Add(key)) Input.pressed.Add(key); }
		public static void KeyUp(KeyCode key) { if (Input.held.Remove(key)) Input.released.Add(key); }
		public static void TouchBegin(float x, float y) { Input.SetTouch(TouchPhase.Began, x, y); }
		public static void TouchMove(float x, float y) { Input.SetTouch(TouchPhase.Moved, x, y); }
		public static void TouchEnd() { Input.SetTouch(TouchPhase.Ended, float.NaN, 0); }
		public static void Tilt(float x, float y, float z) { Input.acceleration = new Vector3(x, y, z); }
		public static void TypeText(string text) { GUI.typed += text; }

		static void LoadPending()
		{
			int level = pendingLevel;
			pendingLevel = -1;
			if (!pendingAdditive)
			{
				foreach (var go in objects.ToArray())
					if (!go.destroyed && !go.transform.root.gameObject.keepOnLoad) DestroyNow(go);
				destroyQueue.RemoveAll(d => !d.Key);
				Time.levelLoadedAt = Time.time;
			}
			// Unity 3.x: the level last loaded, additively or not.
			Application.loadedLevel = level;
			Application.loadedLevelName = SceneNames[level];
			int first = objects.Count;
			building++;
			try { buildScene(level); }
			finally { building--; }
			foreach (var go in objects.GetRange(first, objects.Count - first))
				Activate(go, false);
			foreach (var op in pendingOperations) op.isDone = true;
			pendingOperations.Clear();
		}

		internal static void Activate(GameObject go, bool withChildren)
		{
			if (go.activeSelf)
				foreach (var c in go.components.ToArray())
					if (c is MonoBehaviour) Activate((MonoBehaviour)c);
			if (withChildren)
				foreach (var child in go.transform.children.ToArray())
					Activate(child.gameObject, true);
		}

		// Awake once the object is active (deferred while a scene is being built), then OnEnable if enabled.
		internal static void Activate(MonoBehaviour mb)
		{
			if (building > 0 || mb.destroyed || !mb.gameObject.activeSelf) return;
			if (!mb.awoken)
			{
				mb.awoken = true;
				Call(mb, "Awake");
			}
			if (mb.enabledSelf && !mb.onEnabled && !mb.destroyed && mb.gameObject.activeSelf)
			{
				mb.onEnabled = true;
				Call(mb, "OnEnable");
			}
		}

		internal static void Disable(MonoBehaviour mb)
		{
			if (!mb.onEnabled) return;
			mb.onEnabled = false;
			Call(mb, "OnDisable");
		}

		internal static void Deactivate(GameObject go)
		{
			foreach (var c in go.components.ToArray())
				if (c is MonoBehaviour)
				{
					Disable((MonoBehaviour)c);
					((MonoBehaviour)c).StopAllCoroutines();
				}
		}

		internal static void DestroyNow(Object obj)
		{
			// Destroying a Transform silently does nothing in this stub, whereas Unity logs an
			// error and keeps the Transform.
			if (!obj || obj is Transform) return;
			var go = obj as GameObject;
			if (go != null)
			{
				foreach (var child in go.transform.children.ToArray())
					DestroyNow(child.gameObject);
				foreach (var c in go.components.ToArray())
					DestroyNow(c);
				go.transform.SetLocal(null, go.transform.localPosition, go.transform.localRotation, go.transform.localScale);
				go.transform.destroyed = true;
				objects.Remove(go);
			}
			var mb = obj as MonoBehaviour;
			if (mb != null)
			{
				Disable(mb);
				mb.StopAllCoroutines();
				if (mb.awoken) Call(mb, "OnDestroy");
			}
			if (obj is Component) ((Component)obj).gameObject.components.Remove((Component)obj);
			obj.destroyed = true;
		}

		internal static Object[] Find(Type type, bool includeInactive)
		{
			var found = new List<Object>();
			foreach (var go in objects)
			{
				if (!go.activeSelf && !includeInactive) continue;
				if (type.IsInstanceOfType(go)) found.Add(go);
				foreach (var c in go.components)
					if (type.IsInstanceOfType(c)) found.Add(c);
			}
			return found.ToArray();
		}

		// The scripts of the active objects: all of them, or those enabled and started.
		static List<MonoBehaviour> Behaviours(bool running)
		{
			var list = new List<MonoBehaviour>();
			foreach (var go in objects)
				if (go.activeSelf)
					foreach (var c in go.components)
					{
						var mb = c as MonoBehaviour;
						if (mb != null && (!running || mb.onEnabled && mb.started)) list.Add(mb);
					}
			return list;
		}

		static void StartPending()
		{
			for (bool again = true; again; )
			{
				again = false;
				foreach (var mb in Behaviours(false))
					if (mb.onEnabled && !mb.started && !mb.destroyed)
					{
						mb.started = again = true;
						Call(mb, "Start");
					}
			}
		}

		static void CallAll(string method)
		{
			foreach (var mb in Behaviours(true))
				if (mb.onEnabled && mb.gameObject.activeSelf && !mb.destroyed) Call(mb, method);
		}

		// Script methods are found by name, private or not, on the script's type or a base type, as Unity does.
		static void Call(MonoBehaviour mb, string method)
		{
			MethodInfo m;
			string key = mb.GetType().FullName + "." + method;
			if (!methods.TryGetValue(key, out m))
			{
				for (Type t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[key] = m;
			}
			if (m == null) return;
			try
			{
				var routine = m.Invoke(mb, null) as IEnumerator;
				if (routine != null) mb.StartCoroutine(routine);
			}
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
		}
	}
}
