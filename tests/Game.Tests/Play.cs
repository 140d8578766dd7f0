using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays from the start of the game, as the host does, on a profile of its own.
public abstract class Play : IDisposable
{
	/// <summary>
	/// The GUID gives each test instance its own prefs file.
	/// </summary>
	readonly string prefs = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N") + ".txt");

	protected Play()
	{
		// The game reads its profile from this variable. ChangeOutsideTheGame edits the same file.
		Environment.SetEnvironmentVariable("GAME_PREFS", prefs);
		UnityEngine.Random.seed = 1; // the same run on every machine
	}

	// The scene ends (and merges what it played) into this test's profile, which then goes.
	public void Dispose()
	{
		// Reset comes first because ending the scene still writes to the file that is deleted
		// next.
		Engine.Reset();
		File.Delete(prefs);
	}

	protected static string Start(string scene)
	{
		Program.Start(scene);
		return Program.Show();
	}

	// Runs the host's commands, one a line, and returns what `show` prints afterwards.
	protected static string Run(params string[] commands)
	{
		foreach (var command in commands)
			Program.Run(command);
		return Program.Show();
	}
}
