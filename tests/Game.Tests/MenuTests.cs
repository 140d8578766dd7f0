/*
 * Drives the menus with the host's commands and checks the screen dump that each Start or Run
 * returns: its first line names the scene by number and name, and later lines list buttons with
 * their targets and states, and texts with their values. Every test begins with Start on the fresh
 * profile that Play sets up, so menus open in their first-use state unless a test merges sessions
 * first.
 */
using System;
using UnityEngine;
using Xunit;

public class MenuTests : Play
{
	[Fact]
	public void MainMenuOpensTheOtherMenus()
	{
		Start("0");
		// StartsWith checks only the first line, the current scene; Escape from the play menu
		// (scene 12) goes back to the main menu (scene 0).
		Assert.StartsWith("scene 12 X_Menu_Play", Run("press Play", "seconds 2"));
		Assert.StartsWith("scene 0 X_Menu_Main", Run("key Escape", "seconds 1"));
		Assert.StartsWith("scene 13 X_Menu_Options", Run("press Options", "seconds 2"));
	}

	[Fact]
	public void QuitSavesABackupAndQuits()
	{
		Start("0");
		PlayerProfile.Current.EnableSoundEffects = false;
		Run("press Quit", "frames 2");
		Assert.True(Engine.QuitRequested);
		Assert.True(PlayerProfile.HasBackup(0));
	}

	[Fact]
	public void LoaderShowsItsLettersWhileTheNextSceneLoads()
	{
		Start("0");
		// Half a second after Help the loader (scene 16) is still up with its L_ buttons; 1.5
		// seconds later the help scene (15) has replaced it, and six seconds on none of those
		// buttons remain.
		string loading = Run("press Help", "seconds 0.5");
		Assert.StartsWith("scene 16 X_Loader", loading);
		Assert.Contains("button L_", loading);
		Assert.StartsWith("scene 15 X_Menu_Help", Run("seconds 1.5"));
		Assert.DoesNotContain("button L_", Run("seconds 6"));
	}

	[Fact]
	public void ProfileDialogSwitchesTheModeAndReloads()
	{
		Start("0");
		string dialog = Run("press Profile", "frames 2");
		// A fresh profile is in normal mode, so only the normal label is active and Arcade stays
		// disabled.
		Assert.Contains("button LabelNormalActive", dialog);
		Assert.DoesNotContain("button LabelBeginnerActive", dialog);
		Assert.Contains("button Arcade -> #MODE_ARCADE (disabled)", dialog);
		Assert.Contains("text ActiveProfile: Beginner mode", Run("press Beginner", "seconds 1"));
		Assert.Equal(GameMode.Beginner, PlayerProfile.Current.Mode);
	}

	[Fact]
	public void PlayMenuTellsWhatUnlocksALockedWorld()
	{
		Start("X_Menu_Play");
		Assert.Contains("text StatsHighscoreBonusValue: 600", Run("frames 1"));
		// Down selects Midnight, locked on a fresh profile, so it lists requirements in place of
		// highscores and disables Go; ProfileTests unlocks it with 250 plus 50 Sunny points.
		string midnight = Run("press Down", "seconds 2");
		Assert.Contains("text StatsRequiredPoints: 300", midnight);
		Assert.Contains("text StatsRequiredTime: 1:30", midnight);
		Assert.Contains("text StatsRequiredStage: in SUNNY", midnight);
		Assert.Contains("button Go -> #go (disabled)", midnight);
		Assert.DoesNotContain("StatsHighscore", midnight);
	}

	[Fact]
	public void PlayMenuCyclesHighscoresAndOpensTheBestiaryAtItsWorld()
	{
		Start("EndScene");
		ProfileTests.Merge(Level.Sunny, 300, 90);
		Start("X_Menu_Play");
		Assert.Contains("text StatsHighscorePointsUnit: best points", Run("frames 1"));
		Assert.Contains("text StatsHighscorePointsUnit: points a minute", Run("seconds 5"));
		// The drag moves the selection to Midnight, which the merged 300 points unlocked, so the
		// bestiary opens at its Zombie.
		Assert.Contains("text InfoName: Zombie", Run("touch 600 200", "drag 600 300", "lift", "seconds 2", "press ToBestiary", "seconds 1"));
		Assert.StartsWith("scene 12 X_Menu_Play", Run("press Exit", "seconds 1"));
	}

	[Fact]
	public void OptionsSwitchControlsAndAskToRestartForQuality()
	{
		Start("X_Menu_Options");
		Assert.Contains("text BaseTiltAngle: 14°", Run("press TiltUp", "press TiltUp"));
		string joystick = Run("press AcceleratorOff", "press JoystickRighthand", "seconds 2");
		Assert.Contains("button TiltUp -> #tilt_up (disabled)", joystick);
		Assert.Contains("button JoystickLefthand -> #joystick_left (invisible)", joystick);
		// The trailing NewLine proves that no (disabled) or (invisible) follows, so the right-hand
		// joystick is the one shown.
		Assert.Contains("button JoystickRighthand -> #joystick_right" + Environment.NewLine, joystick);
		Assert.Contains("button RestartNow -> #OK", Run("press QualityHigh"));
		// RestartLater leaves the high-quality setting off; only RestartNow stores it and quits,
		// and the next start of the options shows it chosen.
		Run("press RestartLater");
		Assert.False(PlayerProfile.Current.EnableExtendedVisualEffects);
		Run("press QualityHigh", "press RestartNow");
		Assert.True(Engine.QuitRequested);
		string options = Start("X_Menu_Options") + Run("seconds 2");
		Assert.Contains("button QualityHigh -> #quality_high" + Environment.NewLine, options);
		Assert.Contains("button QualityNormal -> #quality_normal (invisible)", options);
	}

	[Fact]
	public void BestiaryStepsThroughCreaturesAndLockedWorlds()
	{
		Start("0");
		Assert.Contains("text InfoName: White sheep", Run("press Bestiary", "seconds 2"));
		Assert.Contains("text InfoDescription: A thief", Run("press Next", "frames 2"));
		string locked = Run("press Previous", "frames 2", "press Previous", "frames 2");
		Assert.Contains("button TitleWinter", locked);
		Assert.Contains("text InfoName: Locked", locked);
		Assert.StartsWith("scene 0 X_Menu_Main", Run("press Exit", "seconds 1"));
	}

	[Fact]
	public void HelpOpensPagesAndOffersNoBackupWhenThereIsNone()
	{
		Start("X_Menu_Help");
		Assert.Contains("gui Label \"Support\"", Run("seconds 1"));
		// The clicks pick help topics by screen position; 314 then 254 reaches the backup page,
		// which offers NoBackup because this profile never saved one.
		Assert.Contains("LA3D-1.26.38Verified0-english-normal-def-", Run("click 200 278", "frames 2"));
		Assert.Contains("gui Label \"Pick a topic:\"", Run("press Home", "frames 2"));
		Assert.Contains("button NoBackup -> #CLOSE", Run("click 200 314", "frames 2", "click 200 254", "frames 2"));
	}

	[Fact]
	public void SceneRedirectForwardsToItsLevel()
	{
		Start("0");
		Assert.StartsWith("scene 14 X_Menu_Bestiary", Run("load SceneRedirect", "frames 1"));
	}
}
