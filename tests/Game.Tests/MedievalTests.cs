using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The castle, played with the host's commands: the bee's sword against the knights, the stones and the archers' towers.
public class MedievalTests : Play
{
	static MedievalLevelControl Castle { get { return (MedievalLevelControl)Object.FindObjectOfType(typeof(MedievalLevelControl)); } }

	static T Get<T>(string name) { return (T)Playing.Get(Castle, name); }

	static void Steer(Vector3 to) { Playing.Steer(Castle, to); }

	// Runs at the knight and slashes again and again (the combo goes on while the key is pressed again in time).
	static void Attack(Transform knight, int frame)
	{
		Steer(knight.localPosition);
		// The key is pressed every 6 frames within 3 units, soon enough to keep the combo going.
		if (Playing.Flat(knight.localPosition, Castle.Character.localPosition) < 3f && frame % 6 == 0)
			Program.Run("key Space");
	}

	// False while the bee is out: the continue box is waited out, after a game over the level is played again.
	static bool BeeUp()
	{
		if (!Get<bool>("charDead"))
			return true;
		// With energy left the continue box goes by itself after 4 s. With none the run is over,
		// so the level is played again.
		Program.Run(Get<float>("charEnergy") > 0f ? "seconds 4" : "press PlayAgain");
		Program.Run("seconds 1");
		return false;
	}

	// The level loaded from the main menu; its tutorial box (shown until the level was once played) closed.
	static string Enter()
	{
		Start("0");
		if (Run("load Medieval", "frames 30").Contains("button StartPlaying -> #CONTINUE"))
			Run("press StartPlaying");
		return Run("seconds 2");
	}

	[Fact]
	public void PlaysTheCastleFromTheStartIntoTheProfile()
	{
		Assert.Matches("scene 4 Medieval\ntext GuiPoints: 0\ntext GuiEnergy: 1m 5", Enter());
		bool shot = false, landed = false, messaged = false;
		int points = 0;
		for (int f = 0; f < 12000 && !(shot && landed && messaged && points > 0); f++)
		{
			var lvl = Castle;
			foreach (var a in new[] { lvl.ArrowA, lvl.ArrowB, lvl.ArrowC })
				shot |= a.gameObject.active;
			// A stone lerp of exactly 2 marks a stone that has landed.
			landed |= Array.IndexOf(Get<float[]>("stoneLerps"), 2f) >= 0;
			if (!BeeUp())
				continue;
			Transform k = null;
			foreach (var e in new[] { lvl.KnightDefensive, lvl.KnightOffensive, lvl.KnightHunter })
				if (e.gameObject.active && e.localPosition.magnitude < 7f && (!k || Playing.Flat(e.localPosition, lvl.Character.localPosition) < Playing.Flat(k.localPosition, lvl.Character.localPosition)))
					k = e;
			if (k) Attack(k, f); else Program.Run("tilt 0 0 0");
			messaged |= System.Text.RegularExpressions.Regex.IsMatch(Program.Show(), "text GuiEnergyChanges.: (Blocked|Parried|Strike!|Shield broken!|Armour broken!|Beaten!)");
			points = Math.Max(points, lvl.CurrentStats.Points);
		}
		Assert.True(shot && landed && messaged && points > 0, "arrow " + shot + ", stone landed " + landed + ", knight message " + messaged + ", points " + points);

		// 120 s without input ends the run.
		string end = Run("tilt 0 0 0", "seconds 120");
		Assert.Matches("text DieReason: (You were hurt and ran out of time|Your time ran out)", end);
		Assert.Contains("button PlayAgain -> #RESTART", end);

		Start("0");
		// The profile total includes this run's points.
		int total = PlayerProfile.Current.GetHighscore(Level.Medieval).LevelTotalPoints;
		Assert.True(total >= points, total + " points in the profile, " + points + " scored");
	}

	// A stone thrown in falls for four seconds of the level's time; the bee standing where it lands is hurt by it.
	[Fact]
	public void AStoneLandsInSecondsAndHurtsTheBeeWhereItLands()
	{
		Enter();
		int s = -1;
		for (int f = 0; f < 1200 && s < 0; f++)
		{
			Program.Run("tilt 0 0 0");
			// A lerp under 0.1 means the stone has only just been thrown in.
			s = Array.FindIndex(Castle.Stones, t => t.gameObject.active && Get<float[]>("stoneLerps")[Array.IndexOf(Castle.Stones, t)] < 0.1f);
		}
		Assert.True(s >= 0, "no stone thrown in");
		float thrown = Get<float>("LevelTime");
		string hurt = "";
		for (int f = 0; f < 600 && !hurt.Contains("text HurtReason:"); f++)
		{
			Steer(Get<Vector3[]>("stoneTargets")[s]);
			hurt = Program.Show();
		}
		Assert.Contains("text HurtReason: A stone rolled over you.", hurt);
		// The fall takes about 4 s of level time.
		Assert.InRange(Get<float>("LevelTime") - thrown, 3f, 5f);
	}

	[Fact]
	public void TheShieldBlocksWeakHitsAndBreaksOnAStrongOne()
	{
		Enter();
		float blocked = 0f, last = 0f;
		for (int f = 0; f < 9000; f++)
		{
			float energy = Get<float>("knightDefensiveEnergy"), loss = last - energy;
			last = energy;
			// Only drops between 0.5 and 50 are taken as hits on the knight.
			if (loss > 0.5f && loss < 50f)
			{
				if (Get<float>("knightDefensiveLastHitThrough") > 0f) // the time of the strong hit
				{
					Assert.Matches("text GuiEnergyChanges.: Shield broken!", Program.Show());
					Assert.True(loss >= 11f, "a strong hit goes through: " + loss);
					// Every weak hit was blocked down to less than a third of a strong one's 11.
					Assert.True(blocked > 0f && blocked < 11f / 3f, "the shield took weak hits: " + blocked);
					return;
				}
				blocked = Math.Max(blocked, loss);
			}
			if (BeeUp())
			{
				var knight = Castle.KnightDefensive;
				if (knight.gameObject.active && knight.localPosition.magnitude < 7f) Attack(knight, f); else Program.Run("tilt 0 0 0");
			}
		}
		Assert.Fail("no strong hit on the shield");
	}

	[Fact]
	public void AStoneKickedAtATowerTopplesItsArcher()
	{
		Enter();
		for (int f = 0; f < 12000; f++)
		{
			var lvl = Castle;
			var lerps = Get<float[]>("stoneLerps");
			var shakes = Get<float[]>("archerTowerShakes");
			Transform[] archers = { lvl.ArcherA, lvl.ArcherB, lvl.ArcherC };
			// a tower hit within the last second (while the bee plays) shakes for three more; its archer falls and is gone
			// two seconds after the hit (of the level's time, which slows down once the run's time has run out)
			int hit = Get<bool>("charDead") ? -1 : Array.FindIndex(shakes, s => s > Get<float>("LevelTime") + 3f);
			if (hit >= 0)
			{
				Assert.True(lvl.CurrentStats.TotalShotsHit > 0, "shots hit " + lvl.CurrentStats.TotalShotsHit);
				// The test waits 2.5 s of level time, at most 600 frames, for the archer to fall.
				for (float end = Get<float>("LevelTime") + 2.5f, i = 0; i < 600 && Get<float>("LevelTime") < end; i++)
					Program.Run("tilt 0 0 0");
				Assert.False(archers[hit].gameObject.active, "the archer on the shaken tower fell");
				return;
			}
			int s = -1;
			for (int i = 0; i < lerps.Length; i++)
				if (lvl.Stones[i].gameObject.active && lerps[i] == 2f && lvl.Stones[i].localPosition.magnitude < 6f)
					s = i;
			if (!BeeUp() || s < 0)
			{
				Program.Run("tilt 0 0 0");
				continue;
			}
			// from behind the stone, run at it facing the nearest tower whose archer is up, and kick
			var stone = lvl.Stones[s].localPosition;
			int a = -1;
			for (int i = 0; i < 3; i++)
				if (archers[i].gameObject.active && (a < 0 || Playing.Flat(archers[i].localPosition, stone) < Playing.Flat(archers[a].localPosition, stone)))
					a = i;
			if (a < 0)
			{
				Program.Run("tilt 0 0 0");
				continue;
			}
			var dir = archers[a].localPosition - stone;
			dir.y = 0f;
			dir.Normalize();
			var bee = lvl.Character.localPosition;
			// The bee goes to a point 2.2 units behind the stone, unless it is already behind it.
			// A dot of 0.9 or more means within about 26° of that line.
			if (Playing.Flat(stone - dir * 2.2f, bee) > 0.4f && Vector3.Dot((bee - stone).normalized, -dir) < 0.9f)
				Steer(stone - dir * 2.2f);
			else
			{
				Steer(stone);
				// The kick comes only within 1.7 units, in reach of the stone.
				if (Playing.Flat(stone, bee) < 1.7f)
					Run("key Space", "frames 30");
			}
		}
		Assert.Fail("no tower hit");
	}
}
