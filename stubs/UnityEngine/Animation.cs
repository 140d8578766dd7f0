// Stands in for Unity's legacy animation: Animation, AnimationState, AnimationClip, WrapMode (states timed over Time.time; nothing is posed).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum WrapMode { Default = 0, Once = 1, ClampForever = 8 }

	public sealed class AnimationClip : Object
	{
		// as an imported clip carries it
		public float length { get; set; }
	}

	public sealed class AnimationState
	{
		readonly AnimationClip ownClip;
		readonly string ownName;
		bool playing;
		float ownTime, ownSpeed = 1f, lastTime;
		WrapMode ownWrapMode;

		internal AnimationState(AnimationClip clip, string name)
		{
			ownClip = clip;
			ownName = name;
		}

		public string name { get { return ownName; } }
		public AnimationClip clip { get { return ownClip; } }
		public bool enabled { get { Advance(); return playing; } }
		public float speed { get { return ownSpeed; } set { Advance(); ownSpeed = value; } }
		public WrapMode wrapMode { get { return ownWrapMode; } set { Advance(); ownWrapMode = value; } }

		// A Once (or Default) state stops and rewinds when it has run past its end; ClampForever holds on.
		void Advance()
		{
			if (!playing || Time.time == lastTime)
				return;
			ownTime += (Time.time - lastTime) * ownSpeed;
			lastTime = Time.time;
			if (ownWrapMode != WrapMode.ClampForever && (ownTime >= ownClip.length || ownTime < 0f))
				Stop();
		}

		internal void Play()
		{
			Advance();
			if (!playing)
				ownTime = 0f;
			playing = true;
			lastTime = Time.time;
		}

		internal void Stop()
		{
			playing = false;
			ownTime = 0f;
		}
	}

	public sealed class Animation : Behaviour, IEnumerable
	{
		public AnimationClip clip;
		public bool playAutomatically = true;
		AnimationClip[] clips = new AnimationClip[0];
		string[] clipNames = new string[0];
		[NonSerialized] List<AnimationState> states;

		// The clips' states, made afresh for each component (a clone starts with its own).
		List<AnimationState> States
		{
			get
			{
				if (states == null)
				{
					states = new List<AnimationState>();
					for (int i = 0; i < clips.Length; i++)
						states.Add(new AnimationState(clips[i], clipNames[i]));
				}
				return states;
			}
		}

		public AnimationState this[string name]
		{
			get
			{
				foreach (var state in States)
					if (state.name == name)
						return state;
				return null;
			}
		}

		public void AddClip(AnimationClip clip, string newName)
		{
			int i = Array.IndexOf(clipNames, newName);
			if (i < 0)
			{
				i = clips.Length;
				Array.Resize(ref clips, i + 1);
				Array.Resize(ref clipNames, i + 1);
			}
			clips[i] = clip;
			clipNames[i] = newName;
			States.RemoveAll(s => s.name == newName);
			States.Add(new AnimationState(clip, newName));
		}

		public AnimationClip GetClip(string name)
		{
			AnimationState state = this[name];
			return state != null ? state.clip : null;
		}

		public bool isPlaying
		{
			get
			{
				foreach (var state in States)
					if (state.enabled)
						return true;
				return false;
			}
		}

		public bool Play() { return clip != null && Play(clip.name); }

		// Plays the named state and stops the others; a state already playing goes on without rewinding.
		public bool Play(string animation)
		{
			AnimationState state = this[animation];
			if (state == null)
			{
				Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!");
				return false;
			}
			foreach (var other in States)
				if (other != state)
					other.Stop();
			state.Play();
			return true;
		}

		public void Stop()
		{
			foreach (var state in States)
				state.Stop();
		}

		public IEnumerator GetEnumerator() { return States.GetEnumerator(); }
	}
}
