/*
 * Checks the host's commands: the start at scene 0, scene loading by scene name or by
 * level-control script, and the error written to standard error when a disabled button is pressed.
 */
using System;
using System.IO;
using Xunit;

public class HostTests : Play
{
	[Fact]
	public void StartsSceneZeroAndLoadsScenesByNameOrScript()
	{
		Assert.StartsWith("scene 0 X_Menu_Main", Start("0"));
		Assert.StartsWith("scene 6 EndScene", Run("load EndScene"));
		Assert.StartsWith("scene 8 Bonus_Midnight", Run("load MidnightReaperBonusLevelControl"));
	}

	[Fact]
	public void PressesOnlyAButtonThatCanBePressed()
	{
		Assert.Contains("button Up -> #up (disabled)", Start("X_Menu_Play")); // the first world: nothing above it
		var error = new StringWriter();
		var saved = Console.Error;
		// The host's complaint goes to Console.Error, so a writer captures it; the finally block
		// puts the old stream back even if Run throws, so later tests write to the real stream.
		Console.SetError(error);
		try { Run("press Up"); }
		finally { Console.SetError(saved); }
		Assert.Contains("No button Up that can be pressed", error.ToString());
	}
}
