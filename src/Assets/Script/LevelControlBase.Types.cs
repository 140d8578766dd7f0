using System;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class LevelControlBase : MonoBehaviour
{
	protected const float PI = Mathf.PI;

	[Flags]
	public enum SfxFlags
	{
		None = 0,
		Loop = 1,
		StopWithAnimation = 2,
		RandomPitch = 4,
		NoStrengthAmplification = 8,
		NoSpeedPitch = 16,
	}

	/// <summary>CheckEntityEvent tests the first five bits; the other names are the combinations that the callers mean.</summary>
	[Flags]
	public enum TimedEventFlags
	{
		None = 0,
		StartIfNew = 1,
		EndIfExisting = 2,
		EndIfExpired = 4,
		EndIfInInterval = 8,
		RestartIfExpired = 16,
		/// <summary>
		/// Several names share one value, so CheckEntityEvent sees only the bits, not which name
		/// was meant. QueryMode starts or ends nothing.
		/// </summary>
		Start = StartIfNew,
		Restart = RestartIfExpired,
		Default = StartIfNew | RestartIfExpired,
		SetTotalTime = StartIfNew | RestartIfExpired,
		SetIntervalStartOrTime = StartIfNew | RestartIfExpired,
		SetIntervalLength = StartIfNew | RestartIfExpired,
		EnterTimeInChainIsNow = StartIfNew | RestartIfExpired,
		QueryMode = None,
		AdjustAxkeyMinigameStart = None,
		SyncOnStart = StartIfNew,
		WaitUntilDone = EndIfExpired,
	}

	/// <summary>
	/// TimedEvent.State never returns NotStarted or Started; the later states run in declaration
	/// order.
	/// </summary>
	public enum TimedEventState
	{
		NotStarted = 0,
		Started,
		BeforeInterval,
		InInterval,
		AfterInterval,
		Expired,
		InProgress = InInterval,
	}

	public enum EventCode
	{
		ActionFallDown, ActionKick, ActionLift, ActionSpecial1, ActionWait, ActionWhile, Timeout,
		SpawnArcher, SpawnAreaEffect, SpawnBlackSheep, SpawnBlowFish, SpawnClock, SpawnEssential, SpawnFairy, SpawnFalcon,
		SpawnGoat, SpawnHeart, SpawnJellyFish, SpawnKnightDefensive, SpawnKnightHunter, SpawnKnightOffensive, SpawnLanternFish,
		SpawnMaggot, SpawnPig, SpawnPresent, SpawnReaper, SpawnShell, SpawnStar, SpawnStone, SpawnThief, SpawnTourneyKnight,
		SpawnWhiteSheep, SpawnWitch, SpawnZombie,
	}

	/// <summary>None: not a quest item; Off: an event without a quest item.</summary>
	public enum QuestEntityType
	{
		None = 0, Off,
		ArcherA, ArcherB, ArcherC, BlackSheep, BlowFish, Fairy, Falcon, Goat, KnightDefensive, KnightHunter, KnightOffensive,
		Maggot, Pig, Piranha, Shell, Stone, SwordFish, Thief, TourneyKnight, WhiteSheep, Witch, Zombie,
	}

	public enum DieReason // the hurts, then the game overs
	{
		Hurt_FallenFromPlatform = 0, Hurt_PushedFromPlatform, Hurt_HitByEnemy, Hurt_RolledOverByStone, HitByRunningBear = Hurt_RolledOverByStone,
		GameOver_PlatformOverturned, GameOver_EssentialsLost, GameOver_KilledByEnemy, GameOver_HurtByEnemy, GameOver_SmashedByStone,
		GameOver_Timeout, GameOver_MissionLost, GameOver_MissionWon,
	}

	public enum BonusType { Star, Clock, Heart, Present, Essential }

	public enum BonusState { Spawning = 0, Collectable, Collected, Stolen, Frozen }

	public enum Controls { }

	/// <summary>The index of the shadow decals: drawn from 1 (the character first) to 5.</summary>
	public enum ShadowPriority
	{
		Shadow_Character = 1,
		Shadow_PrimaryItem = 2,
		Shadow_SecondaryItem = 3,
		Shadow_TertiaryItem = 4,
		Shadow_BonusItem = 5,
	}

	/// <summary>An animation clip with its priority, group, speed and sound.</summary>
	public class AnimationDefinition
	{
		/// <summary>
		/// Every constructed definition adds itself and is never removed, so definitions built
		/// again accumulate.
		/// </summary>
		public static readonly List<AnimationDefinition> All = new List<AnimationDefinition>(256);
		/// <summary>
		/// This list is static, so each missing sound is warned about once per process, not once
		/// per level.
		/// </summary>
		private static readonly List<string> missingAudio = new List<string>();

		public readonly string ClipName;
		public readonly int Priority;
		public readonly int Group;
		public readonly float BaseSpeed;
		public readonly bool Clamp;
		public readonly string SfxName;
		public readonly SfxFlags SfxOptions;
		public readonly float SfxBaseVolume;
		public AudioClip[] Sfx;

		public AnimationDefinition(string clipName, int priority, int group = 1, float baseSpeed = 1f, bool clamp = false, string sfx = null, SfxFlags sfxOptions = SfxFlags.None, float sfxBaseVolume = 1f)
		{
			ClipName = clipName;
			Priority = priority;
			Group = group;
			BaseSpeed = baseSpeed;
			Clamp = clamp;
			SfxName = sfx;
			SfxOptions = sfxOptions;
			SfxBaseVolume = sfxBaseVolume;
			All.Add(this);
		}

		public bool HasSound { get { return Sfx != null && Sfx.Length > 0; } }

		public void Initialize(Level level)
		{
			// Without a sound name Sfx becomes null and HasSound is false. The clips are reloaded
			// for each level.
			Sfx = SfxName == null ? null : LoadAudio(SfxName, level, "sound of animation " + ClipName);
		}

		/// <summary>All clips of a sound: Resources/Audio/LEVEL/NAME first, else Resources/Audio/NAME (a clip or a folder of variants); null if there is none.</summary>
		public static AudioClip[] LoadAudio(string name, Level level, string description)
		{
			// The level's own folder wins over the common one. level enters the path through its
			// ToString.
			var found = Resources.LoadAll("Audio/" + level + "/" + name, typeof(AudioClip));
			if (found.Length == 0)
				found = Resources.LoadAll("Audio/" + name, typeof(AudioClip));
			if (found.Length == 0)
			{
				if (!missingAudio.Contains(name))
				{
					missingAudio.Add(name);
					Debug.LogWarning("Missing audio '" + name + "' (" + description + ").");
				}
				return null;
			}
			// LoadAll with typeof(AudioClip) returns only clips, so each cast holds.
			var clips = new AudioClip[found.Length];
			for (int i = 0; i < found.Length; i++)
				clips[i] = (AudioClip)found[i];
			return clips;
		}
	}

	/// <summary>A kick (combo): its animation, its length and hit window in seconds, the strength over time, the strong kick time and the exits.</summary>
	public class KickComboDefinition
	{
		public readonly AnimationDefinition ComboAni;
		public readonly float TotalTime;
		public readonly float KickIntervalStart;
		public readonly float KickIntervalLength;
		public readonly KeyValuePair<float, float>[] TimedStrengths;
		public readonly float StrongKickTime;
		public readonly KeyValuePair<float, AnimationDefinition>[] PrematureOuts;

		public KickComboDefinition(AnimationDefinition comboAni) : this(comboAni, 1f) { }
		/// <summary>
		/// By default the kick window spans the whole combo: totalTime 0.8 gives the window 0..0.8.
		/// </summary>
		public KickComboDefinition(AnimationDefinition comboAni, float totalTime) : this(comboAni, totalTime, 0f, totalTime) { }
		public KickComboDefinition(AnimationDefinition comboAni, float totalTime, float kickIntervalStart, float kickIntervalLength, KeyValuePair<float, float>[] timedStrengths = null, float strongKickTime = 0f, KeyValuePair<float, AnimationDefinition>[] prematureOuts = null)
		{
			ComboAni = comboAni;
			TotalTime = totalTime;
			KickIntervalStart = kickIntervalStart;
			KickIntervalLength = kickIntervalLength;
			TimedStrengths = timedStrengths;
			StrongKickTime = strongKickTime;
			// PrematureOuts is never null, but TimedStrengths may be.
			PrematureOuts = prematureOuts ?? new KeyValuePair<float, AnimationDefinition>[0];
		}
	}

	/// <summary>A mark on the platform; drawn into the platform material's slots _RingN/_RingNColor and _ShadowN/_ShadowNColor (position in xyz, radius in w).</summary>
	public struct Decal
	{
		public readonly Vector3 LocalPosition;
		public readonly float Size;
		public readonly float Critical;

		public Decal(Vector3 localPosition, float size, float critical)
		{
			LocalPosition = localPosition;
			Size = size;
			Critical = critical;
		}

		public bool ApplyRing(Material mat, int slot, Color color)
		{
			// The ring grows with Critical: with a factor f, Critical 1 draws 1+f times the plain
			// ring.
			return Apply(mat, "_Ring" + slot, Size * EntityDecalRingSizeMaster * (1f + Critical * EntityDecalAnimationSizeFactor), color);
		}

		public bool ApplyShadow(Material mat, int slot)
		{
			return Apply(mat, "_Shadow" + slot, Size * EntityDecalShadowSizeMaster, DecalShadow);
		}

		public static bool ResetRing(Material mat, int slot)
		{
			// The default Decal gives position zero, radius 0 and transparent black, which clears
			// the slot.
			return new Decal().Apply(mat, "_Ring" + slot, 0f, new Color(0f, 0f, 0f, 0f));
		}

		public static bool ResetShadow(Material mat, int slot)
		{
			return new Decal().Apply(mat, "_Shadow" + slot, 0f, new Color(0f, 0f, 0f, 0f));
		}

		bool Apply(Material mat, string slotName, float radius, Color color)
		{
			// A slot beyond what the material declares is skipped and reports false.
			if (!mat.HasProperty(slotName))
				return false;
			mat.SetVector(slotName, new Vector4(LocalPosition.x, LocalPosition.y, LocalPosition.z, radius));
			mat.SetColor(slotName + "Color", color);
			return true;
		}
	}

	/// <summary>The platform's renderer whose material draws the decals, with the number of its shadow and ring slots.</summary>
	[Serializable]
	public class PlatformMaterialSetting
	{
		public Renderer PlatformRenderer;
		public int ShadowBlobs;
		public int Rings;
		[NonSerialized] public Material currentMaterialInstance;
		[NonSerialized] public int currentShadowBlobs;
		[NonSerialized] public int currentRings;

		public void InitializeCurrent()
		{
			// Renderer.material gives this renderer its own copy, so the decal writes leave the
			// shared asset unchanged.
			currentMaterialInstance = PlatformRenderer.material;
			currentShadowBlobs = ShadowBlobs;
			currentRings = Rings;
		}
	}

	/// <summary>A push on an entity: it moves the entity by CurrentForce per second, unchanged until ConstantEndTime, then slowed by friction until it stops.</summary>
	public class EntityForce
	{
		public readonly Transform Entity;
		public Vector3 CurrentForce;
		public float ConstantEndTime;
		public bool KillAfterwards = false;
		public bool KillAfterwardsOnlyIfOverPlatform = true;
		private bool over;

		public EntityForce(Transform entity, Vector3 force, float constantTime)
		{
			Entity = entity;
			CurrentForce = force;
			// constantTime counts from the LevelTime at construction.
			ConstantEndTime = LevelTime + constantTime;
		}

		public bool IsOver { get { return over; } }

		/// <summary>At rest but kept (e.g. a hit enemy waiting): it may be hit again.</summary>
		public bool IsInWait { get { return !over && LevelTime < ConstantEndTime && CurrentForce.sqrMagnitude < 0.0001f; } }

		/// <summary>Moves the entity for this frame; true once, when the force is over.</summary>
		public bool Apply()
		{
			// Apply returns true on exactly one frame; after that it returns false and no longer
			// moves the entity.
			if (over)
				return false;
			// The entity moves before the end check, so the last frame still moves it.
			Entity.localPosition += CurrentForce * LevelDeltaTime;
			if (LevelTime < ConstantEndTime)
				return false;
			// Friction is taken per second: a force of 4 with friction 2 slides for 2 s after
			// ConstantEndTime.
			float speed = CurrentForce.magnitude - EntityFrictionPerSec * LevelDeltaTime;
			if (speed > 0f)
			{
				CurrentForce = CurrentForce.normalized * speed;
				return false;
			}
			CurrentForce = Vector3.zero;
			return over = true;
		}
	}

	/// <summary>An event of an entity: its state follows LevelTime (times relative to its creation).</summary>
	protected class TimedEvent
	{
		public readonly float EndTime;
		private readonly float intervalStartTime;
		private readonly float intervalEndTime;

		/// <summary>
		/// The times are fixed at creation. Total 5, start 1, length 2 at LevelTime 10 gives:
		/// before until 11, in until 13, after until 15, then expired. Expired wins even when the
		/// interval reaches past the end.
		/// </summary>
		public TimedEvent(float totalTime, float intervalStartTime, float intervalLength)
		{
			EndTime = LevelTime + totalTime;
			this.intervalStartTime = LevelTime + intervalStartTime;
			intervalEndTime = this.intervalStartTime + intervalLength;
		}

		public TimedEventState State
		{
			get
			{
				if (LevelTime >= EndTime)
					return TimedEventState.Expired;
				if (LevelTime < intervalStartTime)
					return TimedEventState.BeforeInterval;
				if (LevelTime < intervalEndTime)
					return TimedEventState.InInterval;
				return TimedEventState.AfterInterval;
			}
		}
	}

	// Quest: hit the current item (and the next ones) before the time runs out
	public bool QuestActive { get { return questActive; } }
	/// <summary>
	/// The time left is never negative and is 0 when no quest runs.
	/// </summary>
	public float QuestTimeout { get { return questActive ? Mathf.Max(0f, questTimeout - LevelTime) : 0f; } }
	public int QuestCombo { get { return questCombo; } }
	public QuestEntityType QuestCurrentItem { get { return questActive && questItems.Count > 0 ? questItems.Peek() : QuestEntityType.None; } }

	/// <summary>
	/// Starting again while a quest runs does nothing. One item is queued.
	/// </summary>
	public virtual void StartQuest()
	{
		if (questActive)
			return;
		questActive = true;
		questCombo = 0;
		questInterval = QuestStartInterval;
		questItems.Clear();
		questItems.Enqueue(NextRandomQuestItem);
		questAnnounced.Clear();
		questTimeout = LevelTime + questInterval;
		questLastItem = LevelTime;
		PrintScore(Character.position + new Vector3(0, 1.5f, 0), Localized.Get(ResItem.QuestStarted), 20f, DecalQuestTarget);
	}

	/// <summary>A quest entity was hit: the current item scores and the next one follows; another type ends the quest unless allowDifferent.</summary>
	public virtual void AnnounceQuestItem(QuestEntityType type, Transform entity, bool allowDifferent)
	{
		int id = entity.GetInstanceID();
		if (!questActive || type == QuestEntityType.None || questAnnounced.ContainsKey(id))
			return;
		// A wrong hit is recorded too, so the same entity counts once until UpdateQuestState drops
		// it after 1 s.
		questAnnounced[id] = LevelTime;
		if (type != QuestCurrentItem)
		{
			if (!allowDifferent)
				EndQuest();
			return;
		}
		// The first item scores 1x the factor, the second 2x, and so on.
		GainPoints((questCombo + 1) * CharacterPointFactorQuestItem, entity, false);
		stats.AnnounceQuestLevel(++questCombo);
		questItems.Dequeue();
		questItems.Enqueue(NextRandomQuestItem);
		// The time left must be read before questTimeout changes. With interval 10, regression
		// 0.9, 4 s left and rest regression 0.5, the new timeout is now + 9 + 2.
		float restTime = QuestTimeout;
		questInterval *= QuestIntervalRegression;
		questTimeout = LevelTime + questInterval + restTime * QuestRestTimeRegression;
		questLastItem = LevelTime;
	}

	protected void EndQuest()
	{
		questActive = false;
		questItems.Clear();
		questAnnounced.Clear();
		PrintScore(Character.position + new Vector3(0, 1.5f, 0), Localized.Get(ResItem.QuestOver), 20f, DecalQuestTargetHurry);
	}

	protected void UpdateQuestState()
	{
		if (!questActive)
			return;
		if (LevelTime >= questTimeout)
		{
			EndQuest();
			return;
		}
		// an entity counts once a second (one kick)
		List<int> counted = null;
		foreach (var announced in questAnnounced)
			if (LevelTime - announced.Value > 1f)
				(counted ?? (counted = new List<int>())).Add(announced.Key);
		if (counted != null)
			foreach (int id in counted)
				questAnnounced.Remove(id);
	}

	/// <summary>An enemy pushes the character (unless immune): a hit taken; vibrate gives tactile feedback.</summary>
	public void KickCharacter(Vector3 force, float constantTime, bool vibrate, Transform origin = null)
	{
		// While immune, neither the push nor the hurt time is recorded.
		if (stats.IsImmune)
			return;
		// A hit is counted only when no push is under way, so a push on top of a push counts once.
		if (GetForce(Character) == null)
			stats.IncurHit();
		ApplyForce(Character, force * CharacterForceFactor, constantTime);
		charLastHurt = LevelTime;
		charLastHurtBy = origin;
		if (vibrate)
			GiveTactileFeedback(force);
	}

	public void ResetCharacterDaze()
	{
		charDazeTime = 0f;
	}

	public void SetTargetIndicator(Vector3 worldPos)
	{
		guiTargetPos = worldPos;
		guiTargetActive = true;
	}

	public void ResetTargetIndicator()
	{
		guiTargetActive = false;
	}

	public void SwitchLevel(string sceneName)
	{
		// Only the first request starts a load; later ones return while loading is set.
		if (loading != null)
			return;
		loadingTimeStarted = Time.time;
		Application.backgroundLoadingPriority = ThreadPriority.Normal;
		loading = Application.LoadLevelAsync(sceneName);
	}

	public void SwitchLevel(Level level)
	{
		if (loading != null)
			return;
		loadingTimeStarted = Time.time;
		Application.backgroundLoadingPriority = ThreadPriority.Normal;
		loading = Application.LoadLevelAsync((int)level);
	}

	/// <summary>A random point in the ring between the radii.</summary>
	public static Vector2 GetRandomCirclePosition(float radiusFrom, float radiusTo)
	{
		// The radius is uniform, not the area, so points crowd toward the inner radius. Angle 0
		// lies on +y.
		float angle = UnityEngine.Random.value * PI2;
		float radius = UnityEngine.Random.Range(radiusFrom, radiusTo);
		return new Vector2(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius);
	}

	public static Vector3 GetRandomCirclePosition(float radiusFrom, float radiusTo, float height)
	{
		Vector2 p = GetRandomCirclePosition(radiusFrom, radiusTo);
		// The 2D y becomes z; height goes to y.
		return new Vector3(p.x, height, p.y);
	}

	/// <summary>m:ss (h:mm:ss from an hour on); noTime (or the text for no time) when there is none.</summary>
	public static string FormatTimeSpan(TimeSpan time, string noTime = null)
	{
		// TotalSeconds is truncated, so 0.9 s counts as no time.
		return FormatTimeSpan((int)time.TotalSeconds, noTime);
	}

	public static string FormatTimeSpan(int seconds, string noTime = null)
	{
		// 75 gives 1:15 and 3725 gives 1:02:05; zero or less gives noTime.
		if (seconds <= 0)
			return noTime ?? Localized.Get(ResItem.TimeNone);
		if (seconds >= 3600)
			return string.Format("{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
		return string.Format("{0}:{1:00}", seconds / 60, seconds % 60);
	}

	public static void ProfilerBeginSampleEx(string name)
	{
		Profiler.BeginSample(name);
	}

	public static void ProfilerEndSampleEx(string name)
	{
		Profiler.EndSample();
	}

	/// <summary>
	/// Each distinct message is logged once per instance; the list only grows.
	/// </summary>
	public void LogDebugOnce(string message)
	{
		if (errMsgs == null)
			errMsgs = new List<string>();
		if (errMsgs.Contains(message))
			return;
		errMsgs.Add(message);
		Debug.Log(message);
	}

	// the thief under the names that MidnightReaperBonusLevelControl uses: objectsAvoid are its targets, run dodges the character, rampage kicks it
	protected bool BehaveLikeThiefNPC(Transform thief, ref Vector3 currentSpeed, ref Vector3 currentTarget, Vector3[] objectsMayGuide, IEnumerable<Transform> objectsAvoid, bool didSpawn, bool doMove, bool rampage, bool run, float speedFactor)
	{
		// Note the order: run becomes avoidCollisions and rampage becomes defend. There is no die
		// at place, but alignment and disposal apply with mass 0.05.
		return BehaveLikeThiefNPC(thief, ref currentSpeed, ref currentTarget, objectsMayGuide, objectsAvoid, didSpawn, doMove, run, rampage, false, true, 0.05f, true, speedFactor);
	}


	// ---- TimedCacheState: verification of the saved profile ----
	public enum LevelCacheResult
	{
		Verified,
		Different,
		Missing,
	}

	/// <summary>Verifies the saved profiles against the records that the game saved with them.</summary>
	public static class TimedCacheState
	{
		/// <summary>
		/// float.MinValue makes the first call always check.
		/// </summary>
		static float nextUpdate = float.MinValue;

		public static LevelCacheResult Result { get; private set; }

		/// <summary>How many saved profiles were checked; on a failure, the failing one is the last counted.</summary>
		public static int Number { get; private set; }

		/// <summary>Checks the saved profiles again (at most once a second unless forced; a clock started over is a new start).</summary>
		public static void UpdateState(bool force)
		{
			// The check is skipped only within the second before nextUpdate. With nextUpdate 11,
			// 10.5 skips and 3 checks again.
			if (!force && Time.realtimeSinceStartup < nextUpdate && Time.realtimeSinceStartup > nextUpdate - 1f)
				return;
			nextUpdate = Time.realtimeSinceStartup + 1f;
			// With nothing saved, the result stays Verified with Number 0.
			Result = LevelCacheResult.Verified;
			Number = 0;
			foreach (GameMode mode in Enum.GetValues(typeof(GameMode)))
			{
				var key = PlayerProfile.KeyOf(mode);
				// A mode with neither the profile nor its record is skipped and not counted.
				if (!PlayerPrefs.HasKey(key) && !PlayerPrefs.HasKey(key + PlayerProfile.RecordSuffix))
					continue;
				Number++;
				Result = Check(key);
				// The check stops at the first failure, so Number points at the failing mode.
				if (Result != LevelCacheResult.Verified)
					return;
			}
		}

		/// <summary>A saved profile without a record is Missing, one whose record is not the digest of its text is Different; none saved verifies.</summary>
		internal static LevelCacheResult Check(string key)
		{
			// A profile without a record is Missing, and no profile and no record is Verified. A
			// record is compared with the digest of the profile's text.
			if (!PlayerPrefs.HasKey(key + PlayerProfile.RecordSuffix))
				return PlayerPrefs.HasKey(key) ? LevelCacheResult.Missing : LevelCacheResult.Verified;
			return PlayerPrefs.GetString(key + PlayerProfile.RecordSuffix) == PlayerProfile.RecordOf(PlayerPrefs.GetString(key)) ? LevelCacheResult.Verified : LevelCacheResult.Different;
		}
	}
}
