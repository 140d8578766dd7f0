// Stands in for Unity's Component, Behaviour and MonoBehaviour: parts of a GameObject, scripts with their coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject owner;

		public GameObject gameObject { get { return owner; } }
		public Transform transform { get { return owner.transform; } }
		public override string name { get { return owner.name; } set { owner.name = value; } }

		public T GetComponent<T>() where T : Component { return owner.GetComponent<T>(); }
		public T[] GetComponents<T>() where T : Component { return owner.GetComponents<T>(); }
		public T GetComponentInChildren<T>() where T : Component { return owner.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component { return owner.GetComponentsInChildren<T>(includeInactive); }

		public Renderer renderer { get { return owner.renderer; } }
		public Camera camera { get { return owner.camera; } }
		public Animation animation { get { return owner.animation; } }
	}

	public class Behaviour : Component
	{
		internal bool enabledSelf = true;

		public bool enabled
		{
			get { return enabledSelf; }
			set
			{
				if (enabledSelf == value) return;
				enabledSelf = value;
				if (this is MonoBehaviour)
				{
					if (value) Engine.Activate((MonoBehaviour)this);
					else Engine.Disable((MonoBehaviour)this);
				}
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, onEnabled, started;
		internal List<Coroutine> coroutines = new List<Coroutine>();

		public static void print(object message) { Debug.Log(message); }

		// Runs the routine at once up to its first yield; the frame loop resumes it after Update.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var co = new Coroutine(routine);
			coroutines.Add(co);
			co.Step(this);
			return co;
		}

		/// <summary>
		/// Unlike Unity, where StopAllCoroutines is public and scripts may call it, this stub keeps
		/// it internal, so only the engine uses it. It marks each coroutine done, so anything
		/// yielding on one of them resumes, and then empties the list.
		/// </summary>
		internal void StopAllCoroutines()
		{
			foreach (var co in coroutines) co.done = true;
			coroutines.Clear();
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	// A running coroutine: a stack of nested routines and what the top one waits for.
	public sealed class Coroutine : YieldInstruction
	{
		Stack<IEnumerator> routines = new Stack<IEnumerator>();
		object waitingFor;
		float resumeAt;
		int steppedFrame = -1;
		internal bool done;

		internal Coroutine(IEnumerator routine) { routines.Push(routine); }

		bool Waiting()
		{
			if (waitingFor is WaitForSeconds) return Time.time < resumeAt;
			if (waitingFor is Coroutine) return !((Coroutine)waitingFor).done;
			if (waitingFor is AsyncOperation) return !((AsyncOperation)waitingFor).isDone;
			return false;
		}

		internal void Step(MonoBehaviour owner)
		{
			if (done || steppedFrame == Time.frameCount || Waiting()) return;
			steppedFrame = Time.frameCount;
			waitingFor = null;
			while (routines.Count > 0)
			{
				IEnumerator top = routines.Peek();
				bool more;
				try { more = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); more = false; routines.Clear(); }
				if (!more) { routines.Pop(); continue; }
				object yielded = top.Current;
				if (yielded is IEnumerator) { routines.Push((IEnumerator)yielded); continue; }
				waitingFor = yielded;
				if (yielded is WaitForSeconds) resumeAt = Time.time + ((WaitForSeconds)yielded).seconds;
				return;
			}
			done = true;
			owner.coroutines.Remove(this);
		}
	}
}
