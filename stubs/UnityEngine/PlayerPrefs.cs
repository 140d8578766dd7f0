// Stand-in for Unity's PlayerPrefs: the keys live in a text file (the environment variable GAME_PREFS, else PlayerPrefs.txt in the working folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public sealed class PlayerPrefs
	{
		internal static Dictionary<string, object> keys;
		static string path;

		/// <summary>The keys of the file; read on first use and again whenever GAME_PREFS names another file.</summary>
		static Dictionary<string, object> Keys
		{
			get
			{
				var file = Environment.GetEnvironmentVariable("GAME_PREFS");
				if (string.IsNullOrEmpty(file))
					file = "PlayerPrefs.txt";
				if (keys == null || file != path)
				{
					path = file;
					keys = new Dictionary<string, object>();
					if (File.Exists(path))
						foreach (var line in File.ReadAllLines(path))
						{
							var part = line.Split('\t');
							if (part.Length == 3)
								keys[Unescape(part[0])] = part[1] == "i" ? int.Parse(part[2], CultureInfo.InvariantCulture) : (object)Unescape(part[2]);
						}
				}
				return keys;
			}
		}

		static string Escape(string text)
		{
			return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		static string Unescape(string text)
		{
			var result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '\\' && i + 1 < text.Length)
				{
					c = text[++i];
					c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
				}
				result.Append(c);
			}
			return result.ToString();
		}

		static T Get<T>(string key, T defaultValue)
		{
			object value;
			return Keys.TryGetValue(key, out value) && value is T ? (T)value : defaultValue;
		}

		// Kept in memory until Save.
		public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
		public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
		public static void SetInt(string key, int value) { Keys[key] = value; }
		public static void SetString(string key, string value) { Keys[key] = value; }

		public static bool HasKey(string key)
		{
			return Keys.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			Keys.Remove(key);
		}

		/// <summary>Writes the keys to the file, one a line: name, type (i or s) and value, tab separated.</summary>
		public static void Save()
		{
			var lines = new List<string>();
			foreach (var pair in Keys)
				lines.Add(Escape(pair.Key) + "\t" + (pair.Value is int ? "i" : "s") + "\t"
					+ Escape(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
			File.WriteAllLines(path, lines);
		}
	}
}
