// Stands in for Unity's Resources and TextAsset: the Resources folder copied beside the program; a .txt file is a TextAsset, art is absent.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		public string text { get; internal set; }
	}

	public static class Resources
	{
		static readonly string root = Path.Combine(AppContext.BaseDirectory, "Resources");
		static Dictionary<string, TextAsset> loaded = new Dictionary<string, TextAsset>();

		public static Object Load(string path, Type systemTypeInstance = null)
		{
			string dir = Path.GetDirectoryName(Path.Combine(root, path));
			// Only a .txt file is looked for, whereas Unity also loads .json, .xml, .bytes and
			// other text files as TextAssets.
			string file = Path.Combine(dir, Path.GetFileName(path) + ".txt");
			return File.Exists(file) ? Asset(file, systemTypeInstance) : null;
		}

		public static Object[] LoadAll(string path, Type systemTypeInstance = null)
		{
			var found = new List<Object>();
			string dir = Path.Combine(root, path);
			if (Directory.Exists(dir))
			{
				var files = Directory.GetFiles(dir, "*.txt", SearchOption.AllDirectories);
				Array.Sort(files, StringComparer.Ordinal);
				foreach (var file in files)
				{
					var asset = Asset(file, systemTypeInstance);
					if (asset != null) found.Add(asset);
				}
			}
			return found.ToArray();
		}

		static TextAsset Asset(string file, Type type)
		{
			if (type != null && !type.IsAssignableFrom(typeof(TextAsset))) return null;
			TextAsset asset;
			if (!loaded.TryGetValue(file, out asset))
				loaded[file] = asset = new TextAsset { name = Path.GetFileNameWithoutExtension(file), text = File.ReadAllText(file) };
			return asset;
		}
	}
}
