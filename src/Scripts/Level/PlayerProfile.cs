using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>The player's profile of one game mode: options, flags, highscores and unlocked levels; kept in PlayerPrefs.</summary>
public class PlayerProfile
{
	#region storage
	const string ModeKey = "PlayerProfile.Mode";
	internal const string RecordSuffix = ".Record";
	const int BackupHistory = 3;

	static readonly Dictionary<GameMode, PlayerProfile> profiles = new Dictionary<GameMode, PlayerProfile>();
	static int startedQualityLevel = -1;

	/// <summary>The PlayerPrefs key of a mode's profile; the key plus RecordSuffix holds the record that the game saved with it.</summary>
	internal static string KeyOf(GameMode mode)
	{
		return "PlayerProfile." + mode;
	}

	/// <summary>The record that the game saves beside a profile: the digest of its saved text.</summary>
	internal static string RecordOf(string data)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
	}

	static string GetSaved(string key)
	{
		return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetString(key) : null;
	}

	/// <summary>The profile of a mode; read anew when PlayerPrefs holds other text or another record than it was read from or saved as (a backup restored, the prefs started over).</summary>
	static PlayerProfile Load(GameMode mode)
	{
		var key = KeyOf(mode);
		var data = GetSaved(key);
		var record = GetSaved(key + RecordSuffix);
		PlayerProfile profile;
		if (!profiles.TryGetValue(mode, out profile) || profile.saved != data || profile.record != record)
			profiles[mode] = profile = new PlayerProfile(mode, data, record);
		return profile;
	}

	public static PlayerProfile Current
	{
		get { return Load((GameMode)PlayerPrefs.GetInt(ModeKey, (int)GameMode.Normal)); }
	}

	public static PlayerProfile DefaultNormal
	{
		get { return Load(GameMode.Normal); }
	}

	public static void SwitchMode(GameMode mode)
	{
		PlayerPrefs.SetInt(ModeKey, (int)mode);
		PlayerPrefs.Save();
	}

	/// <summary>Shifts the backups one generation back and copies the saved profiles of all modes into generation 0, while the saved profiles verify.</summary>
	public static void SaveBackup()
	{
		LevelControlBase.TimedCacheState.UpdateState(true);
		if (LevelControlBase.TimedCacheState.Result != LevelControlBase.LevelCacheResult.Verified)
			return;
		for (int history = BackupHistory - 1; history >= 0; history--)
			foreach (var key in SavedKeys())
				CopyKey(history == 0 ? key : "Backup" + (history - 1) + "." + key, "Backup" + history + "." + key);
		PlayerPrefs.Save();
	}

	public static bool HasBackup(int history)
	{
		foreach (GameMode mode in Enum.GetValues(typeof(GameMode)))
			if (PlayerPrefs.HasKey("Backup" + history + "." + KeyOf(mode)))
				return true;
		return false;
	}

	/// <summary>Puts the profiles (and their records) of backup generation <paramref name="history"/> in place of the saved ones.</summary>
	public static bool RestoreBackup(int history)
	{
		if (!HasBackup(history))
			return false;
		foreach (var key in SavedKeys())
			CopyKey("Backup" + history + "." + key, key);
		PlayerPrefs.Save();
		LevelControlBase.TimedCacheState.UpdateState(true);
		return true;
	}

	/// <summary>The keys of the saved profiles of all modes and of their records.</summary>
	static IEnumerable<string> SavedKeys()
	{
		foreach (GameMode mode in Enum.GetValues(typeof(GameMode)))
		{
			yield return KeyOf(mode);
			yield return KeyOf(mode) + RecordSuffix;
		}
	}

	static void CopyKey(string from, string to)
	{
		if (PlayerPrefs.HasKey(from))
			PlayerPrefs.SetString(to, PlayerPrefs.GetString(from));
		else
			PlayerPrefs.DeleteKey(to);
	}

	/// <summary>Writes null, int, float, ulong, bool, string, object[] and Dictionary&lt;string, object[]&gt; as text that keeps their types.</summary>
	static void Write(StringBuilder text, object value)
	{
		if (value == null)
			text.Append('n');
		else if (value is int)
			text.Append('i').Append(((int)value).ToString(CultureInfo.InvariantCulture)).Append(';');
		else if (value is float)
			text.Append('f').Append(((float)value).ToString("R", CultureInfo.InvariantCulture)).Append(';');
		else if (value is ulong)
			text.Append('u').Append(((ulong)value).ToString(CultureInfo.InvariantCulture)).Append(';');
		else if (value is bool)
			text.Append('b').Append((bool)value ? '1' : '0');
		else if (value is string)
			text.Append('s').Append(((string)value).Length).Append(':').Append((string)value);
		else if (value is object[])
		{
			text.Append('a').Append(((object[])value).Length).Append(':');
			foreach (var item in (object[])value)
				Write(text, item);
		}
		else
		{
			var dictionary = (Dictionary<string, object[]>)value;
			text.Append('d').Append(dictionary.Count).Append(':');
			foreach (var pair in dictionary)
			{
				Write(text, pair.Key);
				Write(text, pair.Value);
			}
		}
	}

	static object Read(string text, ref int at)
	{
		switch (text[at++])
		{
			case 'n': return null;
			case 'i': return int.Parse(Token(text, ref at, ';'), CultureInfo.InvariantCulture);
			case 'f': return float.Parse(Token(text, ref at, ';'), NumberStyles.Float, CultureInfo.InvariantCulture);
			case 'u': return ulong.Parse(Token(text, ref at, ';'), CultureInfo.InvariantCulture);
			case 'b': return text[at++] == '1';
			case 's':
				{
					int length = int.Parse(Token(text, ref at, ':'), CultureInfo.InvariantCulture);
					at += length;
					return text.Substring(at - length, length);
				}
			case 'a':
				{
					var array = new object[int.Parse(Token(text, ref at, ':'), CultureInfo.InvariantCulture)];
					for (int i = 0; i < array.Length; i++)
						array[i] = Read(text, ref at);
					return array;
				}
			case 'd':
				{
					int count = int.Parse(Token(text, ref at, ':'), CultureInfo.InvariantCulture);
					var dictionary = new Dictionary<string, object[]>(count);
					for (int i = 0; i < count; i++)
					{
						var key = (string)Read(text, ref at);
						dictionary[key] = (object[])Read(text, ref at);
					}
					return dictionary;
				}
			default: throw new FormatException("Unknown value type at " + (at - 1) + ".");
		}
	}

	static string Token(string text, ref int at, char end)
	{
		int stop = text.IndexOf(end, at);
		var token = text.Substring(at, stop - at);
		at = stop + 1;
		return token;
	}
	#endregion

	#region unlocking rules
	// Per game mode (rows: Beginner, Normal, Arcade) and level (columns: Sunny, Midnight, Seabed, Medieval, Winter):
	// total points collected in the level to unlock the next one (after Winter: the game is won),
	static readonly int[,] UnlockPoints = { { 150, 200, 250, 300, 400 }, { 300, 400, 500, 600, 800 }, { 500, 700, 900, 1100, 1500 } };
	// and the longest session in the level in seconds, needed as well,
	static readonly int[,] UnlockPlayTime = { { 60, 90, 90, 120, 120 }, { 90, 120, 150, 180, 240 }, { 120, 150, 180, 240, 300 } };
	// total points collected in the level to unlock its bonus level.
	static readonly int[,] UnlockBonusPoints = { { 300, 400, 500, 600, 800 }, { 600, 800, 1000, 1200, 1600 }, { 1000, 1400, 1800, 2200, 3000 } };

	static int UnlockRule(int[,] rule, Level level, GameMode mode)
	{
		return level >= Level.Sunny && level <= Level.Winter ? rule[(int)mode + 1, (int)level - 1] : 0;
	}

	public static int GetTotalPointsToUnlockNextLevel(Level level, GameMode mode)
	{
		return UnlockRule(UnlockPoints, level, mode);
	}

	public static int GetPlayTimeToUnlockNextLevel(Level level, GameMode mode)
	{
		return UnlockRule(UnlockPlayTime, level, mode);
	}

	public static int GetLevelPointsToUnlockBonusLevel(Level level, GameMode mode)
	{
		return UnlockRule(UnlockBonusPoints, level, mode);
	}
	#endregion

	#region member fields
	readonly GameMode mode;
	/// <summary>The text and the record this profile was read from or last saved with (null: none).</summary>
	string saved, record;
	/// <summary>Whether the saved profile verified against its record when read; the game writes a new record only then.</summary>
	readonly bool verified;
	GameFlags flags = GameFlags.EnableMusic | GameFlags.EnableSfx | GameFlags.EnableVfx | GameFlags.EnablePfx | GameFlags.EnableVibration | GameFlags.EnableAccelerator;
	float acceleratorBaseTilt = 12f / 90f;
	Level recentLevel = Level.Sunny;
	readonly Dictionary<Level, Statistics> highscores = new Dictionary<Level, Statistics>();
	readonly Dictionary<Level, string> configurations = new Dictionary<Level, string>();
	LevelControlBase configured;
	#endregion

	PlayerProfile(GameMode mode, string data, string record)
	{
		this.mode = mode;
		this.saved = data;
		this.record = record;
		this.verified = LevelControlBase.TimedCacheState.Check(KeyOf(mode)) == LevelControlBase.LevelCacheResult.Verified;
		if (data == null)
			return;
		try
		{
			int at = 0;
			var profile = (object[])Read(data, ref at);
			this.flags = (GameFlags)(int)profile[0];
			this.acceleratorBaseTilt = (float)profile[1];
			this.recentLevel = (Level)(int)profile[2];
			foreach (object[] serialization in (object[])profile[3])
			{
				var highscore = new Statistics(serialization);
				this.highscores[highscore.ForLevel] = highscore;
			}
			foreach (var pair in (Dictionary<string, object[]>)profile[4])
				this.configurations[(Level)Enum.Parse(typeof(Level), pair.Key)] = (string)pair.Value[0];
		}
		catch (Exception e)
		{
			Debug.LogError("The saved " + mode + " profile could not be read: " + e.Message);
		}
	}

	void Save()
	{
		var levels = new List<object>();
		foreach (var highscore in this.highscores.Values)
			levels.Add(highscore.ToObjectArray());
		var config = new Dictionary<string, object[]>();
		foreach (var pair in this.configurations)
			config[pair.Key.ToString()] = new object[] { pair.Value };

		var text = new StringBuilder();
		Write(text, new object[] { (int)this.flags, this.acceleratorBaseTilt, (int)this.recentLevel, levels.ToArray(), config });
		this.saved = text.ToString();
		PlayerPrefs.SetString(KeyOf(this.mode), this.saved);
		if (this.verified)
			PlayerPrefs.SetString(KeyOf(this.mode) + RecordSuffix, this.record = RecordOf(this.saved));
		PlayerPrefs.Save();
	}

	#region options
	public GameMode Mode
	{
		get { return this.mode; }
	}

	public GameFlags Flags
	{
		get { return this.flags; }
	}

	public bool GetFlag(GameFlags flag)
	{
		return (this.flags & flag) == flag;
	}

	public void SetFlag(GameFlags flag, bool value)
	{
		this.flags = value ? this.flags | flag : this.flags & ~flag;
		this.Save();
	}

	public bool EnableMusic
	{
		get { return this.GetFlag(GameFlags.EnableMusic); }
		set { this.SetFlag(GameFlags.EnableMusic, value); }
	}

	public bool EnableSoundEffects
	{
		get { return this.GetFlag(GameFlags.EnableSfx); }
		set { this.SetFlag(GameFlags.EnableSfx, value); }
	}

	public bool EnableVibration
	{
		get { return this.GetFlag(GameFlags.EnableVibration); }
		set { this.SetFlag(GameFlags.EnableVibration, value); }
	}

	public bool EnableAcceleratorControl
	{
		get { return this.GetFlag(GameFlags.EnableAccelerator); }
		set { this.SetFlag(GameFlags.EnableAccelerator, value); }
	}

	public bool EnableRighthandControl
	{
		get { return this.GetFlag(GameFlags.RighthandControl); }
		set { this.SetFlag(GameFlags.RighthandControl, value); }
	}

	public bool EnableVisualEffects
	{
		get { return this.GetFlag(GameFlags.EnableVfx); }
		set { this.SetFlag(GameFlags.EnableVfx, value); }
	}

	public bool EnableExtendedVisualEffects
	{
		get { return this.GetFlag(GameFlags.EnableXVfx); }
		set { this.SetFlag(GameFlags.EnableXVfx, value); }
	}

	public bool EnablePostEffects
	{
		get { return this.GetFlag(GameFlags.EnablePfx); }
		set { this.SetFlag(GameFlags.EnablePfx, value); }
	}

	/// <summary>The device's tilt that counts as level (1 = 90 degrees).</summary>
	public float AcceleratorBaseTilt
	{
		get { return this.acceleratorBaseTilt; }
		set { this.acceleratorBaseTilt = value; this.Save(); }
	}

	/// <summary>0 low, 1 default, 2 high.</summary>
	public int CurrentQualityLevelIndex
	{
		get { return this.EnableExtendedVisualEffects ? 2 : this.EnableVisualEffects ? 1 : 0; }
	}

	/// <summary>Whether the chosen quality differs from the one the game applied in full since it started.</summary>
	public bool RequiresRestartToApplyQualitySettings
	{
		get { return this.CurrentQualityLevelIndex != startedQualityLevel; }
	}

	/// <summary>Applies the quality level (in full the first time and when <paramref name="applyExpensiveChanges"/>): low quality uses simpler shaders.</summary>
	public void ApplyQualitySettings(bool applyExpensiveChanges = false)
	{
		if (applyExpensiveChanges || startedQualityLevel < 0)
			startedQualityLevel = this.CurrentQualityLevelIndex;
		Shader.globalMaximumLOD = startedQualityLevel == 0 ? 200 : int.MaxValue;
	}
	#endregion

	#region progress
	public Level RecentLevel
	{
		get { return this.recentLevel; }
		set { this.recentLevel = value; this.Save(); }
	}

	/// <summary>All points banked: the total points of every level's highscore (a running session counts once merged as ended).</summary>
	public int Coins
	{
		get
		{
			int coins = 0;
			foreach (var highscore in this.highscores.Values)
				coins += highscore.LevelTotalPoints;
			return coins;
		}
	}

	public Achievements Achievements
	{
		get
		{
			Achievements achievements = Achievements.None;
			foreach (var highscore in this.highscores.Values)
				achievements |= highscore.LevelAchievements;
			return achievements;
		}
	}

	/// <summary>The stored highscore of a level, created when missing.</summary>
	public Statistics GetHighscore(Level level)
	{
		Statistics highscore;
		if (!this.highscores.TryGetValue(level, out highscore))
			this.highscores[level] = highscore = new Statistics(level, this.mode);
		return highscore;
	}

	/// <summary>Merges a session into its level's highscore and saves; Statistics.Merge empties what it took from the session, so merging again adds nothing twice.</summary>
	public void Merge(Statistics session, bool ended, bool successfully)
	{
		this.GetHighscore(session.ForLevel).Merge(session, ended, successfully);
		this.Save();
	}

	public bool IsUnlocked(Level level)
	{
		if (level == Level.MainMenu || level == Level.Sunny)
			return true;
		if (level >= Level.Bonus_Sunny)
			return this.IsUnlocking(level, level - 6, 0, TimeSpan.Zero);
		return this.IsUnlocking(level, level - 1, 0, TimeSpan.Zero);
	}

	/// <summary>Whether the stored progress in <paramref name="current"/> plus a session's points and time opens <paramref name="level"/>: the next level or the bonus level of <paramref name="current"/>.</summary>
	public bool IsUnlocking(Level level, Level current, int points, TimeSpan timeSpent)
	{
		if (current < Level.Sunny || current > Level.Winter || !this.IsUnlocked(current))
			return false;
		var highscore = this.GetHighscore(current);
		if (level == current + 6)
			return highscore.LevelTotalPoints + points >= GetLevelPointsToUnlockBonusLevel(current, this.mode);
		return level == current + 1
			&& highscore.LevelTotalPoints + points >= GetTotalPointsToUnlockNextLevel(current, this.mode)
			&& Math.Max(highscore.LevelBestTime.TotalSeconds, timeSpent.TotalSeconds) >= GetPlayTimeToUnlockNextLevel(current, this.mode);
	}
	#endregion

	#region level configuration
	/// <summary>A level's tunables: its settings fields (public or protected, float, int or bool, named in upper camel case).</summary>
	static List<FieldInfo> ConfigurableFields(LevelControlBase level)
	{
		var fields = new List<FieldInfo>();
		foreach (var field in level.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			if ((field.IsPublic || field.IsFamily) && !field.IsInitOnly && char.IsUpper(field.Name[0])
				&& (field.FieldType == typeof(float) || field.FieldType == typeof(int) || field.FieldType == typeof(bool)))
				fields.Add(field);
		return fields;
	}

	/// <summary>The level's tunables as "Name=value" lines: the running level's values, else the stored text.</summary>
	public string GetConfiguration(Level level)
	{
		string text;
		if (this.configured && this.configured.Level == level)
		{
			var lines = new List<string>();
			foreach (var field in ConfigurableFields(this.configured))
				lines.Add(field.Name + "=" + Convert.ToString(field.GetValue(this.configured), CultureInfo.InvariantCulture));
			return string.Join("\n", lines.ToArray());
		}
		return this.configurations.TryGetValue(level, out text) ? text : string.Empty;
	}

	/// <summary>Stores the level's configuration text, applied when the level starts next; an empty text goes back to the level's own values.</summary>
	public void ResetConfiguration(Level level, string configuration)
	{
		if (string.IsNullOrWhiteSpace(configuration))
			this.configurations.Remove(level);
		else
			this.configurations[level] = configuration;
		this.Save();
	}

	/// <summary>Sets the level's tunables from its stored configuration text.</summary>
	public void ApplyConfiguration(LevelControlBase level)
	{
		this.configured = level;
		string text;
		if (!this.configurations.TryGetValue(level.Level, out text))
			return;
		var values = new Dictionary<string, string>();
		foreach (var line in text.Split('\n'))
		{
			var pair = line.Split(new char[] { '=' }, 2);
			if (pair.Length == 2)
				values[pair[0].Trim()] = pair[1].Trim();
		}
		foreach (var field in ConfigurableFields(level))
		{
			string value;
			float f;
			int i;
			bool b;
			if (!values.TryGetValue(field.Name, out value))
				continue;
			if (field.FieldType == typeof(float) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
				field.SetValue(level, f);
			else if (field.FieldType == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				field.SetValue(level, i);
			else if (field.FieldType == typeof(bool) && bool.TryParse(value, out b))
				field.SetValue(level, b);
		}
	}
	#endregion
}
