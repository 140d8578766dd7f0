/*
 * Translates strings and swaps textures for the system language, using a key=value string table
 * loaded from Resources on first use. Get, Language and LocalizeElements each call Initialize
 * while their static field is still null, so callers need no setup call. LocalizeSceneElements
 * gathers GUITexture and GUIText components, either scene-wide or under one transform, and hands
 * them to LocalizeElements. That method replaces textures named in the table's LocalizedImages
 * entry and resolves texts starting with '$' through Get.
 */
using UnityEngine;
using System.Collections.Generic;

sealed class Localized {
	static string lang;
	static Dictionary<string, string> res;
	static Dictionary<string, string> imgs;

	public Localized () {
	}

	public static string Language {
		get {
			if (lang == null) Initialize();
			return lang;
		}
	}

	public static string Get (ResItem item) {
		return Get(item.ToString());
	}
	/// <summary>
	/// Falls back to the key itself, so a missing entry shows its key on screen rather than
	/// nothing.
	/// </summary>
	public static string Get (string key) {
		return Get(key, key);
	}
	/// <summary>
	/// Each miss logs a warning and returns the fallback; missing keys are not cached, so the
	/// warning repeats.
	/// </summary>
	public static string Get (string key, string defaultIfMissing) {
		if (res == null) Initialize();
		if (res.ContainsKey(key)) return res[key];
		else {
			Debug.LogWarning("Missing resource entry '"+key+"' (lang="+Language+").");
			return defaultIfMissing;
		}
	}

	public static void LocalizeSceneElements () {
		LevelControlBase.ProfilerBeginSampleEx("LocalizeSceneElements");
		LocalizeElements(Object.FindSceneObjectsOfType(typeof(GUITexture)));
		LocalizeElements(Object.FindSceneObjectsOfType(typeof(GUIText)));
		LevelControlBase.ProfilerEndSampleEx("LocalizeSceneElements");
	}
	public static void LocalizeSceneElements (Transform objAndChildren) {
		if (!objAndChildren) return;
		LevelControlBase.ProfilerBeginSampleEx("LocalizeSceneElements (Branch "+objAndChildren.name+")");
		LocalizeElements(objAndChildren.GetComponentsInChildren<GUITexture>());
		LocalizeElements(objAndChildren.GetComponentsInChildren<GUIText>());
		LevelControlBase.ProfilerEndSampleEx("LocalizeSceneElements (Branch "+objAndChildren.name+")");
	}
	public static void LocalizeElements (Object[] objects) {
		if (imgs == null) Initialize();
		foreach (Object obj in objects) {
			GUITexture tex = obj as GUITexture;
			if (tex != null && tex.texture && imgs.ContainsKey(tex.texture.name)) {
				Texture t = Resources.Load("Localized/"+lang+"/"+tex.texture.name) as Texture;
				if (t) {
					if (tex.texture != t) {
						// Inset size over texture size is negative on a mirrored axis, so its sign
						// carries the flip into the new inset.
						float xMirror = Mathf.Sign(tex.pixelInset.width / tex.texture.width);
						float yMirror = Mathf.Sign(tex.pixelInset.height / tex.texture.height);
						float x = tex.pixelInset.x;
						float y = tex.pixelInset.y;
						// Anchor factor from the element's position: 0 keeps the left edge, 1
						// keeps the right edge, anything else keeps the center. E.g. width 100 to
						// 120 at 0.5 moves x left by 10.
						float xCenter = tex.transform.localPosition.x == 0 ? 0 : tex.transform.localPosition.x == 1 ? 1 : 0.5f;
						float yCenter = tex.transform.localPosition.y == 0 ? 0 : tex.transform.localPosition.y == 1 ? 1 : 0.5f;
						tex.pixelInset = new Rect(x-(t.width*xMirror-tex.texture.width*xMirror)*xCenter, y-(t.height*yMirror-tex.texture.height*yMirror)*yCenter, t.width*xMirror, t.height*yMirror);
						tex.texture = t;
					}
				} else {
					Debug.LogWarning("Couldn't substitute image '"+tex.texture.name+"' with localized one because it doesn't exist in Resources/Localized/"+lang+" folder but is registered in LocalizedImages in the stringtable.");
				}
			}
			GUIText txt = obj as GUIText;
			// A leading '$' marks the rest of the text as a table key.
			if (txt != null && txt.text.StartsWith("$")) {
				txt.text = Get(txt.text.Substring(1));
			}
		}
	}

	static void Initialize () {
		res = new Dictionary<string, string>(128);
		lang = Application.systemLanguage.ToString();

		// Tries the lowercased language folder first, then a shared table; with neither, res stays
		// empty and every Get returns its fallback.
		TextAsset table = Resources.Load("Localized/"+lang.ToLowerInvariant()+"/stringtable", typeof(TextAsset)) as TextAsset ?? Resources.Load("Localized/stringtable", typeof(TextAsset)) as TextAsset;
		if (table) {
			string[] lines = table.text.Split(new char[] { '\r','\n' }, System.StringSplitOptions.RemoveEmptyEntries);

			for (int i=0, n=lines.Length; i<n; i++) {
				string line = lines[i].Trim();
				if (line.Length == 0) continue;
				if (line[0] == '#') continue;
				// Splits at the first '=' only, so values may contain '='; lines without one are
				// ignored.
				string[] items = line.Split(new char[] { '=' }, 2);
				if (items.Length == 2) {
					// A backslash in a value stands for a line break; a later duplicate key
					// overwrites an earlier one.
					string value = items[1].Trim().Replace('\\', '\n');
					if (value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length-2);
					res[items[0].Trim()] = value;
				}
			}
		}

		// LocalizedImages is a comma-separated list of texture names that have localized copies
		// under Localized/<lang>.
		string[] images = res.ContainsKey("LocalizedImages") ? res["LocalizedImages"].Split(new char[] {','}) : new string[0];
		imgs = new Dictionary<string, string>(images.Length);
		foreach (string img in images) {
			string value = img.Trim();
			if (value.Length > 0) imgs[value] = value;
		}
	}
}
