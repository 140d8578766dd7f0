// The host: starts scene 0 (or the scene named on the command line) and runs frames from the commands read on
// standard input, one a line; `show` prints the screen. The commands are listed in Run.
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
	public static void Main(string[] args)
	{
		Start(args.Length > 0 ? args[0] : "0");
		string line;
		while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
			Run(line);
	}

	// A fresh engine with the game's scene table, and the scene loaded.
	public static void Start(string scene)
	{
		Engine.Reset();
		Scenes.Register();
		int index = Scenes.Select(scene);
		if (index < 0) throw new ArgumentException("No scene " + scene);
		Engine.LoadScene(index);
	}

	public static void Run(string line)
	{
		var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		if (a.Length == 0) return;
		switch (a[0])
		{
			case "frames": Frames(int.Parse(a[1])); break;
			case "seconds": Frames((int)Math.Round(Number(a[1]) * 60f)); break;
			case "click": Click(Number(a[1]), Number(a[2])); break;
			case "press": Press(a[1]); break;
			case "key": Engine.KeyDown(Key(a[1])); Frames(1); Engine.KeyUp(Key(a[1])); Frames(1); break;
			case "hold": Engine.KeyDown(Key(a[1])); Frames(1); break;
			case "release": Engine.KeyUp(Key(a[1])); Frames(1); break;
			case "tilt": Engine.Tilt(Number(a[1]), Number(a[2]), Number(a[3])); Frames(1); break;
			case "touch": Engine.TouchBegin(Number(a[1]), Number(a[2])); Frames(1); break;
			case "drag": Engine.TouchMove(Number(a[1]), Number(a[2])); Frames(1); break;
			case "lift": Engine.TouchEnd(); Frames(1); break;
			case "type": Engine.TypeText(line.Trim().Substring(4).TrimStart().Replace("\\n", "\n").Replace("\\b", "\b")); Frames(1); break;
			case "load":
				int index = Scenes.Select(a[1]);
				if (index >= 0) Application.LoadLevel(index); else Console.Error.WriteLine("No scene " + a[1]);
				Frames(1);
				break;
			case "show": Console.Write(Show()); break;
			default: Console.Error.WriteLine("Unknown command: " + line); break;
		}
	}

	public static void Frames(int n)
	{
		for (int i = 0; i < n && !Engine.QuitRequested; i++)
			Engine.RunFrame();
	}

	static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

	static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

	static void Click(float x, float y)
	{
		Engine.MouseDown(x, y);
		Frames(1);
		Engine.MouseUp(x, y);
		Frames(2); // a menu acts on a click in the pass after it, and takes no input in that pass
	}

	// The middle of the active button whose name or action is NAME and that can be pressed.
	static void Press(string name)
	{
		foreach (GUITexture b in Object.FindObjectsOfType(typeof(GUITexture)))
		{
			string action = null;
			if (Button(b, ref action) && (b.name == name || action == name))
			{
				Rect r = b.GetScreenRect();
				Click(r.x + r.width / 2f, r.y + r.height / 2f);
				return;
			}
		}
		Console.Error.WriteLine("No button " + name + " that can be pressed");
	}

	// The button's action in an active menu (Buttons[i] <-> LevelSwitchTos[i]) and whether it can be pressed.
	static bool Button(GUITexture b, ref string action)
	{
		bool enabled = b.enabled;
		Type menuType = Scenes.GameType("MenuControlBase");
		if (menuType == null) return enabled;
		foreach (var menu in Object.FindObjectsOfType(menuType))
		{
			var buttons = (GUITexture[])menuType.GetField("Buttons").GetValue(menu);
			var actions = (string[])menuType.GetField("LevelSwitchTos").GetValue(menu);
			int i = Array.IndexOf(buttons, b);
			if (i < 0 || i >= actions.Length) continue;
			action = actions[i];
			enabled &= (bool)menuType.GetMethod("IsButtonEnabled", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, new object[] { b, action });
		}
		return enabled;
	}

	// The scene's name, the texts and buttons on screen, and what the last OnGUI pass drew.
	public static string Show()
	{
		var s = new StringBuilder();
		s.AppendLine("scene " + Application.loadedLevel + " " + Application.loadedLevelName);
		foreach (GUIText t in Object.FindObjectsOfType(typeof(GUIText)))
			if (t.enabled && t.text != "") s.AppendLine("text " + t.name + ": " + t.text.Replace("\n", "\\n"));
		foreach (GUITexture b in Object.FindObjectsOfType(typeof(GUITexture)))
		{
			string action = null;
			bool enabled = Button(b, ref action);
			s.AppendLine("button " + b.name + (action != null ? " -> " + action : "") + (enabled ? "" : " (disabled)") + (b.color.a > 0f ? "" : " (invisible)"));
		}
		foreach (var drawn in Engine.GuiDrawn)
			s.AppendLine("gui " + drawn.Replace("\n", "\\n"));
		return s.ToString();
	}
}
