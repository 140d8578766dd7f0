// Stands in for Unity's Random: the engine's random numbers.
namespace UnityEngine
{
	public static class Random
	{
		static System.Random rng = new System.Random();

		// the same numbers again from the same seed
		public static int seed { set { rng = new System.Random(value); } }

		// 0 and 1 both included, as in Unity
		public static float value { get { return (float)(rng.Next() / (double)(int.MaxValue - 1)); } }

		public static float Range(float min, float max) { return min + (max - min) * value; }

		// max excluded
		public static int Range(int min, int max) { return max > min ? min + rng.Next(max - min) : min; }

		public static Vector2 insideUnitCircle
		{
			get
			{
				Vector2 p;
				do p = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
				return p;
			}
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 p;
				do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
				return p;
			}
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				Vector3 p;
				do p = insideUnitSphere; while (p.sqrMagnitude < 1E-04f);
				return p.normalized;
			}
		}
	}
}
