using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Bonus level control for Midnight.
/// </summary>
public sealed class MidnightBonusLevelControl : BonusLevelControlBase {

	#region Constants
	
	/// <summary>
	/// Radius of the ray of release.
	/// </summary>
	private const float RayReleaseRadius = 0.75f;

	/// <summary>
	/// Radius of the tree aura.
	/// </summary>
	private const float TreeElevationsRadius = 0.4f;

	/// <summary>
	/// Maximal height of the character if standing in the tree.
	/// </summary>
	private const float TreeElevationsHeight = 0.8f;

	#endregion

	#region Animations

	/// <summary>
	/// Memory's generic idle animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition MemoryGenericAni_Idle = new LevelControlBase.AnimationDefinition("memory_idle", 10, 1, .75f, false);
	
	/// <summary>
	/// Memory's generic spawn animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition MemoryGenericAni_Spawn = new LevelControlBase.AnimationDefinition("memory_spawn", 20, 2, .75f, true);
	
	/// <summary>
	/// Memory's generic despawn animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition MemoryGenericAni_Despawn = new LevelControlBase.AnimationDefinition("memory_despawn", 25, 3, .5f, true);
	
	/// <summary>
	/// Memory's generic kill animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition MemoryGenericAni_Die = new LevelControlBase.AnimationDefinition("memory_die", 90, 9, 1.0f, true);

	/// <summary>
	/// Reaper's idle animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition ReaperAniIdle = new LevelControlBase.AnimationDefinition("grimreaper_idle", 10, 1, 1f, false);

	/// <summary>
	/// Reaper's walk animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition ReaperAniWalk = new LevelControlBase.AnimationDefinition("grimreaper_walk", 20, 2, 1f, false);

	/// <summary>
	/// Reaper's grab animation.
	/// </summary>
	private readonly static LevelControlBase.AnimationDefinition ReaperAniGrab = new LevelControlBase.AnimationDefinition("grimreaper_kick", 30, 3, 1f, true, "weapon_hit", LevelControlBase.SfxFlags.None, 1f);

	#endregion

	#region Design Parameters

	/// <summary>
	/// Positions of the memory tiles.
	/// </summary>
	public Transform[] GraveSpawnPoints;
	
	/// <summary>
	/// Gameobjects of the memory tiles.
	/// </summary>
	public Transform[] Quads;
	
	/// <summary>
	/// Central tree.
	/// </summary>
	public Transform Tree;
	
	/// <summary>
	/// Ray of release.
	/// </summary>
	public Transform RayOfRelease;

	/// <summary>
	/// Counter.
	/// </summary>
	public GUIText GuiLives;

	/// <summary>
	/// Maximal series of memorisation to chose in one step.
	/// </summary>
	private int MemoryMaxSeries = 3;
	
	/// <summary>
	/// Lives at start.
	/// </summary>
	private float StartLives = 3.1f;
	
	/// <summary>
	/// Increment of one live memory PER RIGHTLY DISCOVERED FIELD (relates to all, active, and revoked fields!).
	/// </summary>
	private float LifeGainPerFieldIfCorrect = 0.16667f;
	
	/// <summary>
	/// Decrement in case of wrong discovery.
	/// </summary>
	private float SubtractLifeIfIncorrect = 1f;
	
	/// <summary>
	/// Wait time per letter after introduction.
	/// </summary>
	private float MemoryWaitTimePerField = 1f;
	
	/// <summary>
	/// Delay of despawn after tile flop.
	/// </summary>
	private float MemoryWaitTimeAfterFlop = 4f;
	
	/// <summary>
	/// Delay of revoke after false discovery.
	/// </summary>
	private float MemoryWaitTimeHide = 1f;

	#endregion

	#region Sounds

	/// <summary>
	/// Spotlight onto a tile not yet discovered.
	/// </summary>
	private AudioClip[] SfxDiscover;

	/// <summary>
	/// Matching spotlights.
	/// </summary>
	private AudioClip[] SfxSuccess;

	/// <summary>
	/// Failed match.
	/// </summary>
	private AudioClip[] SfxBuzzer;

	/// <summary>
	/// Kill sound.
	/// </summary>
	private AudioClip[] SfxKill;

	#endregion // Sounds

	#region Memory State

	/// <summary>
	/// Represents a state of a grave quad.
	/// </summary>
	private enum MemoryFieldState : int {
		
		/// <summary>
		/// Not existing.
		/// </summary>
		Dead = 0,

		/// <summary>
		/// Successfully discovered.
		/// </summary>
		Done = 1,

		/// <summary>
		/// Collectable.
		/// </summary>
		Covered = 2,

		/// <summary>
		/// Counting down the reanimation of graves.
		/// </summary>
		Covering = 3,

		/// <summary>
		/// Counting down the hiding of graves that are not being scanned.
		/// </summary>
		CoveringDead = 4,

		/// <summary>
		/// Discovered but revokable.
		/// </summary>
		Uncovered = 5,

		/// <summary>
		/// Discovered and revokable but no longer collectable.
		/// </summary>
		UncoveredDead = 6
	}

	#endregion // Memory State

	#region Members

	/// <summary>
	/// Lives remaining.
	/// </summary>
	private float lives;
	
	/// <summary>
	/// Spawning.
	/// </summary>
	private IEnumerator memory;
	
	/// <summary>
	/// True while re-selecting a tile.
	/// </summary>
	private bool memoryChanging;

	/// <summary>
	/// Indication of the relation between graves and quads.
	/// </summary>
	private int[] memoryIndex;

	/// <summary>
	/// State per grave quad.
	/// </summary>
	private MemoryFieldState[] memoryState;

	/// <summary>
	/// Discovery timeouts per grave quad.
	/// </summary>
	private float[] memoryDiscoveryTimeouts;

	/// <summary>
	/// Consecutively discovered memory.
	/// </summary>
	private int memoryConsecutive = 0;

	/// <summary>
	/// Group of first discovery.
	/// </summary>
	private int memoryFirst = -1;

	/// <summary>
	/// Last level time of discovery attack.
	/// </summary>
	private float lastDiscovery = -100f;
	
	/// <summary>
	/// Dynamic size of decal underneath a memory field (e.g. target during kick).
	/// </summary>
	private float decalSize = 0f;

	#endregion

	#region Methods
	
	/// <summary>
	/// See <see cref="LevelControlBase.Awake" />.
	/// </summary>
	protected override void Awake() {
		
		if (initialized) {
			return;
		}

		// Character parameterization
		CharAniIdle1 = CharAniIdle2 = ReaperAniIdle;
		CharAniWalkSlow = CharAniWalkLoaded = CharAniWalk = CharAniRun = ReaperAniWalk;
		CharAniFootKick = ReaperAniGrab;
		CharAnisKick = new KickComboDefinition[] { new KickComboDefinition(ReaperAniGrab) };
		CharAniDaze = CharAniHit = CharAniFallAlmost = CharAniFall = CharAniDie = null; // esp. use die in bomb bonus level!
		
		// Character not quite eligible
		CharacterMass = 0;
		CharacterFootKickRange = 1.5f;
		
		// Platform traits
		PlatformSurfaceRadius = 7.85f;
		
		// Character state in general
		CharacterEnergyActivated = false; // no energy in bonus stages!

		// Data camera controls
		CameraExtraDistance = 0;
		CameraExtraHeight = 9;
		CameraLookAtOffset = new Vector3(0, -5, 0);
		CameraAdjustmentTresholdDeg = 180; // always adjust
		CameraMoveSpeed = 10f; // fast

		// Initialize field states
		memoryIndex = new int[GraveSpawnPoints.Length];
		memoryState = new MemoryFieldState[memoryIndex.Length];
		memoryDiscoveryTimeouts = new float[memoryIndex.Length];
		memoryChanging = false;
		memory = null;
		memoryConsecutive = 0;
		memoryFirst = -1;
		lastDiscovery = -100f;

		// Load sounds
		SfxDiscover = AnimationDefinition.LoadAudio("memory_discover", Level, "discovery sound");
		SfxSuccess = AnimationDefinition.LoadAudio("collect_heart", Level, "success");
		SfxBuzzer = AnimationDefinition.LoadAudio("actor_impact", Level, "fail");
		SfxKill = AnimationDefinition.LoadAudio("zombie_impact", Level, "kill");

		base.Awake();
		
		// Initialize lives meter
		lives = StartLives;
		
		// Disable those things to be re-enabled on demand
		DisableEntity(RayOfRelease);
		
		UpdateUI();
	}

	/// <summary>
	/// See <see cref="BonusLevelControlBase.Level" />.
	/// </summary>
	public override Level Level {
		get { return global::Level.Bonus_Midnight; }
	}
	
	#region Statistics
	
	private void UpdateCustomStats() {
		// Max merging keeps the longest streak; a miss resets the streak to 0.
		stats.AnnounceCustom("memoryConsecutive", memoryConsecutive, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsMemoryConsecutive));
	}

	#endregion // Statistics

	#region Entities
	
	/// <summary>
	/// <see cref="LevelControlBase.UpdateAllNPCs" />.
	/// </summary>
	protected override void UpdateAllNPCs() {
		UpdateMemory();
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.UpdateCharacter" />.
	/// </summary>
	protected override void UpdateCharacter() {
		// Slows to 0.6 near a grave and returns to 1.2 elsewhere, at 1 unit per second; going from
		// 1.2 to 0.6 takes 0.6 s.
		charSpeedFactor = Mathf.MoveTowards(charSpeedFactor, GetSpotNearby() ? 0.6f : 1.2f, LevelDeltaTime * 1.0f);
		base.UpdateCharacter();
	}
	
	/// <summary>
	/// Allow character elevation while being in the tree AURA.
	/// </summary>
	protected override void UpdateCharacter_HandleAlignment(bool clamp) {
		
		base.UpdateCharacter_HandleAlignment(true /*char must be normalized or otherwise y extent may result in height of >0*/);
		
		// Check distance to tree.
		float dis;
		Vector3 local = Character.localPosition;
		local.y = 0;
		if ((dis = local.magnitude) < TreeElevationsRadius) {
			// dis < 0.4 keeps dis² below 0.16, so the height stays between 0.672 and 0.8. Example:
			// dis = 0.2 gives (1 - 0.04) * 0.8 = 0.768. The clamps only take effect if the radius
			// is raised to 1 or more.
			local.y = Mathf.Clamp((1f - Mathf.Clamp01(dis * dis)) * TreeElevationsHeight, 0f, TreeElevationsHeight);
			Character.localPosition = local;
		}
	}
	
	/// <summary>
	/// <see cref="LevelControlBase.UpdateCharacter_StartKick" />.
	/// </summary>
	protected override bool UpdateCharacter_StartKick() {
		// No kicks while tiles are being dealt or shown.
		return !memoryChanging && base.UpdateCharacter_StartKick();
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.UpdateCharacter_CheckKickHit" />.
	/// </summary>
	protected override IEnumerable<Transform> UpdateCharacter_CheckKickHit(Transform weaponHitPoint, float weaponHitRadius, float maxYDiff) {
		// The weapon parameters are ignored; a kick hits the nearest grave within 1.5 units, or
		// nothing.
		Transform hit = GetSpotNearby();
		if (hit) {
			yield return hit;
		}
		yield break;
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.UpdateCharacter_HandleKickHit" />.
	/// </summary>
	protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero) {
		
		if (memoryChanging) {
			return;
		}
		
		// Limit 3 discoveries per second
		if (LevelTime - lastDiscovery < 0.3f) {
			return;
		}
		lastDiscovery = LevelTime;
		
		// Find hit grave
		int gravePos;
		if ((gravePos = Array.IndexOf(GraveSpawnPoints, hit)) != -1) {
			
			if (memoryState[gravePos] == MemoryFieldState.Covered) {
				
				int quadPos = memoryIndex[gravePos];
				Transform quadObj = Quads[quadPos];
				Vector3 pos = GraveSpawnPoints[gravePos].localPosition;
				pos.y = GetPlatformSurface(pos);
				quadObj.localPosition = pos;
				EnableEntity(quadObj);
				EndAnimations(quadObj);
				Animate(quadObj, MemoryGenericAni_Spawn);
				
				memoryState[gravePos] = MemoryFieldState.Uncovered;
				
				// Update score
				if (memoryFirst == -1) {
					
					// No result yet
					PlaySound(SfxDiscover);
					
					// Announce first memory location
					memoryFirst = quadPos;
					
					// Print counts
					int remainingInSeries = CountRemainingInActiveSeries();
					PrintScore(Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32f, Screen.height / 2f, PlatformSurfaceRadius)), remainingInSeries == 1 ? CountActiveSeries() == 2 ? Localized.Get(ResItem.MemorySelectNextOne) : Localized.Get(ResItem.MemorySelectLastOne) : Localized.Get(ResItem.MemorySelectNextOnes)+" ("+ remainingInSeries +")", 20f, Color.white);
					
				} else {
					
					// Check group fit
					if (memoryFirst / 4 == quadPos / 4) {
						
						int remainingInSeries = CountRemainingInActiveSeries();
						
						if (remainingInSeries == 0) {
							// Commit before building the message: it moves the uncovered tiles to
							// Done and clears memoryFirst, so the ray switches off on the next
							// coroutine step. The message below only uses remainingInSeries,
							// counted before the commit.
							CommitActive(); // do it first
							PlaySound(SfxSuccess);
						} else {
							PlaySound(SfxDiscover);
						}
						
						string[] sentenses = new string[] { Localized.Get(ResItem.MemoryCorrect1), Localized.Get(ResItem.MemoryCorrect2), Localized.Get(ResItem.MemoryCorrect3), Localized.Get(ResItem.MemoryCorrect4) };
						PrintScore(Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32f, Screen.height / 2f, PlatformSurfaceRadius)), sentenses[UnityEngine.Random.Range(0, 4)] +"\n"+ (remainingInSeries == 0 ? CountRemaining() > 0 ? (new string[] { Localized.Get(ResItem.MemorySelect1), Localized.Get(ResItem.MemorySelect2), Localized.Get(ResItem.MemorySelect3), Localized.Get(ResItem.MemorySelect4) })[UnityEngine.Random.Range(0, 4)] : Localized.Get(ResItem.MemoryFinished) : remainingInSeries == 1 ? CountActiveSeries() == 2 ? Localized.Get(ResItem.MemorySelectNextOne) : Localized.Get(ResItem.MemorySelectLastOne) : Localized.Get(ResItem.MemorySelectNextOnes)+" (" + remainingInSeries +")"), 20f, Color.green);
						
						// About 1/6 of a life per correct field, so six correct fields earn
						// roughly one life.
						lives += LifeGainPerFieldIfCorrect;
						UpdateUI();
						memoryConsecutive++;
						UpdateCustomStats();
						
					} else {
						
						// Every tile of the open series goes back to Covering and re-arms after
						// MemoryWaitTimeHide.
						RollbackActive();
						string[] sentenses = new string[] { Localized.Get(ResItem.MemoryWrong1), Localized.Get(ResItem.MemoryWrong2), Localized.Get(ResItem.MemoryWrong3), Localized.Get(ResItem.MemoryWrong4) };
						PrintScore(Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32f, Screen.height / 2f, PlatformSurfaceRadius)), sentenses[UnityEngine.Random.Range(0, 4)] +"\n"+ (new string[] { Localized.Get(ResItem.MemorySelect1), Localized.Get(ResItem.MemorySelect2), Localized.Get(ResItem.MemorySelect3), Localized.Get(ResItem.MemorySelect4) })[UnityEngine.Random.Range(0, 4)], 20f, Color.red);
						
						PlaySound(SfxBuzzer, 0.5f);
						memoryConsecutive = 0;
						// A miss that would bring lives to the subtraction or below ends the game.
						// Example: 3.1 start gives 2.1, 1.1, 0.1 after three misses; the fourth
						// ends it.
						if (lives <= SubtractLifeIfIncorrect) {
							lives = 0;
							EndGame();
						} else {
							lives -= SubtractLifeIfIncorrect;
						}
						UpdateUI();
					}
				}
				
			} else if (memoryState[gravePos] == MemoryFieldState.Done || memoryState[gravePos] == MemoryFieldState.Uncovered) {
				
				// Killing only changes the state: Done becomes Dead, while Uncovered becomes
				// UncoveredDead and stays part of the open series until commit or rollback.
				memoryState[gravePos] = memoryState[gravePos] == MemoryFieldState.Done ? MemoryFieldState.Dead : MemoryFieldState.UncoveredDead;
				
				// Kill corpse
				int quadPos = memoryIndex[gravePos];
				Transform quadObj = Quads[quadPos];
				EndAnimations(quadObj);
				Animate(quadObj, MemoryGenericAni_Die);
				PlaySound(SfxKill);
			}
		}
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.UpdateCharacter_EndKick" />.
	/// </summary>
	protected override void UpdateCharacter_EndKick(bool printScore) {
		base.UpdateCharacter_EndKick(false /*disable event*/);
	}
	
	/// <summary>
	/// Get the nearby spot, if any.
	/// </summary>
	private Transform GetSpotNearby() {
		
		if (memoryChanging) {
			return null;
		}
		
		// Find closest spot
		Transform nearest = Nearest(Character.localPosition, GraveSpawnPoints, false, true, false, true);
		if (!nearest) {
			return null;
		}
		
		// Check distance in xz-plane
		Vector3 diff = nearest.localPosition - Character.localPosition;
		diff.y = 0;
		// Only the xz distance counts, so elevation in the tree does not change reach.
		return (diff.magnitude < 1.5f) ? nearest : null;
	}
	
	/// <summary>
	/// Count remaining tiles.
	/// </summary>
	private int CountRemaining() {
		int remaining = 0;
		for (int i = 0, cnt = memoryState.Length; i < cnt; i++) {
			// Covering tiles still count as remaining, as they return to Covered.
			if (memoryState[i] == MemoryFieldState.Covered || memoryState[i] == MemoryFieldState.Covering || memoryState[i] == MemoryFieldState.CoveringDead) {
				remaining++;
			}
		}
		return remaining;
	}
	
	/// <summary>
	/// Count remaining tiles in active series.
	/// </summary>
	private int CountRemainingInActiveSeries() {
		
		// No open series means nothing remains in it.
		if (memoryFirst == -1) {
			return 0;
		}
		
		int remaining = 0;
		int series = memoryFirst / 4;
		for (int i = 0, cnt = memoryIndex.Length; i < cnt; i++) {
			if (memoryState[i] == MemoryFieldState.Covered || memoryState[i] == MemoryFieldState.Covering || memoryState[i] == MemoryFieldState.CoveringDead) {
				// Counts the tiles of the open series still to find, excluding the first one.
				if (memoryIndex[i] / 4 == series && memoryIndex[i] != memoryFirst) {
					remaining++;
				}
			}
		}
		return remaining;
	}
	
	/// <summary>
	/// Count tiles of series in progress.
	/// </summary>
	private int CountActiveSeries() {
		if (memoryFirst == -1) {
			return 0;
		}
		int discovered = 0;
		int series = memoryFirst / 4;
		for (int i = 0, cnt = memoryIndex.Length; i < cnt; i++) {
			// Includes uncovered states, so this is the series size without tiles already Done.
			if (memoryState[i] == MemoryFieldState.Covered || memoryState[i] == MemoryFieldState.Covering || memoryState[i] == MemoryFieldState.CoveringDead || memoryState[i] == MemoryFieldState.Uncovered || memoryState[i] == MemoryFieldState.UncoveredDead) {
				if (memoryIndex[i] / 4 == series) {
					discovered++;
				}
			}
		}
		return discovered;
	}
	
	/// <summary>
	/// Uncovering of tile.
	/// </summary>
	private void CommitActive() {
		for (int i = 0, cnt = memoryState.Length; i < cnt; i++) {
			if (memoryState[i] == MemoryFieldState.Uncovered) {
				memoryState[i] = MemoryFieldState.Done;
			} else if (memoryState[i] == MemoryFieldState.UncoveredDead) {
				memoryState[i] = MemoryFieldState.Dead;
			}
		}
		memoryFirst = -1;
	}

	/// <summary>
	/// Cover a tile.
	/// </summary>
	private void RollbackActive() {
		for (int i = 0, cnt = memoryState.Length; i < cnt; i++) {
			if (memoryState[i] == MemoryFieldState.Uncovered) {
				memoryState[i] = MemoryFieldState.Covering;
				// The tile can be restored once LevelTime passes this value.
				memoryDiscoveryTimeouts[i] = LevelTime + MemoryWaitTimeHide;
			} else if (memoryState[i] == MemoryFieldState.UncoveredDead) {
				memoryState[i] = MemoryFieldState.CoveringDead;
				memoryDiscoveryTimeouts[i] = LevelTime + MemoryWaitTimeHide;
			}
		}
		memoryFirst = -1;
	}

	/// <summary>
	/// Update the GUI texts.
	/// </summary>
	private void UpdateUI() {
		// At or below 0 shows none, below 1 a little, otherwise the whole lives. Example: 2.93
		// shows 2.
		GuiLives.text = lives <= 0 ? Localized.Get(ResItem.LifeNone) : lives < 1 ? Localized.Get(ResItem.LifeLittle) : Mathf.FloorToInt(lives) + (Mathf.FloorToInt(lives) == 1 ? " "+ Localized.Get(ResItem.LifeOne) : " "+ Localized.Get(ResItem.LivesMany));
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.UpdateCamera" />.
	/// </summary>
	protected override void UpdateCamera() {
		// The camera orbits at 20 degrees per second while the character is dead.
		CameraIdleRotationInDegPerSec = charDead ? 20 : 0;
		base.UpdateCamera();
	}
	
	#endregion // Entities
	
	#region Memory

	/// <summary>
	/// Update the tiles.
	/// </summary>
	private void UpdateMemory() {
		
		if (memory == null) {
			
			if (charDead) {
				return;
			}
			
			// Bootstrapping
			memory = UpdateMemory_Coroutine();
		}

		// When the round ends, memory is cleared and the next UpdateMemory deals a new board
		// unless the character is dead.
		if (!memory.MoveNext()) { // while in process
			memory = null;
		}
	}
	
	/// <summary>
	/// Co-routine during memory phase.
	/// </summary>
	private IEnumerator UpdateMemory_Coroutine() {
		
		// Synchronize with character intro
		memoryChanging = true;

		// Prepare show-up
		float timeout = LevelTime + 1.0f;
		while (LevelTime < timeout) {
			yield return null;
		}
		
		// Hint task
		PrintScore(Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32f, Screen.height / 2f, PlatformSurfaceRadius)), (new string[] { Localized.Get(ResItem.MemoryAttention1), Localized.Get(ResItem.MemoryAttention2), Localized.Get(ResItem.MemoryAttention3), Localized.Get(ResItem.MemoryAttention4) })[UnityEngine.Random.Range(0, 4)], 20f, Color.blue);
		
		// Let character watch field for a while
		timeout = LevelTime + 1.0f;
		while (LevelTime < timeout) {
			yield return null;
		}
		
		// Vars for memory creation
		int L = memoryIndex.Length;
		// Each group owns four consecutive quads; quads past the last full group of four are never
		// dealt. Every series uses up one group, so Quads must hold at least as many groups as
		// there are series (at most L / 2).
		List<int> classes = new List<int>(Quads.Length / 4);
		for (int i = 0; i < Quads.Length / 4; i++) {
			classes.Add(i);
		}
		List<int> fields = new List<int>(L);
		for (int i = 0; i < L; i++) {
			fields.Add(i);
		}

		// Create the memory index distribution
		for (int i = 0; i < L; ) {
			
			// Remaining quads per group
			int cls = UnityEngine.Random.Range(0, classes.Count);
			// Random.Range on ints excludes the upper bound, hence the +1; the series size lies
			// between 2 and the maximum clamped to 2..4. With MemoryMaxSeries = 3 each series gets
			// 2 or 3 graves.
			int cnt = UnityEngine.Random.Range(2, Mathf.Clamp(MemoryMaxSeries, 2, 4) + 1);
			// Trims the last series to the graves that remain.
			if (i + cnt > L) {
				cnt = L - i;
			} else if (i + cnt == L - 1) {
				if (cnt == 4) {
					cnt--;
				} else {
					cnt++;
				}
			}
			
			// Fill dice positions of a particular count over remaining grave indizes
			for (int j = 0; j < cnt; j++) {
				int fld = UnityEngine.Random.Range(0, fields.Count);
				int fldIndex = fields[fld];
				// Quad index = group * 4 + position in series, so quadPos / 4 recovers the series.
				// Example: group 2, j = 1 gives quad 9, series 2.
				memoryIndex[fldIndex] = (classes[cls] * 4) + j;
				memoryState[fldIndex] = MemoryFieldState.Covered;
				memoryDiscoveryTimeouts[fldIndex] = -100f;
				// Removing the drawn grave gives every grave exactly one quad.
				fields.RemoveAt(fld);
				i++;
			}
			
			// Reduce group
			classes.RemoveAt(cls);
		}
		
		// Cover all by default
		foreach (Transform quad in Quads) {
			// All quads are hidden first, so only dealt quads appear during the reveal.
			DisableEntity(quad);
		}
		EnableEntity(RayOfRelease);
		
		// Flop all graves
		for (int i = 0; i < L; i++) {
			
			// Shows one grave per MemoryWaitTimePerField and moves the ray onto it; the whole
			// reveal lasts L seconds plus MemoryWaitTimeAfterFlop.
			Transform quadObj = Quads[memoryIndex[i]];
			Vector3 pos = GraveSpawnPoints[i].localPosition;
			pos.y = GetPlatformSurface(pos);
			quadObj.localPosition = pos;
			EnableEntity(quadObj);
			
			PlaySound(SfxDiscover);
			Animate(quadObj, MemoryGenericAni_Spawn);
			
			RayOfRelease.localPosition = quadObj.localPosition;
			
			// Wait a moment
			timeout = LevelTime + MemoryWaitTimePerField;
			while (LevelTime < timeout) {
				MarkSpot(quadObj.localPosition, true, 1.5f, .5f);
				foreach (Transform quad in Quads) {
					if (IsEntityEnabled(quad))
						Animate(quad, MemoryGenericAni_Idle, 2f);
				}
				yield return null;
			}
		}
		
		// Leave them uncovered for a while
		timeout = LevelTime + MemoryWaitTimeAfterFlop;
		while (LevelTime < timeout) {
			foreach (Transform quad in Quads) {
				if (IsEntityEnabled(quad)) {
					Animate(quad, MemoryGenericAni_Idle);
				}
			}
			yield return null;
		}
		
		// Hide all
		DisableEntity(RayOfRelease);
		for (int i = 0; i < L; i++) {
			Transform quadObj = Quads[memoryIndex[i]];
			EndAnimations(quadObj);
			Animate(quadObj, MemoryGenericAni_Despawn);
		}
		
		// Wait for all despawned
		timeout = LevelTime + 1.0f;
		while (LevelTime < timeout) {
			yield return null;
		}
		
		// Remove former graves
		for (int i = 0; i < L; i++) {
			DisableEntity(Quads[memoryIndex[i]]);
		}
		
		// Enable GUI status display
		PrintScore(Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32f, Screen.height / 2f, PlatformSurfaceRadius)), (new string[] { Localized.Get(ResItem.MemorySelect1), Localized.Get(ResItem.MemorySelect2), Localized.Get(ResItem.MemorySelect3), Localized.Get(ResItem.MemorySelect4) })[UnityEngine.Random.Range(0, 4)], 20f, Color.white);
		
		// Reset memory state
		memoryFirst = -1;
		// From here on kicks can uncover graves.
		memoryChanging = false;
		
		int remaining;
		do {
			
			// Display all current states and clear all that ran out
			remaining = 0;
			// The decal pulses with |sin(2t)|, a period of about 1.57 s. It peaks at 0.1 with no
			// open series and 0.5 with one, and changes by at most 1 per second.
			decalSize = Mathf.MoveTowards(decalSize, Mathf.Abs(Mathf.Sin(LevelTime * 2f)) * (memoryFirst == -1 ? 0.1f : 0.5f), LevelDeltaTime);
			for (int i = 0; i < L; i++) {
				if (memoryState[i] == MemoryFieldState.Covered) {
					remaining++;
					
					// The covered grave within reach is marked as the quest item; the others get a
					// plain spot.
					if (GetSpotNearby() == GraveSpawnPoints[i]) {
						MarkAsQuestItem(Quads[memoryIndex[i]].localPosition, true, 1.5f, decalSize);
					} else {
						MarkSpot(Quads[memoryIndex[i]].localPosition, true, 1.5f, decalSize);
					}
				}
				
				if (memoryState[i] == MemoryFieldState.Covering || memoryState[i] == MemoryFieldState.CoveringDead) {
					
					MarkAsDangerous(Quads[memoryIndex[i]].localPosition, true, 1.5f, decalSize);
					
					if (memoryDiscoveryTimeouts[i] < LevelTime && !charDead) { // Suppress despawning while dying character
						
						Transform quad = Quads[memoryIndex[i]];
						
						if (!RegisterDisposal(quad, 1f)) { // if not scanned due to flicking, despawn
							
							// Despawn
							if (memoryState[i] != MemoryFieldState.CoveringDead) {
								Animate(quad, MemoryGenericAni_Despawn);
							}
							
						} else {
							
							// Restored
							memoryState[i] = MemoryFieldState.Covered;
						}
					}
				}
			}
			
			// Manage ray of release
			if (memoryFirst == -1) {
				if (IsEntityEnabled(RayOfRelease)) {
					DisableEntity(RayOfRelease);
				}
			} else {
				if (!IsEntityEnabled(RayOfRelease)) {
					// The ray is placed only when switched on, so it stays on the first tile of
					// the open series.
					RayOfRelease.localPosition = Quads[memoryFirst].localPosition;
					EnableEntity(RayOfRelease);
				}
			}
			
			// Manage walk animations
			for (int i = 0; i < L; i++) {
				if (memoryState[i] == MemoryFieldState.Uncovered || memoryState[i] == MemoryFieldState.Done) {
					Animate(Quads[memoryIndex[i]], MemoryGenericAni_Idle);
				}
			}
			yield return null;
			
		} while (remaining > 0);
		
		DisableEntity(RayOfRelease);
		memoryFirst = -1;
	}
	
	/// <summary>
	/// See <see cref="BonusLevelControlBase.EndGame" />.
	/// </summary>
	protected override void EndGame() {
		
		// Uncover all and abort
		for (int i = 0, cnt = memoryState.Length; i < cnt; i++) {
			// On game end every grave still covered is revealed.
			if (memoryState[i] == MemoryFieldState.Covered) {
				
				Transform quadObj = Quads[memoryIndex[i]];
				Vector3 pos = GraveSpawnPoints[i].localPosition;
				pos.y = GetPlatformSurface(pos);
				quadObj.localPosition = pos;
				EnableEntity(quadObj);
				EndAnimations(quadObj);
				Animate(quadObj, MemoryGenericAni_Spawn);
				
				memoryState[i] = MemoryFieldState.Uncovered;
			}
		}
		
		base.EndGame();
	}

	#endregion // Memory
	
	#region Interface
	
	/// <summary>
	/// See <see cref="LevelControlBase.LevelCustomEntities" />.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEntities {
		get {
			foreach (Transform quad in Quads) { yield return quad; }
		}
	}
	
	/// <summary>
	/// See <see cref="LevelControlBase.LevelCustomEnemyEntities" />.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEnemyEntities {
		get { return GraveSpawnPoints; }
	}
	
	/// <summary>
	/// See <see cref="ControlBase.ReviveCharacter" />.
	/// </summary>
	public override void ReviveCharacter() {
		// Only a dead character can be revived.
		if (!charDead) {
			return;
		}
		
		base.ReviveCharacter();
	}
	
	/// <summary>
	/// See <see cref="BonusLevelControlBase.CharacterSpawnPoint" />.
	/// </summary>
	protected override Vector3 CharacterSpawnPoint {
		// The character starts at the tree, inside the elevation radius.
		get { return Tree.localPosition; }
	}

	#endregion // Interface

	#endregion // Methods

}
