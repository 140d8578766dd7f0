/*
 * Playing holds helpers shared by the level tests: Get and Set reach members up the class chain,
 * Steer turns a target point into one tilt command relative to the camera, and KickForPoints plays
 * Sunny until a kick scores. SunnyTests plays Sunny from the main menu into the highscore and
 * checks that a setting typed in the config box persists.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The running level, read as a player reads the screen (where things are) and played with the host's commands.
public static class Playing
{
	const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	public static SunnyLevelControl Level { get { return (SunnyLevelControl)Object.FindObjectOfType(typeof(SunnyLevelControl)); } }

	public static object Get(object o, string name)
	{
		// Walks from the runtime type to its bases, fields before properties at each level;
		// DeclaredOnly makes each level answer only for itself, which reaches private members of
		// base classes.
		for (Type t = o.GetType(); t != null; t = t.BaseType)
		{
			var f = t.GetField(name, Members);
			if (f != null) return f.GetValue(o);
			var p = t.GetProperty(name, Members);
			if (p != null) return p.GetValue(o);
		}
		throw new MissingMemberException(name);
	}

	/// <summary>
	/// Only fields are searched, so a property name throws MissingMemberException.
	/// </summary>
	public static void Set(object o, string name, object value)
	{
		for (Type t = o.GetType(); t != null; t = t.BaseType)
		{
			var f = t.GetField(name, Members);
			if (f != null) { f.SetValue(o, value); return; }
		}
		throw new MissingMemberException(name);
	}

	// One frame of tilting the device so that the bee runs towards a point of the platform (the controls turn with the camera).
	public static void Steer(LevelControlBase lvl, Vector3 to)
	{
		var d = to - lvl.Character.localPosition;
		d.y = 0f;
		// With an unrotated camera a target straight ahead gives d=(0,0,1), a=(0,0,-1) and the
		// command "tilt -0.17334 0 0"; one to the right gives a=(-1,0,0) and "tilt -0.13334 0.04
		// 0".
		var a = -(Quaternion.Inverse((Quaternion)Get(lvl, "cameraCurrentRotation")) * d.normalized);
		Program.Run(string.Format(CultureInfo.InvariantCulture, "tilt {0} {1} 0", a.z / 25f - 0.13334f, -a.x / 25f));
	}

	// Plays for points: takes a present (a quest starts), runs to a creature that the quest asks for and kicks it;
	// after a game over it plays again. The points of the kick that scored, 0 if none did within the frames.
	public static int KickForPoints(int frames)
	{
		for (int f = 0; f < frames; f++)
		{
			var lvl = Level;
			// Dead with no energy left means a game over, so the loop presses PlayAgain and waits
			// two seconds.
			if ((bool)Get(lvl, "charDead") && (float)Get(lvl, "charEnergy") <= 0f)
			{
				Program.Run("seconds 1");
				Program.Run("press PlayAgain");
				Program.Run("seconds 2");
				continue;
			}
			Transform target = null;
			// The nearest active wanted entity within 6 of the platform's origin and within 1.2 of
			// the bee's height.
			foreach (var e in Wanted(lvl))
				if (e.gameObject.active && e.localPosition.magnitude < 6f && Mathf.Abs(e.localPosition.y - lvl.Character.localPosition.y) < 1.2f
					&& (!target || Distance(lvl, e) < Distance(lvl, target)))
					target = e;
			if (!target || !(bool)Get(lvl, "charCanInteract"))
				Program.Run("tilt 0 0 0");
			else if (Distance(lvl, target) > 0.65f)
				Steer(lvl, target.localPosition);
			else
			{
				int before = lvl.CurrentStats.Points;
				Program.Run("tilt 0 0 0");
				Program.Run("key Space");
				// A kick that does not raise the points within 30 frames is not returned, and the
				// search goes on.
				Program.Run("frames 30");
				if (lvl.CurrentStats.Points > before)
					return lvl.CurrentStats.Points;
			}
		}
		return 0;
	}

	public static Transform[] Wanted(SunnyLevelControl lvl)
	{
		switch (lvl.QuestCurrentItem)
		{
			case LevelControlBase.QuestEntityType.WhiteSheep: return lvl.WhiteSheep;
			case LevelControlBase.QuestEntityType.BlackSheep: return lvl.BlackSheep;
			case LevelControlBase.QuestEntityType.Goat: return lvl.Goats;
			case LevelControlBase.QuestEntityType.Falcon: return lvl.Falcons;
			default: return lvl.Presents;
		}
	}

	public static float Distance(LevelControlBase lvl, Transform e) { return Flat(e.localPosition, lvl.Character.localPosition); }

	// The distance of two points of the platform, seen from above.
	public static float Flat(Vector3 a, Vector3 b)
	{
		a.y = b.y = 0f;
		// Height is ignored: (3,5,4) and (0,0,0) are 5 apart.
		return (a - b).magnitude;
	}
}

public class SunnyTests : Play
{
	[Fact]
	public void PlaysARunFromTheStartIntoTheHighscore()
	{
		Start("0");
		Assert.Contains("button StartPlaying -> #CONTINUE", Run("press Play", "seconds 2", "press Go", "seconds 2"));
		Assert.Contains("text GuiEnergy: 1m 5", Run("press StartPlaying", "seconds 2"));

		// Holding UpArrow for four seconds runs the bee off the platform, which hurts it and
		// offers Continue.
		var fall = Run("hold UpArrow", "seconds 4", "release UpArrow");
		Assert.Contains("text HurtReason: You fell off the platform.", fall);
		Assert.Contains("button Continue -> #CONTINUE", fall);
		Assert.Contains("gui Button [HudPauseButton]", Run("seconds 4"));

		int points = Playing.KickForPoints(30000);
		Assert.True(points > 0);
		Assert.Matches("text GuiPoints: [1-9]", Run("frames 30"));

		string end = "";
		// At most 40 waits of five seconds, 200 seconds, for the run to end.
		for (int i = 0; i < 40 && !end.Contains("text DieReason:"); i++)
			end = Run("seconds 5");
		Assert.Matches("text DieReason: (Your time ran out|You were hurt and ran out of time|The platform turned over)", end);
		Assert.Contains("text StatsScoreUnit: ", end);
		Assert.Contains("button PlayAgain -> #RESTART", end);

		Start("0");
		var menu = Run("press Play", "seconds 2");
		// The value line must be followed directly by the "best points" unit; two seconds in, the
		// menu has not yet cycled to points a minute.
		var best = Regex.Match(menu, @"text StatsHighscorePointsValue: (\d+)\ntext StatsHighscorePointsUnit: best points");
		Assert.True(best.Success, menu);
		Assert.True(int.Parse(best.Groups[1].Value) >= points);
	}

	[Fact]
	public void SettingsTypedInTheConfigBoxHoldFromTheRestartOn()
	{
		Start("Sunny");
		string box = Run("frames 30", "press StartPlaying", "seconds 1", "key Escape", "seconds 1", "press Configure", "seconds 1");
		Assert.Contains("CharacterEnergyStart=120", box);
		Assert.Contains("text GuiEnergy: 3m", Run("type \\nCharacterEnergyStart=2009\\b", "press ConfigRestart", "seconds 2"));
		// A fresh start of Sunny shows the same energy, so the typed setting was stored beyond the
		// config restart.
		Assert.Contains("text GuiEnergy: 3m", Start("Sunny") + Run("seconds 1"));
	}
}
