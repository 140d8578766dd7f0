// Stands in for Unity's GameObject: a named, activatable holder of components (Unity 3.x: active is the object's own flag).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal bool activeSelf = true;
		internal bool keepOnLoad;
		Transform ownTransform;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			Engine.objects.Add(this);
			ownTransform = new Transform();
			Attach(ownTransform);
		}

		public Transform transform { get { return ownTransform; } }

		public bool active
		{
			get { return activeSelf; }
			set
			{
				if (activeSelf == value) return;
				activeSelf = value;
				if (value) Engine.Activate(this, false); else Engine.Deactivate(this);
			}
		}

		public void SetActive(bool value) { active = value; }

		// The whole tree changes first, then its scripts hear of it (an OnEnable may hide a child again).
		public void SetActiveRecursively(bool state)
		{
			var changed = new List<GameObject>();
			foreach (var t in GetComponentsInChildren<Transform>(true))
				if (t.gameObject.activeSelf != state)
				{
					t.gameObject.activeSelf = state;
					changed.Add(t.gameObject);
				}
			foreach (var go in changed)
				if (state) Engine.Activate(go, false); else Engine.Deactivate(go);
		}

		internal void Attach(Component c)
		{
			c.owner = this;
			components.Add(c);
		}

		public Component AddComponent(Type componentType)
		{
			var c = (Component)Activator.CreateInstance(componentType, true);
			Attach(c);
			if (c is MonoBehaviour) Engine.Activate((MonoBehaviour)c);
			return c;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (var c in components)
				if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

		public T[] GetComponents<T>() where T : Component
		{
			var found = new List<T>();
			foreach (var c in components)
				if (c is T) found.Add((T)c);
			return found.ToArray();
		}

		public T GetComponentInChildren<T>() where T : Component
		{
			var found = GetComponentsInChildren<T>();
			return found.Length > 0 ? found[0] : null;
		}

		// Depth first from this object; inactive objects only when asked, as in Unity.
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
		{
			var found = new List<T>();
			Collect(found, includeInactive);
			return found.ToArray();
		}

		void Collect<T>(List<T> found, bool includeInactive) where T : Component
		{
			if (activeSelf || includeInactive)
				found.AddRange(GetComponents<T>());
			foreach (var child in transform.children)
				child.gameObject.Collect(found, includeInactive);
		}

		public Renderer renderer { get { return GetComponent<Renderer>(); } }
		public Camera camera { get { return GetComponent<Camera>(); } }
		public Animation animation { get { return GetComponent<Animation>(); } }
		public AudioSource audio { get { return GetComponent<AudioSource>(); } }
	}
}
