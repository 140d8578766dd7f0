/*
 * Plays the graveyard level pass by pass: each pass reads the level's private state through
 * Playing.Get, picks a target and sends one steering, standing or kicking command. PlayOn gets
 * past a death and makes the loop skip that pass. Loops are bounded by pass counts, and each test
 * asserts on what the level or the screen shows once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The graveyard played with the host's commands; where the creatures are and what they do is read by reflection.
public class MidnightTests : Play
{
	/// <summary>
	/// Found anew at each use, so every pass reads whatever level object the scene holds at that
	/// moment.
	/// </summary>
	static MidnightLevelControl Level { get { return (MidnightLevelControl)Object.FindObjectOfType(typeof(MidnightLevelControl)); } }

	static T Get<T>(string name) { return (T)Playing.Get(Level, name); }

	static float Distance(Transform e) { return Playing.Distance(Level, e); }

	static void Steer(Vector3 to) { Playing.Steer(Level, to); }

	// After a fall the continue box, after a game over the game-over box: played on. Whether the bee was dead.
	static bool PlayOn()
	{
		// While the bee lives nothing is pressed and callers go on steering; after a death the box
		// that is shown decides between PlayAgain and Continue.
		if (!Get<bool>("charDead"))
			return false;
		Run("seconds 1", Level.GuiMessageGameOver.gameObject.active ? "press PlayAgain" : "press Continue", "seconds 1");
		return true;
	}

	[Fact]
	public void PlaysARunFromTheStartIntoTheProfile()
	{
		Start("0");
		Assert.Contains("button StartPlaying -> #CONTINUE", Run("load Midnight", "frames 30"));
		Run("press StartPlaying");

		// Kicks for points (a present starts a quest, the quest names what to kick) while watching the graveyard.
		var seen = new HashSet<string>();
		// The last position of each creature: a name counts as seen only once its object moved
		// between two passes while active, and digits are stripped so numbered copies count under
		// one name.
		var were = new Dictionary<Transform, Vector3>();
		int points = 0;
		// Ends after 30000 passes or once a kick has scored and all five names are in; the assert
		// below sorts ordinally, so the lowercase "stolen" comes after the capitals.
		for (int f = 0; f < 30000 && (points == 0 || seen.Count < 5); f++)
		{
			var l = Level;
			foreach (var e in l.Zombies.Concat(l.Thieves).Concat(new[] { l.Witch, l.Reaper }))
			{
				Vector3 was;
				if (e.gameObject.active && were.TryGetValue(e, out was) && was != e.localPosition)
					seen.Add(Regex.Replace(e.name, "[0-9]", ""));
				were[e] = e.localPosition;
			}
			if (Get<Transform[]>("starOwners").Any(o => l.Thieves.Contains(o)))
				seen.Add("stolen");
			if (PlayOn())
				continue;
			points = l.CurrentStats.Points;
			var q = l.QuestCurrentItem;
			var wanted = q == LevelControlBase.QuestEntityType.Zombie ? l.Zombies : q == LevelControlBase.QuestEntityType.Thief ? l.Thieves
				: q == LevelControlBase.QuestEntityType.Witch ? new[] { l.Witch } : l.Presents;
			var target = wanted.Where(e => e.gameObject.active && e.localPosition.magnitude < 6.5f).OrderBy(Distance).FirstOrDefault();
			// After the first points the bee only stands, while the loop keeps watching for the
			// creatures not yet seen.
			if (points > 0 || !target || !Get<bool>("charCanInteract"))
				Program.Run("tilt 0 0 0");
			else if (Distance(target) > 0.6f)
				Steer(target.localPosition);
			else
				Run("tilt 0 0 0", "key Space", "frames 40");
		}
		Assert.Equal(new[] { "Reaper", "Thieves", "Witch", "Zombies", "stolen" }, seen.OrderBy(s => s, StringComparer.Ordinal));
		Assert.True(points > 0);
		Assert.Matches("text GuiPoints: [1-9]", Run("seconds 2"));

		string end = Run("seconds 120");
		Assert.Matches("text DieReason: (An enemy got you.|Your time ran out|You were hurt and ran out of time)", end);
		Assert.Contains("button PlayAgain -> #RESTART", end);
		// The total on the end screen must include the kick's points, and the main menu must show
		// the same total, so the run was merged into the profile.
		int total = int.Parse(Regex.Match(end, @"text StatsTotalPoints: (\d+)").Groups[1].Value);
		Assert.True(total >= points);
		Assert.Contains("text TotalPoints: " + total + " points", Start("0"));
	}

	[Fact]
	public void TheReaperKillsTheBeeWithinHisReach()
	{
		Start("Midnight");
		Run("frames 30", "press StartPlaying");
		for (int f = 0; f < 30000; f++)
		{
			var l = Level;
			// Breaks only at a game over once the reaper has finished reaping, so his final
			// position can be measured.
			if (Get<bool>("charDead") && l.GuiMessageGameOver.gameObject.active && !Get<bool>("reaping"))
				break;
			if (PlayOn())
				continue;
			if (l.Reaper.gameObject.active && !Get<bool>("reaping") && Distance(l.Reaper) > 1.5f)
				Steer(l.Reaper.localPosition);
			else
				Program.Run("tilt 0 0 0");
		}
		Assert.True(Distance(Level.Reaper) < 2.3f);
		Assert.Equal(LevelControlBase.DieReason.GameOver_KilledByEnemy, Get<LevelControlBase.DieReason>("lastDieReason"));
		Assert.Contains("text DieReason: An enemy got you.", Run("seconds 1"));
	}

	[Fact]
	public void KickingTheWitchWhileSheTeleportsScores20AndTheInquisitor()
	{
		Start("Midnight");
		Run("frames 30", "press StartPlaying");
		for (int f = 0; f < 40000; f++)
		{
			var l = Level;
			var witch = l.Witch;
			if (PlayOn())
				continue;
			bool porting = Get<bool>("witchPorting"), near = witch.gameObject.active && Get<bool>("charCanInteract");
			// Within 2.4 while she teleports the bee runs at her kicking, then follows her up to
			// 40 frames, waiting a frame at a time once she has vanished.
			if (near && porting && Distance(witch) < 2.4f)
			{
				// she is about to vanish: run at her kicking
				int before = l.CurrentStats.Points;
				Steer(witch.localPosition);
				Program.Run("key Space");
				for (int i = 0; i < 40; i++)
					if (witch.gameObject.active) Steer(witch.localPosition); else Program.Run("frames 1");
				// Success is read from the Inquisitor achievement; without it the loop plays on
				// until a later try.
				if ((PlayerProfile.Current.Achievements & Achievements.Inquisitor) != 0)
				{
					Assert.True(l.CurrentStats.Points >= before + 20);
					return;
				}
			}
			else if (near && !porting && Distance(witch) < 0.7f)
				Run("tilt 0 0 0", "key Space", "frames 20");
			else if (near && !porting)
				Steer(witch.localPosition);
			else
				Program.Run("tilt 0 0 0");
		}
		Assert.Fail("the witch was never kicked while teleporting");
	}
}
