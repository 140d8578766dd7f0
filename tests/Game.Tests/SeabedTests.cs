using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The Seabed level played with the host's commands; where things are is read from the running level, as a player sees them.
public class SeabedTests : Play
{
	static SeabedLevelControl Level { get { return (SeabedLevelControl)Object.FindObjectOfType(typeof(SeabedLevelControl)); } }

	static object Get(string name) { return Playing.Get(Level, name); }

	/// <summary>
	/// Air runs from 0 to 1, and the screen shows it as a percentage.
	/// </summary>
	static float Air { get { return (float)Get("charEssentials"); } }

	static int AirShown(string show) { return int.Parse(Regex.Match(show, @"text GuiEssentials: (\d+)").Groups[1].Value); }

	static bool Shown(string box) { return ((Component)Get(box)).gameObject.active; }

	static Transform[] Sponges { get { var l = Level; return new[] { l.SpongeA, l.SpongeB, l.SpongeC, l.SpongeD, l.SpongeE }; } }

	static Transform BubblingSeaHorse() { return Level.SeaHorses[(int)Get("seaHorseCurrentlyBubbling")]; }

	static float Distance(Transform e) { return Playing.Distance(Level, e); }

	// One frame: the bee runs towards the entity, or stands.
	static void Steer(Transform to)
	{
		if (to) Playing.Steer(Level, to.localPosition);
		else Program.Run("tilt 0 0 0");
	}

	/// <summary>
	/// These fields are static, so the constructor clears them for every test.
	/// </summary>
	static bool eventBox;
	static string scored;
	static readonly List<KeyValuePair<bool, string>> answers = new List<KeyValuePair<bool, string>>();

	public SeabedTests()
	{
		eventBox = false;
		scored = null;
		answers.Clear();
	}

	// Plays until `done`: runs to what `aim` picks and kicks it there (never a sea horse), goes on after a fall and
	// the lantern-fish tutorial, plays again after a game over. Notes the screen after the first kick that scored and,
	// for each kick of a sponge in the event, whether its colour was the lantern's and what the game answered.
	static bool PlayUntil(Func<bool> done, Func<Transform> aim, int frames)
	{
		for (int f = 0; f < frames; f++)
		{
			if (done()) return true;
			Color lantern = Level.LanternMat.GetColor("_TintColor");
			// The colour counts as steady only if it has not changed since the last frame.
			// SpongeOfTheLantern relies on this.
			steady = Difference(lantern, lanternBefore) == 0f;
			lanternBefore = lantern;
			if (Shown("GuiMessageGameOver")) { Run("seconds 1", "press PlayAgain", "frames 30"); continue; }
			if (Shown("GuiMessageContinue")) { Program.Run("press Continue"); continue; }
			if (Shown("GuiMessageEventTutorial")) { eventBox = true; Program.Run("press StartEvent"); continue; }
			// With no target, Steer stands still. This applies while dead and when aim is null.
			var target = (bool)Get("charDead") || aim == null ? null : aim();
			// a sponge answers the key at once, a creature is hit about half a second later: the key goes while running in
			float reach = Array.IndexOf(Sponges, target) >= 0 ? 1f : 1.8f;
			// The bee keeps running until the target is in reach and at about its own height. A
			// sea horse is only ever run to.
			if (!target || Array.IndexOf(Level.SeaHorses, target) >= 0 || Distance(target) > reach
				|| Mathf.Abs(target.localPosition.y - Level.Character.localPosition.y) > 0.8f)
			{
				Steer(target);
				continue;
			}
			int points = Level.CurrentStats.Points, hits = (int)Playing.Get(Level.CurrentStats, "totalHits");
			bool sponge = Array.IndexOf(Sponges, target) >= 0 && (bool)Get("InLanternMode"), same = target == SpongeOfTheLantern();
			// The answer texts are counted before and after the key, so an answer already on the
			// screen is not taken as a new one.
			string before = Run(), seen = Run("key Space");
			if (sponge && Count(seen, "Right colour!") > Count(before, "Right colour!")) answers.Add(new KeyValuePair<bool, string>(same, "Right"));
			else if (sponge && Count(seen, "Wrong colour!") > Count(before, "Wrong colour!")) answers.Add(new KeyValuePair<bool, string>(same, "Wrong"));
			for (int k = 0; k < 40; k++) Steer(target);
			// Only the first kick that raised both points and hits is recorded.
			if (scored == null && Level.CurrentStats.Points > points && (int)Playing.Get(Level.CurrentStats, "totalHits") > hits) scored = Run();
		}
		return false;
	}

	static int Count(string text, string what) { return Regex.Matches(text, what).Count; }

	// The sponge of the lantern's colour, once the lantern has taken one (null while it is white, red or black or changing).
	static Transform SpongeOfTheLantern()
	{
		var mats = (Material[])Get("spongeMats");
		Color lantern = Level.LanternMat.GetColor("_TintColor");
		for (int i = 0; i < mats.Length; i++)
			if (Difference(mats[i].color, lantern) < 0.4f && steady) return Sponges[i];
		return null;
	}

	static Color lanternBefore;
	static bool steady;

	static float Difference(Color a, Color b) { return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b); }

	// The creature that the quest asks for, else a present to start one, else the nearest creature; air first.
	static Transform Prey()
	{
		var l = Level;
		// Below 40% air, the bubbling sea horse comes before any quest.
		if (Air < 0.4f) return BubblingSeaHorse();
		Transform[] wanted;
		switch (l.QuestCurrentItem)
		{
			case LevelControlBase.QuestEntityType.Shell: wanted = l.Shells; break;
			case LevelControlBase.QuestEntityType.BlowFish: wanted = l.BlowFish; break;
			case LevelControlBase.QuestEntityType.Piranha: wanted = l.Piranhas; break;
			case LevelControlBase.QuestEntityType.SwordFish: wanted = l.SwordFish; break;
			default: wanted = l.Presents; break;
		}
		// While a quest is running and nothing it wants is near, the bee stands instead of kicking
		// other creatures.
		return Nearest(wanted) ?? (l.QuestActive ? null : Nearest(l.Shells, l.BlowFish, l.Piranhas, l.SwordFish, l.JellyFish));
	}

	static Transform Nearest(params Transform[][] sets)
	{
		Transform best = null;
		foreach (var set in sets)
			foreach (var e in set)
				if (e.gameObject.active && e.localPosition.magnitude < 7f && Mathf.Abs(e.localPosition.y - Level.Character.localPosition.y) < 1f
					&& (!best || Distance(e) < Distance(best)))
					best = e;
		return best;
	}

	[Fact]
	public void PlaysARunFromTheStartIntoTheProfile()
	{
		Start("0");
		Assert.Contains("button StartPlaying -> #CONTINUE", Run("load Seabed", "frames 30"));
		Assert.Contains("text GuiEssentials: 100%", Run("press StartPlaying", "frames 2"));
		int down = AirShown(Run("seconds 4"));
		// Falling by 1/60 a second, 4 seconds take 100% down to about 93%.
		Assert.InRange(down, 90, 95);
		// The bee plays until air is 3 points above the value shown.
		Assert.True(PlayUntil(() => Air > down / 100f + 0.03f, BubblingSeaHorse, 3000));
		Assert.True(AirShown(Run("frames 30")) > down);

		Assert.True(PlayUntil(() => answers.Count > 0 && scored != null,
			() => (bool)Get("InLanternMode") ? SpongeOfTheLantern() : Prey(), 30000));
		Assert.Matches("text GuiPoints: [1-9]", scored);
		Assert.True(eventBox);
		Assert.True(PlayerProfile.Current.GetFlag(GameFlags.Seabed_EventTutorialDisplayed));

		Assert.True(PlayUntil(() => Shown("GuiMessageGameOver"), null, 12000));
		string end = Run("frames 1");
		Assert.Matches("text DieReason: (You ran out of air|Your time ran out|You were hurt and ran out of time|An enemy got you)", end);
		// "You ran out of air" appears exactly when air is at 0.
		Assert.Equal(Air <= 0f, end.Contains("You ran out of air."));
		Assert.Contains("button PlayAgain -> #RESTART", end);
		string total = Regex.Match(end, @"text StatsTotalPoints: (\d+)").Groups[1].Value;
		Assert.Contains("text TotalPoints: " + total + " points", Start("0"));
	}

	// Air falls by 1/60 a second of the level's time; by the bubbling sea horse it rises by 1/12 a second more.
	[Fact]
	public void AirFallsAndRisesByTheBubblingSeaHorse()
	{
		Start("Seabed");
		Run("frames 30", "press StartPlaying", "frames 1");
		float time = (float)Get("LevelTime"), air = Air;
		Run("seconds 4");
		// Example: 4 seconds of level time take 4/60, about 0.067, off the air.
		Assert.Equal(air - ((float)Get("LevelTime") - time) / 60f, Air, 0.001f);

		Func<bool> near = () => Level.SeaHorseBubbles.emit && (Level.Character.position - BubblingSeaHorse().position).magnitude < 1.3f;
		for (int tries = 0; ; tries++)
		{
			Assert.True(tries < 10 && PlayUntil(near, BubblingSeaHorse, 3000));
			time = (float)Get("LevelTime");
			air = Air;
			for (int f = 0; f < 15; f++) Steer(BubblingSeaHorse());
			// The bubbles may have stopped or the bee drifted away during the 15 frames. If so the
			// check is tried again, up to 10 times.
			if (!near()) continue;
			// Net rise is 1/12 minus 1/60, which is 1/15 a second. Example: 0.25 s gives +0.0167.
			// Air is capped at 1.
			Assert.Equal(Mathf.Min(1f, air + ((float)Get("LevelTime") - time) * (1f / 12f - 1f / 60f)), Air, 0.001f);
			break;
		}
	}

	[Fact]
	public void TheSpongeOfTheLanternsColourAnswersRight()
	{
		Start("Seabed");
		Run("frames 30", "press StartPlaying");
		Assert.True(PlayUntil(() => answers.Exists(a => a.Value == "Right") && answers.Exists(a => a.Value == "Wrong"), () =>
		{
			if (!(bool)Get("InLanternMode")) return Air < 0.4f ? BubblingSeaHorse() : null;
			Transform same = SpongeOfTheLantern(), other = null;
			// First the sponge of the lantern's colour is kicked until a Right answer comes, then
			// the nearest other sponge for a Wrong one.
			if (!same || !answers.Exists(a => a.Value == "Right")) return same;
			foreach (var sponge in Sponges)
				if (sponge != same && (!other || Distance(sponge) < Distance(other))) other = sponge;
			return other;
		}, 30000));
		// Every answer must say Right exactly when the sponge matched the lantern.
		foreach (var answer in answers)
			Assert.Equal(answer.Key ? "Right" : "Wrong", answer.Value);
	}
}
