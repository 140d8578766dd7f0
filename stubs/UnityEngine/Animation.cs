// Stands in for Unity's legacy animation: Animation, AnimationState, AnimationClip, WrapMode. There is no art, so an
// Animation holds no clips: it has no states and plays nothing.
using System.Collections;

namespace UnityEngine
{
	public enum WrapMode { Default = 0, Once = 1, ClampForever = 8 }

	public sealed class AnimationClip : Object { }

	// The state of a clip; none is made while no clip is imported.
	public sealed class AnimationState
	{
		AnimationState() { }

		public float speed { get; set; }
		public WrapMode wrapMode { get; set; }
	}

	public sealed class Animation : Behaviour, IEnumerable
	{
		public bool playAutomatically = true;

		public AnimationState this[string name] { get { return null; } }

		public AnimationClip GetClip(string name) { return null; }

		public bool isPlaying { get { return false; } }

		public bool Play() { return false; }

		public bool Play(string animation)
		{
			Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!");
			return false;
		}

		public void Stop() { }

		public IEnumerator GetEnumerator() { yield break; }
	}
}
