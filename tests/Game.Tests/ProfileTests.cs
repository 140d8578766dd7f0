using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The profile's rules through the game's own calls: sessions counted as a level counts them, merged as it merges them.
public class ProfileTests : Play
{
	// A session in a level (its points, then one AnnounceLevel every half second of frames), merged as ended.
	internal static void Merge(Level level, int points, int seconds)
	{
		var session = new Statistics(level, PlayerProfile.Current.Mode);
		// Call matches on the runtime types of its arguments, so this finds GainPoints(int, bool).
		Call(session, "GainPoints", points, false);
		// One call per 30 frames, which is half a second. For 90 seconds that is 182 calls.
		for (int i = 0; i < seconds * 2 + 2; i++)
		{
			Program.Frames(30);
			Call(session, "AnnounceLevel");
		}
		PlayerProfile.Current.Merge(session, true, true);
	}

	public static object Call(object target, string method, params object[] args)
	{
		// The types come from the arguments themselves, so a null argument throws here, and each
		// type must match the parameter exactly.
		var types = Array.ConvertAll(args, a => a.GetType());
		return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, types, null).Invoke(target, args);
	}

	[Fact]
	public void MergedSessionsUnlockTheNextWorldAndBankCoins()
	{
		Start("EndScene");
		// 250 points leave Midnight locked. The next 50 bring the total to 300, which opens it and
		// also banks 300 coins.
		Merge(Level.Sunny, 250, 90);
		Assert.False(PlayerProfile.Current.IsUnlocked(Level.Midnight));
		Merge(Level.Sunny, 50, 10);
		Assert.True(PlayerProfile.Current.IsUnlocked(Level.Midnight));
		Assert.Equal(300, PlayerProfile.Current.Coins);
		Assert.Contains("text TotalPoints: 300 points", Start("0"));
	}

	[Fact]
	public void BonusLevelOpensAtItsThreshold()
	{
		Start("EndScene");
		// 599 points, then 1 more: Bonus_Sunny opens at exactly 600.
		Merge(Level.Sunny, 599, 1);
		Assert.False(PlayerProfile.Current.IsUnlocked(Level.Bonus_Sunny));
		Merge(Level.Sunny, 1, 1);
		Start("X_Menu_Play");
		Assert.StartsWith("scene 7 Bonus_Sunny", Run("frames 1", "press Bonus", "seconds 1"));
	}

	[Fact]
	public void ArcadeOpensOnceNormalHasWonTheGame()
	{
		Start("EndScene");
		Merge(Level.Sunny, 300, 90);
		Merge(Level.Midnight, 400, 120);
		Merge(Level.Seabed, 500, 150);
		Merge(Level.Medieval, 600, 180);
		// Four worlds won is not enough. Winter's session opens Arcade, and it stays open after
		// switching to Beginner.
		Assert.Contains("button Arcade -> #MODE_ARCADE (disabled)", Start("0") + Run("press Profile", "frames 2"));
		Merge(Level.Winter, 800, 240);
		PlayerProfile.SwitchMode(GameMode.Beginner);
		string dialog = Start("0") + Run("press Profile", "frames 2");
		Assert.DoesNotContain("#MODE_ARCADE (disabled)", dialog);
		Assert.DoesNotContain("HardModeLock", dialog);
		Assert.Contains("text ActiveProfile: Arcade mode", Run("press Arcade", "seconds 1"));
	}

	// The saved profile of normal mode given another first setting, as a player could edit it in the prefs file.
	static void ChangeOutsideTheGame()
	{
		string prefs = Environment.GetEnvironmentVariable("GAME_PREFS");
		// Multiline makes ^ match at the start of each line. "${0}1" keeps the matched prefix and
		// inserts a 1 after it.
		File.WriteAllText(prefs, Regex.Replace(File.ReadAllText(prefs), "^PlayerProfile.Normal\ts\ta5:i", "${0}1", RegexOptions.Multiline));
	}

	// A profile changed outside the game goes to no backup when the game is quit; the last one the game saved is restored.
	[Fact]
	public void BackupIsRestoredFromTheHelpPage()
	{
		Start("0");
		PlayerProfile.Current.EnableMusic = false;
		Run("press Quit", "frames 2");
		ChangeOutsideTheGame();
		// None of these three quits of the edited profile replaces the backup. Restoring brings
		// back music off.
		for (int i = 0; i < 3; i++)
		{
			Start("0");
			Run("press Quit", "frames 2");
		}
		Start("Sunny");
		// With the edited profile, loading Sunny leads to the help scene instead.
		Assert.StartsWith("scene 15 X_Menu_Help", Run("seconds 2"));
		Assert.Contains("button Restore -> #RESTOREBACKUP", Run("seconds 1", "click 200 314", "frames 2", "click 200 254", "frames 2"));
		Assert.StartsWith("scene 0 X_Menu_Main", Run("press Restore", "frames 2"));
		Assert.False(PlayerProfile.Current.EnableMusic);
		Assert.StartsWith("scene 1 Sunny", Run("load Sunny", "seconds 2"));
	}

	[Fact]
	public void SaveChangedOutsideTheGameIsFoundDifferent()
	{
		Start("0");
		PlayerProfile.Current.EnableVibration = false;
		// UpdateState(true) checks the saved profile now, so Result is current.
		LevelControlBase.TimedCacheState.UpdateState(true);
		Assert.Equal(LevelControlBase.LevelCacheResult.Verified, LevelControlBase.TimedCacheState.Result);
		ChangeOutsideTheGame();
		Start("0");
		LevelControlBase.TimedCacheState.UpdateState(true);
		Assert.Equal(LevelControlBase.LevelCacheResult.Different, LevelControlBase.TimedCacheState.Result);
		string help = Run("load Sunny", "seconds 2");
		Assert.StartsWith("scene 15 X_Menu_Help", help);
		Assert.Contains("Profile not verified", help);
	}

	[Fact]
	public void OptionSetInOneRunIsStillSetInTheNext()
	{
		Start("X_Menu_Options");
		Run("press MusicOff", "frames 2");
		Assert.Contains("button MusicOn -> #music_on" + Environment.NewLine, Start("X_Menu_Options"));
	}
}
