using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The Sunny, Medieval and Winter bonus levels played from the play menu, as a player plays them.
public class BonusTests : Play
{
	static LevelControlBase Level { get { return (LevelControlBase)Object.FindObjectOfType(typeof(LevelControlBase)); } }

	static object Get(string name) { return Playing.Get(Level, name); }

	static void Steer(Vector3 to) { Playing.Steer(Level, to); }

	// The nearest clock or heart that can be collected and is wanted, null if none.
	static Transform NearestBonus(Predicate<Transform> wanted)
	{
		Transform best = null;
		foreach (var set in new[] { "Clocks", "Hearts" })
		{
			var items = (Transform[])Get(set);
			// The states array runs parallel to the items, index for index.
			var states = (Array)Get(set == "Clocks" ? "clockStates" : "heartStates");
			for (int i = 0; i < items.Length; i++)
				if (items[i].gameObject.active && states.GetValue(i).ToString() == "Collectable" && wanted(items[i])
					&& (!best || Playing.Flat(items[i].localPosition, Level.Character.localPosition) < Playing.Flat(best.localPosition, Level.Character.localPosition)))
					best = items[i];
		}
		return best;
	}

	// The bonus level of a world, from the play menu (the world's bonus level unlocked by merged sessions).
	static string OpenBonus(params object[] sessions)
	{
		Start("EndScene");
		// Sessions come in triples: level, then the two values that Merge takes.
		for (int i = 0; i < sessions.Length; i += 3)
			ProfileTests.Merge((Level)sessions[i], (int)sessions[i + 1], (int)sessions[i + 2]);
		Start("X_Menu_Play");
		Run("frames 1");
		// There is one Down per world past the first. Four triples give three presses, which reach
		// the fourth world.
		for (int i = 3; i < sessions.Length; i += 3)
			Run("press Down", "seconds 2");
		return Run("press Bonus", "seconds 1", "frames 30", "press StartPlaying");
	}

	// What the play menu's bonus highscores show in turn, after the game-over box's way back to the menu.
	static string BonusHighscores()
	{
		string shown = Run("press ToMenu", "seconds 2");
		// The menu shows one bonus highscore at a time, so it is read three more times, 4 s apart.
		for (int i = 0; i < 3; i++)
			shown += Run("seconds 4");
		return shown;
	}

	[Fact]
	public void SheepGrowsOnKickedClocksUntilThePlatformTurnsOver()
	{
		// a sheep lost before it turns the platform over (it fell off or starved) plays again on a new profile
		int tries = 0;
		do
		{
			// The prefs file named by GAME_PREFS is deleted, so each try starts on a new profile.
			File.Delete(Environment.GetEnvironmentVariable("GAME_PREFS"));
			Assert.StartsWith("scene 7 Bonus_Sunny", OpenBonus(global::Level.Sunny, 600, 1));
			Assert.Contains("text DieReason: Mission failed.", Run("seconds 40")); // a lost run first: it sets no best time
			Run("press PlayAgain", "seconds 1");
			Assert.Matches("text GuiEnergy: (1\\d|20)%", Run("seconds 1"));
			// A fresh run starts the sheep at scale 0.75. Winning brings it to 1.5, twice that.
			Assert.Equal(0.75f, Level.Character.localScale.x, 2);
			for (int f = 0; f < 10000 && !(bool)Get("charDead"); f++)
			{
				// to a clock or heart and kick on it; if there is none, kick a black sheep that holds stolen clocks off the platform
				var bonus = NearestBonus(t => true);
				var thief = Array.Find((Transform[])Get("clockOwners"), t => t && t.gameObject.active);
				// The bee stands 0.7 units nearer the middle than the thief, on the line from the
				// middle. For example, a thief 5 units out gives a spot 4.3 units out.
				var spot = bonus ? bonus.localPosition : thief ? thief.localPosition * (1f - 0.7f / thief.localPosition.magnitude) : Vector3.zero;
				if (!bonus && !thief)
					Program.Run("tilt -0.13334 0 0");
				else if (Playing.Flat(spot, Level.Character.localPosition) > 0.4f)
					Steer(spot);
				else
					Run("tilt -0.13334 0 0", "key Space", "frames 40");
			}
		} while (!(bool)Get("platformOverturned") && ++tries < 3);
		Assert.Equal(1.5f, Level.Character.localScale.x, 2);
		string won = Run("frames 1");
		Assert.Matches("text GuiEnergy: (9\\d|1\\d\\d)%", won);
		Assert.Contains("text DieReason: Mission accomplished!", won);

		// The time shows as minutes and seconds, for example 1:05.
		string time = Regex.Match(won, "text StatsScoreValue: (\\d+:\\d\\d)").Groups[1].Value;
		Assert.Contains("text StatsHighscoreBonusValue: " + time + "\ntext StatsHighscoreBonusUnit: best time", BonusHighscores());
	}

	[Fact]
	public void TennisRallyEndsInMatchPoints()
	{
		Assert.StartsWith("scene 10 Bonus_Medieval", OpenBonus(global::Level.Sunny, 300, 90, global::Level.Midnight, 400, 120,
			global::Level.Seabed, 500, 150, global::Level.Medieval, 1200, 1));
		// a return from close to the net is not aimed beyond the other baseline (with no aim inside the field it is a miss)
		Assert.True(((Vector3)ProfileTests.Call(Level, "CalculateTarget", new Vector3(0f, 0f, -1f), 1f, new Vector3(0f, 0f, 4.25f), false)).z <= 5f);
		// This is the same check from the other side of the net.
		Assert.True(((Vector3)ProfileTests.Call(Level, "CalculateTarget", new Vector3(0f, 0f, 1f), 1f, new Vector3(0f, 0f, -4.25f), true)).z >= -5f);
		var stones = (Transform[])Get("Stones");
		int rally = 0;
		float served = 0f;
		// The test plays until a rally of at least 2 returns has been seen and has ended (pingPong
		// back to 0).
		for (int f = 0; f < 20000 && (rally < 2 || (int)Get("pingPong") > 0); f++)
		{
			// the stone that the footman sent: stand behind where it lands and kick it once it is down
			var lerps = (float[])Get("stoneLerps");
			var owners = (Array)Get("stoneOwners");
			// This finds the active stone whose owner is the opponent, looked up by its index in
			// Stones.
			int s = Array.FindIndex(stones, t => t.gameObject.active && owners.GetValue(Array.IndexOf(stones, t)).ToString() == "Opponent");
			// The bee stands 0.6 units behind the landing spot, on the bee's side.
			var spot = s < 0 ? Vector3.zero : ((Vector3[])Get("stoneTargets"))[s] - new Vector3(0f, 0f, 0.6f);
			// A lerp reaching 1 marks the landing. The first landing's time is kept as the serve.
			if (served == 0f && s >= 0 && lerps[s] >= 1f)
				served = Time.timeSinceLevelLoad;
			// From a lerp of 2 on, or with no stone in play, there is nothing to return.
			if (s < 0 || lerps[s] >= 2f)
				Program.Run("tilt -0.13334 0 0");
			else if (Playing.Flat(spot, Level.Character.localPosition) > 0.2f)
				Steer(spot);
			else if (lerps[s] >= 1f)
				Run("tilt -0.13334 0 0", "key Space", "frames 20");
			else
				Program.Run("tilt -0.13334 0 0");
			rally = Math.Max(rally, (int)Get("pingPong"));
		}
		Assert.InRange(served, 0.1f, 8f); // the serve lands within seconds
		string points = Run("frames 1");
		var match = Regex.Match(points, "text GuiMatchPoints: (\\d+) points?\ntext GuiMatchPointsOpponent: (\\d+) points?");
		// Each rally ends in a point, so the two scores add up to at least the longest rally.
		Assert.True(int.Parse(match.Groups[1].Value) + int.Parse(match.Groups[2].Value) >= rally);
		Assert.Matches("text GuiEnergyChanges\\d: (Opponent|You): \\d+ \\+ \\d points", points);

		for (int f = 0; f < 600 && !(bool)Get("charDead"); f++)
			Steer(new Vector3(0f, 0f, -12f));
		Assert.Contains("text DieReason: Mission accomplished!", Run("seconds 1"));
		string menu = BonusHighscores();
		Assert.Contains("text StatsHighscoreBonusValue: " + rally + " x\ntext StatsHighscoreBonusUnit: returns in a rally", menu);
		Assert.Contains("text StatsHighscoreBonusUnit: match points (you / opponent)", menu);
	}

	// The level goes on behind the game-over box; what it does there is not merged again when the box is left.
	[Fact]
	public void ARunLeftFromItsBoxReachesTheProfileOnce()
	{
		OpenBonus(global::Level.Sunny, 300, 90, global::Level.Midnight, 400, 120, global::Level.Seabed, 500, 150, global::Level.Medieval, 1200, 1);
		for (int f = 0; f < 20000 && !(bool)Get("charDead"); f++)
			Program.Run("frames 1");
		string box = "";
		// The box may take a few seconds to show its score.
		for (int i = 0; i < 10 && !box.Contains("text StatsScoreUnit: match points"); i++)
			box = Run("seconds 1");
		string ratio = Regex.Match(box, "text StatsScoreValue: (\\d+ / \\d+)").Groups[1].Value;
		Assert.Contains("text StatsHighscoreBonusValue: " + ratio + "\ntext StatsHighscoreBonusUnit: match points", BonusHighscores());
	}

	[Fact]
	public void YetiOnAGiraffeRunsOnFlagsUntilTheYetiCatchesIt()
	{
		Assert.StartsWith("scene 11 Bonus_Winter", OpenBonus(global::Level.Sunny, 300, 90, global::Level.Midnight, 400, 120,
			global::Level.Seabed, 500, 150, global::Level.Medieval, 600, 180, global::Level.Winter, 1600, 1));
		string flagTaken = null;
		float jump = 0f, side = 1f;
		for (int f = 0; f < 20000 && (flagTaken == null || !(bool)Get("charDead")); f++)
		{
			// caught before a flag: play again
			if ((bool)Get("charDead"))
			{
				Assert.Matches("text DieReason: Mission (accomplished!|failed.)", Run("seconds 1"));
				Run("press PlayAgain", "seconds 1");
				continue;
			}
			// to a speed flag that is not behind the Yeti, else away from the Yeti and round the platform
			var rider = Level.Character.localPosition;
			var yeti = ((Transform)Get("Yeti")).localPosition;
			var negative = (bool[])Get("ClockIsNegative");
			var clocks = (Transform[])Get("Clocks");
			// Any heart is wanted, but only the clocks that are not negative.
			var flag = NearestBonus(t => Array.IndexOf(clocks, t) < 0 || !negative[Array.IndexOf(clocks, t)]);
			// away is the rider's angle round the middle, seen from the Yeti's, in degrees from
			// -180 to 180.
			float at = Mathf.Atan2(rider.x, rider.z), away = Mathf.DeltaAngle(Mathf.Atan2(yeti.x, yeti.z) * Mathf.Rad2Deg, at * Mathf.Rad2Deg);
			// Near 180° the Yeti is opposite the rider. The side is kept then, so the rider does
			// not flip direction from frame to frame.
			if (Mathf.Abs(away) < 150f)
				side = Mathf.Sign(away);
			// A flag is taken only if the rider is more than 1 unit nearer to it than the Yeti is.
			if (flag && Playing.Flat(flag.localPosition, yeti) > Playing.Flat(flag.localPosition, rider) + 1f)
				Steer(flag.localPosition);
			else if (Playing.Flat(rider, Vector3.zero) < 2f)
				Steer(-yeti);
			else
				Steer(new Vector3(Mathf.Sin(at + side * 0.8f), 0f, Mathf.Cos(at + side * 0.8f)) * 4.5f);
			// the giraffe jumps on the action key; a flag speeds it up
			if (f == 30)
				Program.Run("key Space");
			jump = Mathf.Max(jump, Level.Character.localPosition.y);
			if (flagTaken == null && !(bool)Get("charDead") && (int)Get("cntFlagInc") > 0)
				flagTaken = Run("frames 1");
		}
		Assert.Matches("text GuiEnergy: 1?\\d\\d%\ntext GuiEnergyChanges\\d: \\+\\d+%", flagTaken);
		Assert.True(jump > 1f);
		Assert.Matches("text DieReason: Mission (accomplished!|failed.)", Run("frames 1"));
		Assert.True(Playing.Flat(Level.Character.localPosition, ((Transform)Get("Yeti")).localPosition) < 1.5f);
		// maxSpeed is rounded, as the menu shows it.
		int flags = (int)Get("cntFlagInc"), top = Mathf.RoundToInt((float)Get("maxSpeed"));
		string menu = BonusHighscores();
		Assert.Contains("text StatsHighscoreBonusValue: " + top + "\ntext StatsHighscoreBonusUnit: top speed", menu);
		Assert.Contains("text StatsHighscoreBonusValue: " + flags + "\ntext StatsHighscoreBonusUnit: speed flags", menu);
	}
}
