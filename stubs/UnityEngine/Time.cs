// Stands in for Unity's Time: one frame is 1/60 s of real time, scaled by timeScale for the game's time.
namespace UnityEngine
{
	public static class Time
	{
		const float frameSeconds = 1f / 60f;
		static float frameDelta;
		internal static int frameCount;
		internal static float fixedTime, levelLoadedAt;
		internal static bool inFixedUpdate;
		internal const float fixedDeltaTime = 0.02f;

		/// <summary>
		/// Inside FixedUpdate this still gives the frame's time, whereas Unity then returns
		/// fixedTime.
		/// </summary>
		public static float time { get; private set; }
		public static float deltaTime { get { return inFixedUpdate ? fixedDeltaTime : frameDelta; } }
		public static float timeScale { get; set; } = 1f;
		public static float realtimeSinceStartup { get; private set; }
		public static float timeSinceLevelLoad { get { return time - levelLoadedAt; } }

		internal static void NextFrame()
		{
			frameCount++;
			frameDelta = frameSeconds * timeScale;
			time += frameDelta;
			realtimeSinceStartup += frameSeconds;
		}

		internal static void Reset()
		{
			frameCount = 0;
			frameDelta = fixedTime = levelLoadedAt = time = realtimeSinceStartup = 0f;
			timeScale = 1f;
		}
	}
}
