// Stands in for Unity's Debug: the log goes to standard error; nothing is drawn.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message) { Console.Error.WriteLine(message); }
		public static void LogWarning(object message, Object context = null) { Console.Error.WriteLine("Warning: " + message); }
		public static void LogError(object message, Object context = null) { Console.Error.WriteLine("Error: " + message); }
		/// <summary>
		/// Internal here, unlike Unity's public LogException.
		/// </summary>
		internal static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}
}
