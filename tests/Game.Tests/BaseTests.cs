/*
 * Each test starts Sunny through Begin, calls the level's methods directly, and checks the outcome
 * in one of three places: its stats, fields read by name through Playing.Get, or the text that Run
 * returns, whose lines name the texts and buttons shown.
 */
using UnityEngine;
using Xunit;
using Event = LevelControlBase.EventCode;
using Flags = LevelControlBase.TimedEventFlags;
using State = LevelControlBase.TimedEventState;
using Reason = LevelControlBase.DieReason;

// The rules under the levels, on the running Sunny level, called as the levels call them.
public class BaseTests : Play
{
	// Sunny with no goats, falcons or stones (they could push the bee off while a rule is under test), nor sheep but the test's.
	static SunnyLevelControl Begin()
	{
		Start("Sunny");
		// The limits are set before Run moves the level on, so no frame of the test runs with the
		// scene's own counts.
		foreach (var max in new[] { "MaxGoats", "MaxFalcons", "MaxStones", "MaxWhiteSheep", "MaxBlackSheep" })
			Playing.Set(Playing.Level, max, 0);
		Run("frames 30", "press StartPlaying", "seconds 2");
		return Playing.Level;
	}

	static float Energy(SunnyLevelControl lvl) { return (float)Playing.Get(lvl, "charEnergy"); }

	static float LevelTime(SunnyLevelControl lvl) { return (float)Playing.Get(lvl, "LevelTime"); }

	[Fact]
	public void KicksHitWhatIsInReachAndTheThirdHitOfAComboScores()
	{
		var lvl = Begin();
		Run("seconds 2"); // past 4 s: a first hit sooner would count as the combo's second (the last hit is taken at time 0)
		var points = new int[3];
		for (int i = 0; i < 3; i++)
		{
			var sheep = lvl.WhiteSheep[i];
			lvl.EnableEntity(sheep);
			sheep.localPosition = lvl.Character.localPosition + new Vector3(0.6f, 0f, 0f);
			Run("key Space", "frames 50");
			Assert.True(Playing.Distance(lvl, sheep) > 3f);
			points[i] = lvl.CurrentStats.Points;
		}
		// Points are read after each kick, so the array holds running totals: the first two hits
		// score nothing and the third scores one.
		Assert.Equal(new[] { 0, 0, 1 }, points);
		Assert.Equal(2, lvl.CurrentStats.HighestHitsScoredCombo);
	}

	[Fact]
	public void AScoreShowsInTheNextFreeTextPastAnEmptySlot()
	{
		var lvl = Begin();
		lvl.GuiEnergyChanges[0] = null; // a slot of the scene's array left empty
		lvl.PrintScore(lvl.Character.position, 5f, " points");
		// With slot 0 empty, the score lands in slot 1, and 5f prints as +5 before the suffix.
		Assert.Contains("text GuiEnergyChanges1: +5 points", Run("frames 1"));
	}

	[Fact]
	public void EnergyRunsDownADeathCostsHalfAndAHurtWithoutEnergyEndsTheRun()
	{
		var lvl = Begin();
		float energy = Energy(lvl), time = LevelTime(lvl);
		Run("seconds 2");
		// Energy falls one unit for each second of level time, so over Run's two seconds it loses
		// what LevelTime gained, to two decimals.
		Assert.Equal(energy - (LevelTime(lvl) - time), Energy(lvl), 2);

		energy = Energy(lvl);
		lvl.KillCharacter(null, Reason.Hurt_FallenFromPlatform);
		// A hurt halves the energy, so 8 would become 4.
		Assert.Equal(energy / 2f, Energy(lvl), 2);
		Assert.Contains("text HurtReason: You fell off the platform.", Run("frames 1"));
		Assert.DoesNotContain("HurtReason", Run("seconds 3"));

		Run("key Space");
		lvl.KickCharacter(Vector3.right, 0f, true, lvl.Goats[0]);
		// The kick hurts the bee and energy is set near zero. Within 10 frames the run ends with
		// the out-of-time reason and a restart button.
		Playing.Set(lvl, "charEnergy", 0.1f);
		string end = Run("frames 10");
		Assert.Contains("text DieReason: You were hurt and ran out of time.", end);
		Assert.Contains("button PlayAgain -> #RESTART", end);
	}

	[Fact]
	public void AGameOverMergesTheSessionOnceIntoTheHighscore()
	{
		var lvl = Begin();
		lvl.GainPoints(7, null, false);
		lvl.KillCharacter(null, Reason.GameOver_Timeout);
		Assert.Contains("text StatsTotalPoints: 7", Run("frames 1"));
		Run("press PlayAgain", "seconds 2");

		lvl = Playing.Level;
		lvl.GainPoints(3, null, false);
		lvl.KillCharacter(null, Reason.GameOver_PlatformOverturned);
		Assert.Contains("text StatsTotalPoints: 10", Run("frames 1"));
		Run("press ToMenu", "seconds 1");

		// After ToMenu the best run keeps 7, while the level total and the coins sum both runs, 7
		// + 3 = 10. Each game over counts one play.
		var best = PlayerProfile.Current.GetHighscore(Level.Sunny);
		Assert.Equal(7, best.Points);
		Assert.Equal(10, best.LevelTotalPoints);
		Assert.Equal(2, best.TimesLevelPlayed);
		Assert.Equal(10, PlayerProfile.Current.Coins);
	}

	[Fact]
	public void TimedEventsFollowTheLevelTime()
	{
		var lvl = Begin();
		var e = new GameObject("Timed").transform;

		// a random event's pause: started, in its interval for its whole life, expired until it is ended
		Assert.Equal(State.NotStarted, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.None));
		Assert.Equal(State.Started, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.StartIfNew | Flags.EndIfExpired, 1f));
		Assert.Equal(State.InInterval, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.None));
		Run("frames 55");
		Assert.Equal(State.Expired, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.None));
		// Ending an expired event still reports Expired, and only the next check sees it as
		// NotStarted.
		Assert.Equal(State.Expired, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.StartIfNew | Flags.EndIfExpired, 1f));
		Assert.Equal(State.NotStarted, lvl.CheckEntityEvent(e, Event.SpawnStar, Flags.None));

		// the white sheep's kick: 1 s with its hit from 0.2 s to 0.8 s, then it starts over
		var states = new State[6];
		// With frames of 0.02 s the checks fall at 0, 0.1, 0.5, 0.9, 1.1 and 1.12 s. That is
		// before 0.2, inside 0.2 to 0.8, after it, past the 1 s length, then a fresh start.
		var frames = new[] { 5, 20, 20, 10, 1, 0 };
		for (int i = 0; i < states.Length; i++)
		{
			states[i] = lvl.CheckEntityEvent(e, Event.ActionKick, Flags.SyncOnStart | Flags.WaitUntilDone, 1f, 0.2f, 0.6f);
			Run("frames " + frames[i]);
		}
		Assert.Equal(new[] { State.Started, State.BeforeInterval, State.InProgress, State.AfterInterval, State.Expired, State.Started }, states);

		// a hunter's wait-and-charge: started again once expired
		Assert.Equal(State.Started, lvl.CheckEntityEvent(e, Event.ActionWhile, Flags.Restart | Flags.Start, 0.5f, 0.1f, 0.2f));
		Run("frames 30");
		// Thirty frames outlast the 0.5 s length, so Restart begins the event anew instead of
		// reporting it expired.
		Assert.Equal(State.Started, lvl.CheckEntityEvent(e, Event.ActionWhile, Flags.Restart | Flags.Start, 0.5f, 0.1f, 0.2f));
	}

	[Fact]
	public void AForceMovesAnEntityThenSlowsAndEnds()
	{
		var lvl = Begin();
		var pushed = new GameObject("Pushed").transform;
		var force = lvl.ApplyForce(pushed, new Vector3(5f, 0f, 0f), 0.5f);
		Assert.Same(force, lvl.ApplyForce(pushed, new Vector3(5f, 0f, 0f)));
		float time = LevelTime(lvl);
		Run("frames 10");
		// In the first 10 frames the entity moves 10 units along x per second of level time.
		Assert.Equal(10f * (LevelTime(lvl) - time), pushed.localPosition.x, 2);
		Run("frames 25");
		Assert.InRange(force.CurrentForce.magnitude, 0.01f, 9.99f);
		Run("frames 30");
		Assert.Null(lvl.GetForce(pushed));
		float x = pushed.localPosition.x;
		Run("frames 5");
		Assert.Equal(x, pushed.localPosition.x);
	}

	[Fact]
	public void AQuestCountsHitsOfItsItemScoresTheComboAndTimesOut()
	{
		var lvl = Begin();
		lvl.StartQuest();
		Assert.Equal(10f, lvl.QuestTimeout, 1);
		var hit = Playing.Wanted(lvl)[0];
		lvl.AnnounceQuestItem(lvl.GetQuestEntityType(hit), hit, false);
		lvl.AnnounceQuestItem(lvl.GetQuestEntityType(hit), hit, false);
		Assert.Equal(5, lvl.CurrentStats.Points);
		// Two hits of the wanted item score 5 and set the timeout to 10 × 0.95 + 10 × 0.5 = 14.5.
		Assert.Equal(10f * 0.95f + 10f * 0.5f, lvl.QuestTimeout, 1);

		Run("seconds 1");
		hit = Playing.Wanted(lvl)[0];
		lvl.AnnounceQuestItem(lvl.GetQuestEntityType(hit), hit, false);
		Assert.Equal(5 + 10, lvl.CurrentStats.Points);
		// A hit of the next wanted item a second later adds 10 points and raises the combo to 2.
		Assert.Equal(2, lvl.QuestCombo);

		// Putting the timeout 0.1 s ahead of the level time lets 10 frames pass it, which ends the
		// quest with 2 as the highest quest level.
		Playing.Set(lvl, "questTimeout", LevelTime(lvl) + 0.1f);
		Assert.True(lvl.QuestActive);
		Run("frames 10");
		Assert.False(lvl.QuestActive);
		Assert.Equal(2, lvl.CurrentStats.HighestQuestLevel);
	}
}
