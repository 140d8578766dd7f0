// Stands in for Unity's Light and RenderSettings: the values that the scripts set and read (nothing is lit).
namespace UnityEngine
{
	public sealed class Light : Behaviour
	{
		public float intensity = 1f;
	}

	public static class RenderSettings
	{
		public static float fogEndDistance = 300f;
	}
}
