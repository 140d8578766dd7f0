// Stands in for Unity's UnityEngine.Object: identity, names, cloning, destruction and the scene-wide look-ups.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int lastInstanceID;
		int instanceID = ++lastInstanceID;
		string objectName = "";
		internal bool destroyed;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		public int GetInstanceID() { return instanceID; }

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		// A destroyed object is false and equals null, as in Unity.
		public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null)) return b.destroyed;
			if (ReferenceEquals(b, null)) return a.destroyed;
			return false;
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && destroyed; }

		public override int GetHashCode() { return instanceID; }

		public static Object Instantiate(Object original) { return Copy(original, false, Vector3.zero, Quaternion.identity); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Copy(original, true, position, rotation); }

		static Object Copy(Object original, bool place, Vector3 position, Quaternion rotation)
		{
			// Only a Component or a GameObject can be cloned here; any other Object, such as a
			// TextAsset, fails this cast, whereas Unity also clones plain assets.
			GameObject go = original is Component ? ((Component)original).gameObject : (GameObject)original;
			var map = new Dictionary<Object, Object>();
			GameObject clone = Clone(go, null, map);
			clone.name = go.name + "(Clone)";
			foreach (var pair in map)
				if (pair.Key is Component && !(pair.Key is Transform))
					CopyFields(pair.Key, pair.Value, map);
			if (place)
			{
				clone.transform.position = position;
				clone.transform.rotation = rotation;
			}
			Engine.Activate(clone, true);
			return map[original];
		}

		static GameObject Clone(GameObject go, Transform parent, Dictionary<Object, Object> map)
		{
			var clone = new GameObject(go.name);
			clone.activeSelf = go.activeSelf;
			map[go] = clone;
			map[go.transform] = clone.transform;
			clone.transform.SetLocal(parent, go.transform.localPosition, go.transform.localRotation, go.transform.localScale);
			foreach (var c in go.components)
				if (!(c is Transform))
				{
					var copy = (Component)Activator.CreateInstance(c.GetType(), true);
					if (c is Behaviour) ((Behaviour)copy).enabledSelf = ((Behaviour)c).enabledSelf;
					clone.Attach(copy);
					map[c] = copy;
				}
			foreach (var child in go.transform.children.ToArray())
				Clone(child.gameObject, clone.transform, map);
			return clone;
		}

		// Copies the serialized fields (the public ones; every field of the engine's own components),
		// pointing references into the cloned hierarchy at their clones, as Unity does.
		static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					// Private fields marked SerializeField are skipped here, while Unity copies
					// them.
					if (!(t.Assembly == typeof(Object).Assembly || f.IsPublic) || f.IsDefined(typeof(NonSerializedAttribute), false))
						continue;
					object v = f.GetValue(from);
					if (v is Object && map.ContainsKey((Object)v))
						v = map[(Object)v];
					else if (v is Array)
					{
						var a = (Array)((Array)v).Clone();
						for (int i = 0; a is Object[] && i < a.Length; i++)
							if (a.GetValue(i) != null && map.ContainsKey((Object)a.GetValue(i))) a.SetValue(map[(Object)a.GetValue(i)], i);
						v = a;
					}
					// Lists and other non-Object references are assigned as they are, so the clone
					// shares them with the original, whereas Unity gives the clone its own copy of
					// serialized lists and classes.
					f.SetValue(to, v);
				}
		}

		public static void Destroy(Object obj, float t = 0f)
		{
			if (obj) Engine.destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
		}

		public static void DestroyObject(Object obj, float t = 0f) { Destroy(obj, t); }

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target is Component ? ((Component)target).gameObject : target as GameObject;
			if (go) go.transform.root.gameObject.keepOnLoad = true;
		}

		// Active objects only, as in Unity.
		public static Object FindObjectOfType(Type type)
		{
			var found = FindObjectsOfType(type);
			return found.Length > 0 ? found[0] : null;
		}

		public static Object[] FindObjectsOfType(Type type) { return Engine.Find(type, false); }

		// Inactive objects too.
		public static Object[] FindSceneObjectsOfType(Type type) { return Engine.Find(type, true); }
	}
}
