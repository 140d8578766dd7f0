using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The Midnight bonus level's two games (memory, harvesting souls) and the Seabed bonus level (Simon says), played from the
// start to the game-over box and into the play menu's bonus highscores.
public class BonusMidnightSeabedTests : Play
{
	/// <summary>
	/// The level is found by its base type because the control class differs from one bonus level
	/// to another.
	/// </summary>
	static LevelControlBase Level { get { return (LevelControlBase)Object.FindObjectOfType(typeof(LevelControlBase)); } }

	// Merged sessions open the bonus level of Midnight (and Seabed, whose bonus level too if asked).
	static void Unlock(bool seabed)
	{
		Start("EndScene");
		ProfileTests.Merge(global::Level.Sunny, 300, 90);
		// The Seabed bonus level also needs a Midnight session of 120 and a Seabed session.
		ProfileTests.Merge(global::Level.Midnight, 800, seabed ? 120 : 1);
		if (seabed) ProfileTests.Merge(global::Level.Seabed, 1000, 1);
	}

	// Seconds of play until the screen shows the text; what it shows then.
	static string Until(string text, int seconds)
	{
		// The screen is read once first, so it is returned even when the text never shows or
		// seconds is 0.
		string screen = Run("frames 1");
		for (int i = 0; i < seconds && !screen.Contains(text); i++)
			screen = Run("seconds 1");
		return screen;
	}

	// One frame of running towards a point of the platform; true once within reach.
	static bool StepTo(Vector3 to, float within)
	{
		// Within reach, the tilt is levelled so the bee stops there instead of running past.
		if (Playing.Flat(to, Level.Character.localPosition) < within)
		{
			Program.Run("tilt 0 0 0");
			return true;
		}
		Playing.Steer(Level, to);
		return false;
	}

	static string KickAt(Vector3 to)
	{
		// The bee has at most 900 frames to get there; after that it kicks from wherever it
		// stands.
		for (int f = 0; f < 900 && !StepTo(to, 1f); f++) { }
		return Run("key Space", "frames 40");
	}

	[Fact]
	public void MemoryGameMatchesAGroupAndAWrongPickCostsALife()
	{
		Unlock(false);
		Start("0");
		Run("press Play", "seconds 2", "press Down", "seconds 2");
		Assert.StartsWith("scene 8 Bonus_Midnight", Run("press Bonus", "seconds 3"));
		Assert.Contains("text GuiLives: 3 lives", Run("press StartPlaying", "seconds 16"));
		var graves = (Transform[])Playing.Get(Level, "GraveSpawnPoints");
		var tiles = (int[])Playing.Get(Level, "memoryIndex");
		string screen = null;
		for (int j = 0; j < graves.Length; j++)
			if (tiles[j] / 4 == tiles[0] / 4)
				screen = KickAt(graves[j].localPosition);
		Assert.Matches(@"text GuiEnergyChanges\d: (Right!|A match!|Well done!|Good memory!)\\n", screen);
		Assert.Contains("text GuiLives: 3 lives", screen);

		// Wrong picks until the lives run out; a last group left alone is completed, and the graves are shown anew.
		var states = (System.Array)Playing.Get(Level, "memoryState");
		// The loop is capped at 40 rounds, so a stuck game cannot keep the test going forever.
		for (int round = 0, wrongs = 0; round < 40 && !(bool)Playing.Get(Level, "charDead"); round++)
		{
			int first = -1, wrong = -1;
			for (int j = 0; j < graves.Length; j++)
				if (states.GetValue(j).ToString() == "Covered")
				{
					if (first < 0) first = j;
					else if (wrong < 0 && tiles[j] / 4 != tiles[first] / 4) wrong = j;
				}
			// If nothing is covered or the graves are being changed, the test waits, because a
			// kick now would not count as a pick.
			if (first < 0 || (bool)Playing.Get(Level, "memoryChanging"))
				Run("seconds 1");
			else if (wrong < 0)
				KickAt(graves[first].localPosition);
			else
			{
				KickAt(graves[first].localPosition);
				screen = KickAt(graves[wrong].localPosition);
				// The first wrong pair takes the bee from 3 lives to 2.
				if (wrongs++ == 0) Assert.Contains("text GuiLives: 2 lives", screen);
				Run("seconds 2");
			}
		}
		screen = Until("text StatsScoreUnit: matches in a row", 10);
		Assert.Matches("text DieReason: Mission (accomplished!|failed.)", screen);
		Assert.Contains("text StatsScoreUnit: matches in a row", screen);

		Start("0");
		Assert.Contains("text StatsHighscoreBonusUnit: matches in a row", Run("press Play", "seconds 2"));
	}

	// A step towards the point, round the tree in the middle, away from the ray of release while it is shining close by
	// and from the zombies while they hunt the Reaper (the ray is off and they don't shiver).
	static void StepAround(Vector3 to, Transform ray, Transform[] zombies, bool hunting)
	{
		var at = Level.Character.localPosition;
		at.y = 0f;
		// Inside 3.5 units of the middle, with the target on the far side, the bee steps along the
		// tangent (at × up) to go round the tree. The sign of the dot product picks the side
		// nearer the target.
		if (at.magnitude < 3.5f && Vector3.Dot(at, to) < 0f)
			to = at + Vector3.Cross(at, Vector3.up) * Mathf.Sign(Vector3.Dot(Vector3.Cross(at, Vector3.up), to));
		foreach (var danger in zombies)
		{
			var away = at - danger.localPosition;
			away.y = 0f;
			// The shining ray is kept 1.6 units away, and hunting zombies 2 units away.
			if (danger == ray ? ray.gameObject.active && away.magnitude < 1.6f : hunting && danger.gameObject.active && away.magnitude < 2f)
				to = at + away;
		}
		StepTo(to, 0.3f);
	}

	// The nearest of the entities on the platform within the radius, away from the ray of release.
	static Transform Nearest(Transform[] entities, Transform ray, float radius)
	{
		Transform nearest = null;
		foreach (var e in entities)
		{
			var p = e.localPosition;
			// Only entities within the radius of the middle are taken (height ignored), and none
			// within 1.8 of the ray while it shines.
			if (e.gameObject.active && new Vector2(p.x, p.z).magnitude < radius && (!ray.gameObject.active || (p - ray.localPosition).magnitude > 1.8f)
				&& (!nearest || (p - Level.Character.localPosition).magnitude < (nearest.localPosition - Level.Character.localPosition).magnitude))
				nearest = e;
		}
		return nearest;
	}

	// One run of the Reaper until a soul is caught and then one escapes (false if the run ends before): a present makes him
	// strike, the zombies shiver in place and he kicks the nearest; while the ray shines he goes for the zombies that hurry
	// to it; else he takes clocks (energy). What the screen showed at the catch and at the escape.
	static bool HarvestSouls(out string caught, out string escaped)
	{
		caught = escaped = null;
		var lvl = Level;
		var zombies = (Transform[])Playing.Get(lvl, "Zombies");
		var ray = (Transform)Playing.Get(lvl, "RayOfRelease");
		var dangers = new[] { ray, zombies[0], zombies[1], zombies[2] };
		int souls = 0;
		// kicked starts at -100 so the first kick is not held back by the 60-frame wait between
		// kicks.
		for (int f = 0, kicked = -100; f < 6000 && !(bool)Playing.Get(lvl, "charDead"); f++)
		{
			if (caught == null && (int)Playing.Get(lvl, "soulsCaught") > 0)
			{
				caught = Run("frames 1");
				// The escapes are counted from the catch on, so only an escape after the catch
				// ends the run.
				souls = (int)Playing.Get(lvl, "soulsEscaped");
			}
			if (caught != null && (int)Playing.Get(lvl, "soulsEscaped") > souls)
			{
				escaped = Run("frames 1");
				return true;
			}
			// The Reaper is reaping while strikes are left and less than 12 s of level time have
			// passed since the last reaping.
			bool reaping = (int)Playing.Get(lvl, "strikeTimes") > 0 && (float)Playing.Get(lvl, "LevelTime") - (float)Playing.Get(lvl, "lastReaping") < 12f;
			var target = caught != null ? Nearest(lvl.Clocks, ray, 5f) : reaping ? Nearest(zombies, ray, 7.8f)
				: lvl.Presents[0].gameObject.active ? lvl.Presents[0] : ray.gameObject.active ? Nearest(zombies, ray, 5.5f) : Nearest(lvl.Clocks, ray, 5f);
			// The aim is clamped to 7 units from the middle. The zombies are only avoided when the
			// Reaper is neither reaping nor beside a shining ray.
			StepAround(target ? Vector3.ClampMagnitude(target.localPosition, 7f) : lvl.Character.localPosition, ray, dangers, !reaping && !ray.gameObject.active);
			var d = target ? target.localPosition - lvl.Character.localPosition : Vector3.zero;
			// Zombies are kicked at most once every 60 frames. While reaping, the bee must be
			// closer (0.7 instead of 1.2).
			if (target && System.Array.IndexOf(zombies, target) >= 0 && f - kicked > 60 && new Vector2(d.x, d.z).magnitude < (reaping ? 0.7f : 1.2f))
			{
				Program.Run("key Space");
				kicked = f;
			}
		}
		return false;
	}

	[Fact]
	public void ReaperCatchesASoulAndOneEscapes()
	{
		Unlock(false);
		Start("0");
		Assert.StartsWith("scene 8 Bonus_Midnight", Run("load MidnightReaperBonusLevelControl", "seconds 3"));
		Run("press StartPlaying", "seconds 1");
		string caught, escaped;
		// The run is tried at most four times; runs that end before the catch and the escape are
		// played again.
		for (int run = 0; !HarvestSouls(out caught, out escaped) && run < 3; run++)
			Run("seconds 4", "press PlayAgain", "seconds 3");
		Assert.Matches(@"text GuiEnergyChanges\d: \+20 sec", caught);
		Assert.Matches(@"text GuiEnergyChanges\d: -\d+ sec", escaped);

		// The Reaper walks into the ray while it shines (else he takes clocks): floating out ends the run, as the energy running out does.
		var ray = (Transform)Playing.Get(Level, "RayOfRelease");
		var zombies = (Transform[])Playing.Get(Level, "Zombies");
		for (int f = 0; f < 3000 && !(bool)Playing.Get(Level, "charDead"); f++)
		{
			var clock = Nearest(Level.Clocks, ray, 5f);
			if (ray.gameObject.active) StepTo(ray.localPosition, 0.2f);
			else StepAround(clock ? clock.localPosition : Level.Character.localPosition, ray, zombies, true);
		}
		Assert.Matches("text DieReason: Mission (accomplished!|failed.)", Until("text DieReason", 5));

		Start("0");
		Run("press Play", "seconds 2");
		Assert.Contains("text StatsHighscoreBonusUnit: souls caught / escaped", Until("souls caught / escaped", 12));
	}

	// The sequence that the sponges played, once the buttons for repeating it are shown.
	static List<int> Heard()
	{
		// The test waits up to 1200 frames while the sponges still play or no sequence is set yet.
		for (int f = 0; f < 1200 && ((bool)Playing.Get(Level, "spongesActive") || ((List<int>)Playing.Get(Level, "spongeSequence")).Count == 0); f++)
			Program.Frames(1);
		// This is a copy, so later changes to the level's list do not alter what was heard.
		return new List<int>((List<int>)Playing.Get(Level, "spongeSequence"));
	}

	// A click on the coloured button of the tone (the level draws the five in a row at the bottom).
	static string Tone(int note) { return "click " + (272 + 64 * note) + " 32"; }

	[Fact]
	public void SpongesSequenceRepeatedRightThenWrong()
	{
		Unlock(true);
		Start("0");
		Run("press Play", "seconds 2", "press Down", "seconds 1", "press Down", "seconds 2");
		Assert.StartsWith("scene 9 Bonus_Seabed", Run("press Bonus", "seconds 3"));
		Assert.Contains("text GuiLives: 1 life", Run("press StartPlaying", "seconds 1"));
		string screen = null;
		foreach (int note in Heard())
			screen = Run(Tone(note), "frames 10");
		Assert.Matches(@"text GuiEnergyChanges\d: (Right!|Good!|Yes!|Well done!)", screen);
		Assert.Equal(1, (int)Playing.Get(Level, "consecutiveSequences"));

		// (first + 1) % 5 is always a different tone, wrapping 4 to 0.
		screen = Run(Tone((Heard()[0] + 1) % 5), "frames 10");
		Assert.Matches(@"text GuiEnergyChanges\d: (Wrong tone!|Not that one!|Wrong colour!|Oops!)", screen);
		Assert.Contains("text GuiLives: Last life", screen);

		// The next sequence is heard but not repeated, which costs the last life.
		Heard();
		screen = Until("text DieReason", 10);
		Assert.Contains("text GuiLives: No life left", screen);
		Assert.Matches("text DieReason: Mission (accomplished!|failed.)", screen);
		Assert.Contains("text StatsScoreUnit: sequences in a row", Until("sequences in a row", 10));

		Start("0");
		// The highscore may show on the first screen or only once the menu turns to it.
		Assert.Contains("text StatsHighscoreBonusUnit: tones in a sequence", Run("press Play", "seconds 2") + Until("tones in a sequence", 8));
	}
}
