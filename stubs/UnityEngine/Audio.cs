// Stands in for Unity's audio: AudioClip, AudioSource and AudioListener, without a sound card (what plays is timed, not heard).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	// There is no art: a clip is blank, with no samples.
	public sealed class AudioClip : Object
	{
		public float length { get { return 0f; } }
	}

	public sealed class AudioListener : Behaviour { }

	// Plays the clip and one-shots in real time, as Unity's audio does (timeScale leaves it alone): playing until their length
	// (at the pitch) has run, or on while looping.
	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop, ignoreListenerVolume;
		float ownVolume = 1f, ownPitch = 1f;
		[NonSerialized] bool playing;
		[NonSerialized] float position, lastTime;
		[NonSerialized] List<float> oneShotEnds = new List<float>();

		public float volume { get { return ownVolume; } set { ownVolume = Mathf.Clamp01(value); } }
		public float pitch { get { return ownPitch; } set { Advance(); ownPitch = value; } }

		public bool isPlaying
		{
			get
			{
				Advance();
				oneShotEnds.RemoveAll(end => end <= Time.realtimeSinceStartup);
				return playing || oneShotEnds.Count > 0;
			}
		}

		void Advance()
		{
			if (playing && (clip == null || !enabled || !gameObject.active))
				playing = false;
			if (!playing)
				return;
			position += (Time.realtimeSinceStartup - lastTime) * ownPitch;
			lastTime = Time.realtimeSinceStartup;
			if (loop && clip.length > 0f)
				position = Mathf.Repeat(position, clip.length);
			else if (position >= clip.length || position < 0f)
				Stop();
		}

		public void Play()
		{
			if (!enabled || !gameObject.active)
			{
				Debug.LogWarning("Can not play a disabled audio source");
				return;
			}
			playing = clip != null;
			position = 0f;
			lastTime = Time.realtimeSinceStartup;
		}

		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			if (clip != null && enabled && gameObject.active)
				oneShotEnds.Add(Time.realtimeSinceStartup + clip.length / Mathf.Abs(ownPitch));
		}

		public void Stop()
		{
			playing = false;
			position = 0f;
			oneShotEnds.Clear();
		}
	}
}
