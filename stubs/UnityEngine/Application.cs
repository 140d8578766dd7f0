// Stands in for Unity's Application: level loading through the host's scene table, quitting, the platform.
using System;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXPlayer, WindowsPlayer, IPhonePlayer, Android, XBOX360, PS3, WiiPlayer, NaCl }
	public enum SystemLanguage { English }
	public enum ThreadPriority { Low, BelowNormal, Normal, High }

	public class AsyncOperation : YieldInstruction
	{
		public bool isDone { get; internal set; }
		public float progress { get { return isDone ? 1f : 0f; } }
	}

	public static class Application
	{
		public static int loadedLevel { get; internal set; }
		public static string loadedLevelName { get; internal set; } = "";
		/// <summary>
		/// Fixed at Android in this stub, unlike Unity, which reports the platform the player runs
		/// on.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static int targetFrameRate { get; set; } = -1;
		public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

		// Takes effect at the end of the frame.
		public static void LoadLevel(int index) { Request(index, false); }
		public static void LoadLevel(string name) { Request(IndexOf(name), false); }
		public static AsyncOperation LoadLevelAsync(int index) { return Request(index, false); }
		public static AsyncOperation LoadLevelAsync(string name) { return Request(IndexOf(name), false); }
		public static AsyncOperation LoadLevelAdditiveAsync(int index) { return Request(index, true); }
		public static AsyncOperation LoadLevelAdditiveAsync(string name) { return Request(IndexOf(name), true); }

		public static void Quit() { Engine.QuitRequested = true; }

		/// <summary>
		/// Only prints the address, unlike Unity, which opens it in the browser.
		/// </summary>
		public static void OpenURL(string url) { Console.WriteLine("OpenURL " + url); }

		static int IndexOf(string name) { return Array.IndexOf(Engine.SceneNames, name); }

		static AsyncOperation Request(int index, bool additive)
		{
			var op = new AsyncOperation();
			if (index < 0 || index >= Engine.SceneNames.Length)
			{
				Debug.LogError("Level " + index + " couldn't be loaded because it has not been added to the build settings.");
				return op;
			}
			Engine.pendingLevel = index;
			Engine.pendingAdditive = additive;
			Engine.pendingOperations.Add(op);
			return op;
		}
	}
}
