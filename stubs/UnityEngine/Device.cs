// Stands in for Unity's device services: Handheld, SystemInfo and Profiler on a computer without a vibrator or a profiler.
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public static class Handheld
	{
		public static void Vibrate() { Debug.Log("Handheld.Vibrate"); }
	}

	public static class SystemInfo
	{
		public static string deviceModel { get { return "PC"; } }
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
	}

	// No profiler is attached: samples are not recorded, as in a release build.
	public static class Profiler
	{
		public static void BeginSample(string name) { }
		public static void EndSample() { }
	}
}
