// Stands in for Unity's particles: the legacy ParticleEmitter and the ParticleSystem's play and emission switches (particles are counted, not drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	// Emits minEmission..maxEmission particles a second while emit is on (or at once by Emit); each lives minEnergy..maxEnergy seconds.
	public class ParticleEmitter : Component
	{
		public float minEmission = 50f, maxEmission = 50f, minEnergy = 3f, maxEnergy = 3f;
		bool emitting = true;
		[NonSerialized] List<float> deaths = new List<float>();
		[NonSerialized] float lastTime = Time.time, due;

		public bool emit { get { return emitting; } set { Advance(); emitting = value; } }

		public int particleCount { get { Advance(); return deaths.Count; } }

		public void Emit() { Emit(Mathf.RoundToInt(Random.Range(minEmission, maxEmission))); }

		public void Emit(int count)
		{
			Advance();
			for (int i = 0; i < count; i++)
				deaths.Add(Time.time + Random.Range(minEnergy, maxEnergy));
		}

		void Advance()
		{
			float now = Time.time;
			if (emitting && gameObject.active)
			{
				due += (now - lastTime) * Random.Range(minEmission, maxEmission);
				for (int n = (int)due, i = 0; i < n; i++)
					deaths.Add(lastTime + (now - lastTime) * (i + 1) / n + Random.Range(minEnergy, maxEnergy));
				due -= (int)due;
			}
			lastTime = now;
			deaths.RemoveAll(death => death <= now);
		}
	}

	public sealed class ParticleSystem : Component
	{
		public bool enableEmission = true;
		public bool isPlaying { get; private set; }

		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }
	}
}
