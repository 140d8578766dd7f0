/*
 * Runs the underwater level on top of LevelControlBase. Awake sets the level, character and camera
 * values and sizes the per-creature state arrays from the scene pools. UpdateAllNPCs then steps
 * every creature group, the pulsing whirl, the fish swarm, the lantern-fish event and the five
 * sponges in a fixed order. The lantern-fish event starts at random and runs as an iterator
 * advanced one frame at a time; InLanternMode switches many behaviours: predators leave, seahorses
 * are drawn to the lantern fish and the fog thickens. The whirl lift from GetWhirlForce moves the
 * character and floating bonuses, and bubbling seahorses refill the character's air.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Index i in sponges, spongeMats, spongeBubbles, spongeBubbles2, spongeActivity, SfxSpongeTones
/// and LanternColors refers to the same sponge, A through E, so a lantern color slot is also a
/// sponge index.
/// </summary>
public sealed class SeabedLevelControl : LevelControlBase
{
	/// <summary>
	/// Peak whirl height. UpdateWhirl scales it by a clamped sine, and GetWhirlForce divides by it
	/// to size the applied radius.
	/// </summary>
	private const float WhirlMaxHeight = 7;

	/// <summary>
	/// Lower bound on the whirl's sine factor. In the negative half of each pulse whirlHeight rests
	/// at 7 × 0.01 = 0.07 instead of zero. Seahorses also use it as a tiny random jitter when
	/// following each other.
	/// </summary>
	private const float WhirlMinAmount = 0.01f;

	/// <summary>
	/// Height above which the whirl emitters run. Also the sphere radius for bonus spawns and the
	/// inner radius for seahorse targets.
	/// </summary>
	private const float WhirlRadius = 0.1f;

	/// <summary>
	/// Fraction of the platform radius the whirl covers at full height. Also sets the collapse rate
	/// of whirlHeight during the event (0.4 × 5 = 2 units per second) and the character's spawn
	/// radius.
	/// </summary>
	private const float WhirlUpperRange = 0.4f;

	/// <summary>
	/// Upward whirl push per second, multiplied by EntityFallPerSec in GetWhirlForce.
	/// </summary>
	private const float WhirlVerticalStrengthPerSec = 5;

	/// <summary>
	/// Sideways whirl push per second. GetWhirlForce multiplies it by EntityFallPerSec and by the
	/// height-dependent funnel radius.
	/// </summary>
	private const float WhirlLateralStrengthPerSec = 2.5f;

	private const float GravityConst = 5;

	private const float GravityHigh = 1;

	private const float GravityLow = -1;

	private const float CameraTrackTime = 0.5f;

	/// <summary>
	/// Max radius where sponges can be reached.
	/// </summary>
	private const float ElevationsRadius = 0.9f;

	/// <summary>
	/// Max height where sponges will be reached.
	/// </summary>
	private const float ElevationsHeight = 0.7f;

	/// <summary>
	/// Colors of sponges and lantern.
	/// </summary>
	private static readonly Color[] LanternColors = new Color[]
	{
		new Color(255 / 255f,  28 / 255f, 105 / 255f, 1), // RED
		new Color(255 / 255f, 237 / 255f,  63 / 255f, 1), // YELLOW
		new Color(  0 / 255f, 149 / 255f, 255 / 255f, 1), // BLUE
		new Color( 83 / 255f, 255 / 255f,  45 / 255f, 1), // GREEN
		new Color(203 / 255f, 215 / 255f, 218 / 255f, 1), // WHITE
	};

	/// <summary>
	/// Pools of pre-placed creatures. Awake sizes each pool's private state arrays from its length,
	/// so index i of a pool owns slot i of those arrays.
	/// </summary>
	public Transform[] SeaHorses;
	public Transform[] Shells;
	public Transform[] BlowFish;
	public Transform[] Piranhas;
	public Transform[] SwordFish;
	public Transform[] JellyFish;
	public Transform Shark;
	public Transform LanternFish;
	public Transform Lantern;
	public Transform LanternAnchor;
	/// <summary>
	/// Sponges also act as raised ground in UpdateCharacter_HandleAlignment and as kick targets in
	/// UpdateCharacter_StartKick.
	/// </summary>
	public Transform SpongeA;
	public Transform SpongeB;
	public Transform SpongeC;
	public Transform SpongeD;
	public Transform SpongeE;
	public Transform EnvSwarm;
	public Transform LightBeam;
	public Transform GrassCollection;
	/// <summary>
	/// A single emitter shared by all seahorses. UpdateSeaHorses moves it to whichever seahorse is
	/// bubbling.
	/// </summary>
	public ParticleEmitter SeaHorseBubbles;
	public ParticleEmitter Whirl;
	public ParticleEmitter Whirl2;
	public ParticleEmitter SpongeABubbles;
	public ParticleEmitter SpongeABubbles2;
	public ParticleEmitter SpongeBBubbles;
	public ParticleEmitter SpongeBBubbles2;
	public ParticleEmitter SpongeCBubbles;
	public ParticleEmitter SpongeCBubbles2;
	public ParticleEmitter SpongeDBubbles;
	public ParticleEmitter SpongeDBubbles2;
	public ParticleEmitter SpongeEBubbles;
	public ParticleEmitter SpongeEBubbles2;
	public Light EnvironmentLight;
	public Material EnvironmentMat;
	public Material LanternMat;
	public Material SpongeAMat;
	public Material SpongeBMat;
	public Material SpongeCMat;
	public Material SpongeDMat;
	public Material SpongeEMat;
	/// <summary>
	/// Kick button shown during the lantern event; if it is unset, the cached normal button stays.
	/// </summary>
	public Texture2D HudKickButtonEvent;
	/// <summary>
	/// Tutorial shown on the first lantern event only, by pausing the game with it; a player flag
	/// records that it was shown.
	/// </summary>
	public GUIMessageBase GuiMessageEventTutorial;

	/// <summary>
	/// Caps on how many pool entries may become active. A negative value uses the whole pool; for
	/// seahorses any value of 0 or below does.
	/// </summary>
	private int MaxSeaHorses = -1;
	private int MaxShells = -1;
	private int MaxBlowFish = -1;
	private int MaxPiranhas = -1;
	private int MaxSwordFish = -1;
	private int MaxJellyFish = -1;

	/// <summary>
	/// Spawn times handed to CheckRandomEvent for each creature kind.
	/// </summary>
	private float SpawnTimeShell = 15f;
	private float SpawnTimeBlowFish = 10f;
	private float SpawnTimePiranha = 25f;
	private float SpawnTimeSwordFish = 40f;
	private float SpawnTimeJellyFish = 40f;
	private float SpawnTimeLanternFish = 120f;

	/// <summary>
	/// Angular speed of the whirl's sine. One full pulse lasts 2π / 1.5 ≈ 4.19 seconds, and
	/// whirlHeight is above its resting value only in the positive half.
	/// </summary>
	private float WhirlPulseFrequency = 1.5f;

	/// <summary>
	/// Length of the lantern event's main loop in seconds. The loop ends sooner if the character
	/// dies or no seahorse is left.
	/// </summary>
	private float LanternFishTime = 80f;
	/// <summary>
	/// Random range for how long a lantern phase lasts before the next color switch; the switch
	/// only happens while attraction is below 0.5.
	/// </summary>
	private float LanternPhaseMin = 8f;
	private float LanternPhaseMax = 15f;
	/// <summary>
	/// Rate at which lanternAttraction climbs toward 1 while the lantern fish hovers. At 1 per
	/// second it crosses 0.5 after half a second unless a sponge pulls it down.
	/// </summary>
	private float LanternAttractionPerSec = 1f;

	/// <summary>
	/// Seconds a kicked sponge stays active and bubbling.
	/// </summary>
	private float SpongeActivity = 0.5f;
	/// <summary>
	/// Rate at which an active sponge matching lanternColorSlot lowers lanternAttraction. At 2 per
	/// second against the rise of 1 it gives a net drop of 1 per second.
	/// </summary>
	private float SpongeAttractionPerSec = 2f;

	/// <summary>
	/// Air refilled per second near a bubbling seahorse. Refilling from empty to full takes 12
	/// seconds, against the loss of 1/60 per second set in Awake.
	/// </summary>
	private float CharacterAirSupplyPerSecond = 1f / 12f;
	private float CharacterAirSupplyRange = 1.5f;
	/// <summary>
	/// UpdateSeaHorses starts a timed event of interval + time = 20 seconds with these values and
	/// bubbles only while that event reports InInterval.
	/// </summary>
	private float SeahorseBubblingInterval = 5f;
	private float SeahorseBubblingTime = 15f;

	private float PiranhaSpeedFactor = 2;
	private float PiranhaTargetWaitTime = 3;

	private float LanternFishHuntSpeedFactor = 1.8f;

	private float BlowFishSpeedFactor = 1.8f;

	private float ShellSpeedFactor = 1.8f;

	private float SwordFishPathTime = 5;
	private float SwordFishWaitTime = 3;

	/// <summary>
	/// Multipliers on the seahorse base speed of 1.6 units per second: escaping 3.2, trance 0.8,
	/// bubbling 0.16.
	/// </summary>
	private float SeaHorseSpeedFactor = 1f;
	private float SeaHorseEscapingSpeedFactor = 2f;
	private float SeaHorseTranceSpeedFactor = 0.5f;
	private float SeaHorseBubblingSpeedFactor = 0.1f;

	private static readonly Vector3 SeahorseBubbleOffset = new Vector3(0f, 0.6f, 0.4f); // Unrotated local offset of bubbles.

	private static readonly AnimationDefinition SeaHorseAniSwim = new AnimationDefinition("seepferdchen_walk", 10, 2, 0.5f);
	private static readonly AnimationDefinition SeaHorseAniBubble = new AnimationDefinition("seepferdchen_bubblespawn", 30, 3, 2f, false, "seahorse_bubble", SfxFlags.Loop);
	private static readonly AnimationDefinition SeaHorseAniDied = new AnimationDefinition("seepferdchen_defeat", 1, 9, 1, true);
	private static readonly AnimationDefinition BlowFishAniSwim = new AnimationDefinition("crab_walk", 10, 2);
	private static readonly AnimationDefinition BlowFishAniKick = new AnimationDefinition("crab_bubble_smash", 40, 4);
	private static readonly AnimationDefinition BlowFishAniDie = new AnimationDefinition("crab_jump_down", 100, 9, 1, true);
	private static readonly AnimationDefinition PiranhaAniIdle = new AnimationDefinition("wildfish_swim", 10, 1);
	private static readonly AnimationDefinition PiranhaAniRun = new AnimationDefinition("wildfish_charge", 10, 2);
	private static readonly AnimationDefinition PiranhaAniStop = new AnimationDefinition("wildfish_swim_idle_aka_stop", 10, 2);
	private static readonly AnimationDefinition PiranhaAniKick = new AnimationDefinition("wildfish_bite", 30, 3, 1, false, "piranha_bite");
	private static readonly AnimationDefinition PiranhaAniFall = new AnimationDefinition("wildfish_defeated", 100, 9, 1, true);
	private static readonly AnimationDefinition SwordFishAniMove = new AnimationDefinition("swordfish_charge", 10, 1, 1, false, "swordfish_charge");
	private static readonly AnimationDefinition SwordFishAniMove2 = new AnimationDefinition("swordfish_charge", 10, 1);
	private static readonly AnimationDefinition ShellAniSwim = new AnimationDefinition("muschel_walk", 10, 2);
	private static readonly AnimationDefinition ShellAniEat = new AnimationDefinition("muschel_starchew", 30, 3);
	private static readonly AnimationDefinition ShellAniShut = new AnimationDefinition("muschel_bibber", 1, 4, 1, false, "shell_shiver", SfxFlags.Loop | SfxFlags.StopWithAnimation);
	private static readonly AnimationDefinition LanternFishAniWait = new AnimationDefinition("angelfisch_event_idle", 10, 1);
	private static readonly AnimationDefinition LanternFishAniSwim = new AnimationDefinition("angelfisch_walk", 10, 1);
	private static readonly AnimationDefinition LanternFishAniSwitch = new AnimationDefinition("angelfisch_event_lightswitch", 26, 4, 1, true, "lanternfish_switch");
	private static readonly AnimationDefinition LanternFishAniOpen = new AnimationDefinition("angelfisch_event_mouthopen", 30, 3, 1, true);
	private static readonly AnimationDefinition LanternFishAniBite = new AnimationDefinition("angelfisch_star_bite", 35, 3, 1, true, "lanternfish_bite", SfxFlags.Loop | SfxFlags.RandomPitch);
	private static readonly AnimationDefinition LanternFishAniLaugh = new AnimationDefinition("angelfisch_walk", 40, 4, 1, false, "lanternfish_laugh");
	private static readonly AnimationDefinition SharkAniSwim = new AnimationDefinition("sharky_swim", 10, 1);
	private static readonly AnimationDefinition SharkAniAttack = new AnimationDefinition("sharky_charge", 20, 2);
	private static readonly AnimationDefinition SharkAniBite = new AnimationDefinition("sharky_bite", 30, 3);
	private static readonly AnimationDefinition JellyFishAniSwim = new AnimationDefinition("jellyfish_swim", 10, 1);
	private static readonly AnimationDefinition JellyFishAniDie = new AnimationDefinition("jellyfish_die", 100, 9, 1, true);

	/// <summary>
	/// Normal kick button, cached in Awake so that leaving lantern mode can restore it after the
	/// event button replaced it.
	/// </summary>
	private Texture2D hudKickButton;
	/// <summary>
	/// Current top of the whirl. UpdateWhirl writes it once per frame; GetWhirlForce, CanSpawnBonus
	/// and the gizmos read it.
	/// </summary>
	private float whirlHeight;
	/// <summary>
	/// Energy loss rate saved while the event sets CharacterEnergyLossPerSec to zero; it is written
	/// back when the event ends.
	/// </summary>
	private float characterEnergyLossPerSec;
	/// <summary>
	/// State of each seahorse: -1 eaten or knocked out for good, 0 not yet activated, 1 roaming or
	/// following, 2 fleeing from a nearby creature. HaveHorses is true while any entry is not -1.
	/// </summary>
	private int[] seaHorseStates;
	private Vector3[] seaHorseTargets;
	/// <summary>
	/// Index of the seahorse chosen for the current bubble cycle. It advances round-robin past
	/// entries that are -1.
	/// </summary>
	private int seaHorseCurrentlyBubbling;
	private Vector3[] blowFishTargets;
	private Vector3[] blowFishSpeeds;
	private float[] blowFishTargetLeaveTimes;
	private Vector3[] piranhaSpeeds;
	private Vector3[] swordFishFrom;
	private Vector3[] swordFishTo;
	private Vector3[] swordFishSpeed;
	private Vector3[] shellSpeeds;
	private Vector3[] shellTargets;
	private Vector3 sharkSpeed;
	private Vector3[] jellyFishTargets;
	/// <summary>
	/// The running lantern event. It is non-null exactly while InLanternMode is true, and
	/// UpdateLanternFish steps it once per frame.
	/// </summary>
	private IEnumerator lanternFish;
	/// <summary>
	/// Index into LanternColors and sponges of the lantern's current color. It is -1 before the
	/// first switch, so no sponge matches then.
	/// </summary>
	private int lanternColorSlot;
	/// <summary>
	/// Ranges from 0 to 1. Above 0.5 the lantern fish bites nearby seahorses and seahorses swim to
	/// it at trance speed.
	/// </summary>
	private float lanternAttraction;
	private AudioClip[] MusicLanternFish;
	private AudioClip[] SfxLanternFishEnrage;
	private float[] spongeActivity;
	private Transform[] sponges;
	private Material[] spongeMats;
	private ParticleEmitter[] spongeBubbles, spongeBubbles2;
	private AudioClip[][] SfxSpongeTones;
	private AudioClip[] SfxSpongeActive;
	private Vector3[] swarmFishSpeed;
	/// <summary>
	/// Drifting value that UpdateSwarm moves toward a fresh random number each frame to vary swarm
	/// strength.
	/// </summary>
	private float swarmTightness;

	protected override void Awake()
	{
		// Returns early once initialized is set, so the arrays, tints and the camera-facing list
		// below are set up only once.
		if (initialized) return;

		// cache custom HUD kick button
		hudKickButton = HudKickButton;

		// level attributes
		SpawnTimeStar = SpawnTimeClock = 1.5f;
		// Platform radius used throughout. Edge pull, the shark circle, the swarm path, and spawn
		// and patrol positions all scale from 7.85.
		PlatformSurfaceRadius = 7.85f;
		CameraExtraDistance = 5f;
		CameraLookAtOffset = Vector3.zero;
		EntityFallPerSec = 5f;
		BonusMustFallToPlatform = false;

		// character attributes
		CharacterEssentialsActivated = true;
		CharacterEssentialsDiesWithout = true;
		CharacterEssentialsRenewedAtRevival = false;
		CharacterEssentialLossPerSecond = 1f / 60f;
		CharacterEssentialSupplyPerItem = 1f;
		CharacterFallTimeout = 0f;
		CharacterMass = 0f;
		CharAniIdle1 = CharAniIdle2 = new AnimationDefinition("bee_underwater_idle", 10, 1);
		// One swim animation serves every walking, running and falling state of the character.
		CharAniWalkSlow = CharAniWalkLoaded = CharAniWalk = CharAniRun = CharAniFallAlmost = CharAniFall = new AnimationDefinition("bee_underwater_walk", 10, 2, 1, false, null, SfxFlags.Loop | SfxFlags.StopWithAnimation);
		CharAniDaze = new AnimationDefinition("bee_underwater_dazed", 10, 4);
		CharAniHit = new AnimationDefinition("bee_underwater_impact", 40, 4, 1, true, "actor_impact", SfxFlags.RandomPitch);
		CharAniDie = new AnimationDefinition("bee_underwater_defeated", 101, 9, 1, true, "actor_impact", SfxFlags.RandomPitch);
		CharAniRoll = null;
		CharAniAchievement = new AnimationDefinition("bee_underwater_achievement", 1000, 10, 1, true);
		CharAnisKick = new KickComboDefinition[]
		{
			new KickComboDefinition(new AnimationDefinition("bee_underwater_kick", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation), 0.5f),
		};

		// weapon states
		WeaponAlwaysVisible = true;
		WeaponIsHeavy = false;

		// hawk settings
		HawkAniMove = SwordFishAniMove;
		// Swordfish reuse the base hawk behaviour. Only the first move clip carries a sound; every
		// other hawk state uses the silent copy.
		HawkAniTurn = HawkAniKick = HawkAniDieAtPlace = HawkAniFallDown = SwordFishAniMove2;

		// init default event states
		seaHorseStates = new int[SeaHorses.Length];
		// New arrays are already zeroed, so every seahorse starts in state 0 (not yet activated)
		// with a zero target.
		seaHorseStates.Initialize();
		seaHorseTargets = new Vector3[SeaHorses.Length];
		seaHorseTargets.Initialize();

		// init seahorse bubble activity
		if (SeaHorseBubbles) SeaHorseBubbles.emit = false;
		seaHorseCurrentlyBubbling = 0;

		blowFishTargets = new Vector3[BlowFish.Length];
		blowFishTargets.Initialize();
		blowFishSpeeds = new Vector3[BlowFish.Length];
		blowFishSpeeds.Initialize();
		blowFishTargetLeaveTimes = new float[BlowFish.Length];
		blowFishTargetLeaveTimes.Initialize();

		piranhaSpeeds = new Vector3[Piranhas.Length];
		piranhaSpeeds.Initialize();

		swordFishFrom = new Vector3[SwordFish.Length];
		swordFishFrom.Initialize();
		swordFishTo = new Vector3[SwordFish.Length];
		swordFishTo.Initialize();
		swordFishSpeed = new Vector3[SwordFish.Length];
		swordFishSpeed.Initialize();

		shellSpeeds = new Vector3[Shells.Length];
		shellSpeeds.Initialize();
		shellTargets = new Vector3[Shells.Length];
		shellTargets.Initialize();

		sharkSpeed = Vector3.zero;

		jellyFishTargets = new Vector3[JellyFish.Length];
		jellyFishTargets.Initialize();

		// load event sounds
		lanternColorSlot = -1;
		lanternAttraction = 0;
		// LoadAudio returns a set of clips for this level. The enrage clips play at the start of
		// each hunt phase.
		MusicLanternFish = AnimationDefinition.LoadAudio("music_event", Level, "background music for lantern-fish event");
		SfxLanternFishEnrage = AnimationDefinition.LoadAudio("lanternfish_enrage", Level, "lantern-fish attacking");

		// init sponges
		sponges = new Transform[] { SpongeA, SpongeB, SpongeC, SpongeD, SpongeE };
	
		// init sponge mats and colors
		spongeMats = new Material[] { SpongeAMat, SpongeBMat, SpongeCMat, SpongeDMat, SpongeEMat };
		// Tints sponge i's material with LanternColors[i], which ties each sponge to one lantern
		// color slot.
		for (int i = 0; i < 5; ++i) 
		{
			spongeMats[i].color = LanternColors[i];
		}

		// init sponge emitters
		spongeBubbles = new ParticleEmitter[] { SpongeABubbles, SpongeBBubbles, SpongeCBubbles, SpongeDBubbles, SpongeEBubbles };
		spongeBubbles2 = new ParticleEmitter[] { SpongeABubbles2, SpongeBBubbles2, SpongeCBubbles2, SpongeDBubbles2, SpongeEBubbles2 };
		// Activity end times per sponge. A sponge bubbles while its value is later than LevelTime,
		// so zero means inactive.
		spongeActivity = new float[5];
		spongeActivity.Initialize();

		// load sponge sounds
		SfxSpongeActive = AnimationDefinition.LoadAudio("sponge", Level, "sponge activity");
		// Both emitters of each sponge start switched off and take their sponge's color as tint.
		if (SpongeABubbles) { SpongeABubbles.emit = false; SpongeABubbles.renderer.material.SetColor("_TintColor", LanternColors[0]); }
		if (SpongeABubbles2) { SpongeABubbles2.emit = false; SpongeABubbles2.renderer.material.SetColor("_TintColor", LanternColors[0]); }
		if (SpongeBBubbles) { SpongeBBubbles.emit = false; SpongeBBubbles.renderer.material.SetColor("_TintColor", LanternColors[1]); }
		if (SpongeBBubbles2) { SpongeBBubbles2.emit = false; SpongeBBubbles2.renderer.material.SetColor("_TintColor", LanternColors[1]); }
		if (SpongeCBubbles) { SpongeCBubbles.emit = false; SpongeCBubbles.renderer.material.SetColor("_TintColor", LanternColors[2]); }
		if (SpongeCBubbles2) { SpongeCBubbles2.emit = false; SpongeCBubbles2.renderer.material.SetColor("_TintColor", LanternColors[2]); }
		if (SpongeDBubbles) { SpongeDBubbles.emit = false; SpongeDBubbles.renderer.material.SetColor("_TintColor", LanternColors[3]); }
		if (SpongeDBubbles2) { SpongeDBubbles2.emit = false; SpongeDBubbles2.renderer.material.SetColor("_TintColor", LanternColors[3]); }
		if (SpongeEBubbles) { SpongeEBubbles.emit = false; SpongeEBubbles.renderer.material.SetColor("_TintColor", LanternColors[4]); }
		if (SpongeEBubbles2) { SpongeEBubbles2.emit = false; SpongeEBubbles2.renderer.material.SetColor("_TintColor", LanternColors[4]); }

		// whirl pulse
		if (Whirl) Whirl.emit = false;
		if (Whirl2) Whirl2.emit = false;

		// sponge sounds
		SfxSpongeTones = new AudioClip[][] { 
			AnimationDefinition.LoadAudio("sponge", Level, "sponge a tone"), AnimationDefinition.LoadAudio("sponge", Level, "sponge b tone"), AnimationDefinition.LoadAudio("sponge", Level, "sponge c tone"), 
			AnimationDefinition.LoadAudio("sponge", Level, "sponge d tone"), AnimationDefinition.LoadAudio("sponge", Level, "sponge e tone")
		};
		
		// init swarm stuff
		swarmFishSpeed = new Vector3[EnvSwarm.childCount];
		swarmFishSpeed.Initialize();
		swarmTightness = 1f;

		// add the grass children individually to the camera facing entities
		var cameraFacing = new List<Transform>(CameraFacing);
		// Each grass child is appended to the base class's camera-facing list one by one; this
		// happens before base.Awake runs.
		for (int i = 0, iEnd = GrassCollection.childCount; i < iEnd; ++i)
			cameraFacing.Add(GrassCollection.GetChild(i));
		CameraFacing = cameraFacing.ToArray();

		// base call
		base.Awake();
	}

	/// <summary>
	/// Resets the shared lantern tint, which the event turns red, black and sponge-colored, before
	/// the base cleanup.
	/// </summary>
	protected override void OnDisable()
	{
		// make sure the lantern is not colored randomly, cause it's a prefab
		LanternMat.SetColor("_TintColor", Color.white);
		base.OnDisable();
	}

	public override Level Level { get { return global::Level.Seabed; } }
	/// <summary>
	/// Event music plays only while the event runs and the character is alive; otherwise the base
	/// track plays.
	/// </summary>
	protected override AudioClip[] CurrentMusic { get { return InLanternMode && !charDead ? MusicLanternFish : base.CurrentMusic; } }
	/// <summary>
	/// Setting true starts the event only if the character is alive and a seahorse remains;
	/// otherwise the value stays false. Setting false tears the event down. Setting the current
	/// value again returns at once.
	/// </summary>
	public bool InLanternMode { get { return lanternFish != null; } 
		internal set 
		{
			if (value == InLanternMode) return;

			if (value)
			{
				if (!charDead && HaveHorses)
				{
					// enable lantern fish
					EnableEntity(LanternFish);

					// enable lantern
					EnableEntity(Lantern);
					// Creates the iterator without running it. Its first step happens in the
					// following UpdateLanternFish call.
					lanternFish = UpdateLanternFish_Coroutine();
					// Energy does not drain during the event; the saved rate comes back when the
					// event ends.
					characterEnergyLossPerSec = CharacterEnergyLossPerSec;
					CharacterEnergyLossPerSec = 0f;

					// replace kick button
					HudKickButton = HudKickButtonEvent ? HudKickButtonEvent : hudKickButton;

					// play tutorial
					if (GuiMessageEventTutorial && !player.GetFlag(GameFlags.Seabed_EventTutorialDisplayed))
					{
						player.SetFlag(GameFlags.Seabed_EventTutorialDisplayed, true);
						Pause(GuiMessageEventTutorial);
					}
				}
			}
			else
			{
				// stop lantern event
				lanternFish = null;
				CharacterEnergyLossPerSec = characterEnergyLossPerSec;

				// hide lantern
				DisableEntity(Lantern);
				DisableEntity(LanternFish);
				HudKickButton = hudKickButton;
			}
		}
	}
	public bool HaveHorses { get { for (int i = 0; i < seaHorseStates.Length; i++) if (seaHorseStates[i] != -1) return true; return false; } }

	/// <summary>
	/// The order matters. Shells run before blowfish because both write the shared Thief animation
	/// fields just before their own behaviour calls. The lantern fish runs before the sponges, so a
	/// sponge's cut to lanternAttraction applies after that frame's rise.
	/// </summary>
	protected override void UpdateAllNPCs()
	{
		UpdateShells();
		UpdateBlowFish();
		UpdatePiranhas();
		UpdateSwordFish();
		UpdateJellyFish();
		UpdateShark();
		UpdateSeaHorses();
		UpdateWhirl();
		UpdateSwarm();
		UpdateLanternFish();
		UpdateSponges();
	}

	/// <summary>
	/// Outside the event the height follows 7 × max(0.01, sin(1.5 t)): at sin = 0.5 it is 3.5, and
	/// in the negative half it rests at 0.07. During the event it shrinks at 2 units per second, so
	/// going from 7 to 0 takes 3.5 seconds. Emitters run only above 0.1, so they stay off at the
	/// resting height.
	/// </summary>
	private void UpdateWhirl()
	{
		// whirl geyser, fade out when looking into lantern
		whirlHeight = InLanternMode ? Mathf.MoveTowards(whirlHeight, 0f, WhirlUpperRange * 5f * LevelDeltaTime) : WhirlMaxHeight * Mathf.Max(WhirlMinAmount, Mathf.Sin(LevelTime * WhirlPulseFrequency));

		// adjust emitters
		if (Whirl) Whirl.emit = whirlHeight > WhirlRadius;
		if (Whirl2) Whirl2.emit = whirlHeight > WhirlRadius;
	}

	/// <summary>
	/// Moves the swarm as a chain. The first child follows a center point, and each later child
	/// aims at a point offset from the child before it, so the fish string out behind a leader.
	/// Strength, between 0.3 and 2.3 from swarmTightness, scales both wiggle and speed. Tightness
	/// keeps drifting even while the swarm entity is disabled.
	/// </summary>
	private void UpdateSwarm()
	{
		// tightness makes swarm coherent
		bool attracted = InLanternMode;
		float t = LevelTime * 0.25f;
		// Tightness moves by at most 1 per second toward a new random target drawn each frame, so
		// it jitters rather than settling.
		swarmTightness = Mathf.MoveTowards(swarmTightness, UnityEngine.Random.value, LevelDeltaTime);
		float strength = attracted ? 1f : (0.3f + swarmTightness * 2f);
		float innerWiggle = 1f * strength;
		float innerSpeed = attracted ? 0.1f : (1f * strength);

		// adjust entity
		if (!IsEntityEnabled(EnvSwarm)) return;
		Transform swarm = EnvSwarm.GetChild(0);
		Vector3 centerDestination;
		if (attracted)
		{
			centerDestination = swarm.localPosition;
			centerDestination.y = 0f;
			// Keeps the leader's horizontal direction but pushes the goal out to 4 × 7.85 = 31.4
			// units at drop height. The chain then drifts there slowly at speed 0.1.
			centerDestination = centerDestination.normalized * PlatformSurfaceRadius * 4f + new Vector3(0f, EntityDropHeight, 0f);
		}
		else
		{
			// A circle of platform radius whose period is 8π ≈ 25 seconds (t is LevelTime / 4). It
			// bobs between 0 and 5 units high with a period of 8π, plus a local wiggle in the
			// leader's frame.
			centerDestination = new Vector3(Mathf.Sin(t) * PlatformSurfaceRadius, Mathf.Abs(Mathf.Sin(t * 0.5f)) * 5f, Mathf.Cos(t) * PlatformSurfaceRadius)
				+ swarm.InverseTransformDirection(new Vector3(Mathf.Sin(t * 3f) * innerWiggle, Mathf.Cos(t * 5f) * innerWiggle, Mathf.Sin(t * 7f) * -innerWiggle));
		}
		for (int i = 0, iEnd = EnvSwarm.childCount; i < iEnd; ++i)
		{
			// individual fish
			Transform fish = EnvSwarm.GetChild(i);
			StandardBehaviour_MoveTowards(fish, centerDestination, ref swarmFishSpeed[i], innerSpeed, false, true, false);

			// new destination
			float itf = (float)(i + 1) / (float)iEnd * PI2;
			// The next child's destination is taken from this child's position after it has moved.
			centerDestination = fish.localPosition + fish.InverseTransformDirection(new Vector3(Mathf.Sin(itf * 3f) * innerWiggle, Mathf.Cos(itf * 5f) * innerWiggle, Mathf.Sin(itf * 7f) * -innerWiggle));
		}
	}

	/// <summary>
	/// Look-at height tracks the character's world height, or zero after death. During the event
	/// light fades to 0.01 at 0.5 per second, decal brightness (2 × intensity + 0.2) drops from 1.2
	/// to 0.22, and fog end moves from 100 toward 50. Leaving the event reverses this, with the
	/// light recovering at 3 per second.
	/// </summary>
	protected override void UpdateCamera()
	{
		CameraLookAtOffset = new Vector3(0f, charDead ? 0f : Character.position.y, 0f);
		CameraMoveSpeed = 10f;
		base.UpdateCamera();

		if (InLanternMode)
		{
			// increase fog
			EnvironmentMat.mainTextureScale = Vector2.MoveTowards(EnvironmentMat.mainTextureScale, new Vector2(1f, 0.6f), 0.3f * LevelDeltaTime);
			float intens = Mathf.MoveTowards(EnvironmentLight.intensity, 0.01f, 0.5f * LevelDeltaTime);
			EnvironmentLight.intensity = intens; intens = 2f * intens + 0.2f;
			for (int i = 0; i < PlatformDecals.Length; ++i) PlatformDecals[i].currentMaterialInstance.SetColor("_Color", new Color(intens, intens, intens, 1f));
			RenderSettings.fogEndDistance = Mathf.MoveTowards(RenderSettings.fogEndDistance, 50f, 20f * LevelDeltaTime);

			// disable light beam
			LightBeam.gameObject.SetActive(false);
			// Pins the lantern to its anchor after the base camera update each frame of the event.
			Lantern.position = LanternAnchor.position;
		}
		else
		{
			// reset fog
			EnvironmentMat.mainTextureScale = Vector2.MoveTowards(EnvironmentMat.mainTextureScale, Vector2.one, 1f * LevelDeltaTime);
			float intens = Mathf.MoveTowards(EnvironmentLight.intensity, 0.5f, 3f * LevelDeltaTime);
			EnvironmentLight.intensity = intens; intens = 2f * intens + 0.2f;
			for (int i = 0; i < PlatformDecals.Length; ++i) PlatformDecals[i].currentMaterialInstance.SetColor("_Color", new Color(intens, intens, intens, 1f));
			RenderSettings.fogEndDistance = Mathf.MoveTowards(RenderSettings.fogEndDistance, 100f, 20f * LevelDeltaTime);

			// show light beam
			LightBeam.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Bonuses spawn only in the positive half of the whirl pulse, when the height is above the
	/// 0.07 rest value, and only while no event runs.
	/// </summary>
	protected override bool CanSpawnBonus { get { return whirlHeight > 0.07f && !InLanternMode; } }

	/// <summary>
	/// Ignores both radius arguments. Bonuses appear on a sphere of radius 0.1 around the platform
	/// center, inside the whirl.
	/// </summary>
	protected override Vector3 GetBonusSpawnPosition(float radiusFrom, float radiusTo)
	{
		return UnityEngine.Random.onUnitSphere * WhirlRadius;
	}

	/// <summary>
	/// While spawning or collectable, a bonus gets the whirl push divided by 0.3, about 3.3 times
	/// the character's. It also drifts outward horizontally at 0.5 units per second, so it rises
	/// and spreads from the center.
	/// </summary>
	protected override void AnimateBonus(Transform entity, BonusState state, BonusType type, int index)
	{
		switch (state)
		{
			case BonusState.Spawning:
			case BonusState.Collectable: ApplyWhirl(entity, 0.3f); Vector3 lp = entity.localPosition; lp.y = 0f; entity.localPosition += lp.normalized * (0.5f * LevelDeltaTime); break;
		}
		
		base.AnimateBonus(entity, state, type, index);
	}

	/// <summary>
	/// After the base update, the whirl is applied only when it pushes upward. Beyond a flat
	/// distance of 1.5 × 7.85 = 11.775 the character is pulled in by 2.4 units per second. Height
	/// is then capped at EntityDropHeight, so the whirl cannot lift the character above it.
	/// </summary>
	protected override void UpdateCharacter()
	{
		base.UpdateCharacter();

		// in winds whirl?
		Vector3 lp = Character.localPosition;
		var force = GetWhirlForce(lp);
		if (force.y > 0f) lp += force;

		// edge detection
		float oldy = lp.y;
		lp.y = 0f;
		if (lp.sqrMagnitude > PlatformSurfaceRadius * 1.5f * (PlatformSurfaceRadius * 1.5f)) lp = Vector3.ClampMagnitude(lp, lp.magnitude - 2.4f * LevelDeltaTime);

		// finalize
		lp.y = Mathf.Min(EntityDropHeight, oldy);
		Character.localPosition = lp;
	}

	/// <summary>
	/// Kicking within 1.5 units of a sponge activates it for 0.5 seconds and plays its tone; every
	/// sponge in range responds. During the event, the sponge whose index equals lanternColorSlot
	/// is correct and grants an energy item only while energy is below 60. Returns true whatever
	/// the base call returned.
	/// </summary>
	protected override bool UpdateCharacter_StartKick()
	{
		// base call
		base.UpdateCharacter_StartKick();

		// check if we hit a sponge
		for (int i = 0; i < 5; i++)
		{
			Transform sponge = sponges[i];
			if ((Character.localPosition - sponge.localPosition).magnitude < 1.5f)
			{
				spongeActivity[i] = LevelTime + SpongeActivity;
				PlaySound(SfxSpongeTones[i]);
				if (InLanternMode)
				{
					// give energy gain bonus and print score
					if (lanternColorSlot == i)
					{
						if (charEnergy < 60f) GainEnergy(CharacterEnergyClock, sponge);
						PrintScore(Character.position, Localized.Get(ResItem.Correct), 10, Color.white);
					}
					else
					{
						PrintScore(Character.position, Localized.Get(ResItem.Wrong), 10, Color.white);
					}
				}
				else
				{
					PrintScore(sponge.position, Localized.Get(ResItem.Later), 5, Color.white);
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Seahorse hits are ignored during the event. Otherwise, kicking a seahorse stops the shared
	/// bubble emitter and prints a score before the base handling. Sponges never reach the base hit
	/// handling; their response lives in UpdateCharacter_StartKick.
	/// </summary>
	protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
	{
		// don't handle seahorses during lantern event
		if (Array.IndexOf(SeaHorses, hit) != -1)
		{
			if (InLanternMode) return;
			SeaHorseBubbles.emit = false;
			PrintScore(hit.position, Localized.Get(ResItem.HitSeaHorse), 25, Color.white);
		}

		// sponges are never handled as hits
		if (hit != SpongeA && hit != SpongeB && hit != SpongeC && hit != SpongeD && hit != SpongeE) base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
	}

	/// <summary>
	/// The incoming printScore value is replaced by a test of charLastHit, so the base print is
	/// suppressed when the last hit was a sponge or a seahorse.
	/// </summary>
	protected override void UpdateCharacter_EndKick(bool printScore)
	{
		// print score unless the last hit was a sponge or a seahorse
		base.UpdateCharacter_EndKick(charLastHit != SpongeA && charLastHit != SpongeB && charLastHit != SpongeC && charLastHit != SpongeD && charLastHit != SpongeE && Array.IndexOf(SeaHorses, charLastHit) == -1);
	}

	/// <summary>
	/// Applies platform physics first. An unsupported character is only stopped from sinking more
	/// than 0.75 below the fall-off depth: it is raised back toward that depth at fall speed. A
	/// supported character is lifted by small mounds of radius 0.9 and height 0.7 at the center and
	/// under each sponge.
	/// </summary>
	protected override void UpdateCharacter_HandleAlignment(bool clamp)
	{
		charFalling = !ApplyPlatformPhysics(Character, 0f, InLanternMode);

		// falling down?
		Vector3 lp; float dist, elevationOffset = 0f;
		// The || chain stops at the first mound within 0.9 units, and dist and elevationOffset
		// keep the values that term wrote; the center uses offset 0. Height is offset + (1 −
		// dist²) × 0.7, so at dist 0.5 it is 0.525 above the sponge's base. Taking the max with
		// the current height means a mound only ever lifts.
		lp = Character.localPosition; float h = lp.y; lp.y = 0f;
		if (charFalling)
		{
			// falling below water line?
			if (h < -PlatformSurfaceFalloffHeight - 0.75f) h = Mathf.MoveTowards(h, -PlatformSurfaceFalloffHeight, EntityFallPerSec * LevelDeltaTime);

			// set character
			lp.y = h; Character.localPosition = lp;
		}

		// check sponges
		else if ((dist = lp.magnitude) < ElevationsRadius
				|| (dist = (lp - (SpongeA.localPosition - new Vector3(0f, elevationOffset = SpongeA.localPosition.y, 0f))).magnitude) < ElevationsRadius
				|| (dist = (lp - (SpongeB.localPosition - new Vector3(0f, elevationOffset = SpongeB.localPosition.y, 0f))).magnitude) < ElevationsRadius
				|| (dist = (lp - (SpongeC.localPosition - new Vector3(0f, elevationOffset = SpongeC.localPosition.y, 0f))).magnitude) < ElevationsRadius
				|| (dist = (lp - (SpongeD.localPosition - new Vector3(0f, elevationOffset = SpongeD.localPosition.y, 0f))).magnitude) < ElevationsRadius
				|| (dist = (lp - (SpongeE.localPosition - new Vector3(0f, elevationOffset = SpongeE.localPosition.y, 0f))).magnitude) < ElevationsRadius)
		{
			// handle downwards only
			lp.y = Mathf.Max(Character.localPosition.y, elevationOffset + (1f - Mathf.Clamp01(dist * dist)) * ElevationsHeight);
			Character.localPosition = lp;
		}
	}

	/// <summary>
	/// Advances the shared bubble cycle, then updates each seahorse: activation, fleeing,
	/// following, moving, turning and air supply. Only seaHorseCurrentlyBubbling can bubble, and
	/// only during the InInterval part of the cycle.
	/// </summary>
	private void UpdateSeaHorses()
	{
		// settings
		float normalSpeed = 1.6f * SeaHorseSpeedFactor;
		float escapingSpeed = normalSpeed * SeaHorseEscapingSpeedFactor;
		float tranceSpeed = normalSpeed * SeaHorseTranceSpeedFactor;
		float bubblingSpeed = normalSpeed * SeaHorseBubblingSpeedFactor;
		// update bubbling state
		bool bubble;
		// When the timed event is not running or has expired, it is restarted and the bubble index
		// moves to the next seahorse not at -1. The loop makes at most one pass, so if every entry
		// is -1 the index ends where it started.
		switch (CheckEntityEvent(Platform, EventCode.SpawnEssential, TimedEventFlags.None, 0f))
		{
			case TimedEventState.NotStarted:
			case TimedEventState.Expired:
			default:
				// start event
				CheckEntityEvent(Platform, EventCode.SpawnEssential, TimedEventFlags.EnterTimeInChainIsNow | TimedEventFlags.QueryMode, SeahorseBubblingInterval + SeahorseBubblingTime, SeahorseBubblingInterval, SeahorseBubblingTime);
 
				// find next seahorse candidate
				for (int s = 0, send = SeaHorses.Length; s < send; s++) { seaHorseCurrentlyBubbling = (seaHorseCurrentlyBubbling + 1) % send; if (seaHorseStates[seaHorseCurrentlyBubbling] != -1) break; }

				// no bubbling now
				SeaHorseBubbles.emit = false;
				bubble = false;
				break;

			case TimedEventState.Started:
			case TimedEventState.BeforeInterval:
			case TimedEventState.AfterInterval:
				// not bubbling now
				SeaHorseBubbles.emit = false;
				bubble = false;
				break;

			case TimedEventState.InInterval:
				// is bubbling
				bubble = true;
				break;

		}

		// check all
		bool lanternMode = InLanternMode;
		// With MaxSeaHorses at -1 the whole pool is handled.
		for (int i = 0, iEnd = MaxSeaHorses > 0 ? Mathf.Min(MaxSeaHorses, SeaHorses.Length) : SeaHorses.Length; i < iEnd; i++)
		{
			Transform seaHorse = SeaHorses[i];

			// activate?
			if (!IsEntityEnabled(seaHorse) && seaHorseStates[i] != -1)
			{
				// init activation
				seaHorseStates[i] = 1;
				// A disabled seahorse not at -1 is placed at a random platform position, at a
				// height between 3 and EntitySizeTriple and with a random heading, and gets a
				// fresh target in state 1.
				seaHorseTargets[i] = GetRandomPlatformPosition(WhirlRadius, 1f, UnityEngine.Random.Range(3f, EntitySizeTriple));

				// adjust
				EnableEntity(seaHorse);
				seaHorse.localPosition = GetRandomPlatformPosition(1f, 2f, UnityEngine.Random.Range(3f, EntitySizeTriple));
				seaHorse.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
			}

			// update individual state
			bool isAlive = seaHorseStates[i] != -1;
			bool isBubbling = bubble && seaHorseCurrentlyBubbling == i;
			// Any force on a live seahorse, as from a kick, sets it to -1 for good. From the next
			// frame it plays the defeat clip, falls and is disposed in the else branch below.
			if (isAlive)
			{
				// in trance or destroyed?
				if (GetForce(seaHorse) != null)
				{
					// made inactive
					seaHorseStates[i] = -1;
				}
				else
				{
					// check for a worldobject close to us - if it's one, escape & pursue
					Transform worldObject = null;
					// Outside the event, any listed creature within 1.5 units makes the seahorse
					// flee, switching it to state 2. Its target becomes the point EntitySizeTriple
					// from the platform center, in the direction from the creature to the
					// seahorse.
					if (!lanternMode && (worldObject = GetWorldObjectAt(seaHorse.position, 1.5f, false, EnumerateEntities(Piranhas, SwordFish, BlowFish, JellyFish, new Transform[] { Shark }))) != null)
					{
						seaHorseTargets[i] = (seaHorse.localPosition - worldObject.localPosition).normalized * EntitySizeTriple;
						seaHorseStates[i] = 2;
					}

					// adapt to other seahorses if not pursuing
					else if (seaHorseStates[i] != 2)
					{
						// A seahorse not fleeing trails the next one in the array while that one
						// is in state 1, aiming 3 units behind it (0.75 during the event).
						// Otherwise, during the event, it targets the lantern fish once attraction
						// passes 0.5, and a point 1.5 above the character before that.
						if (i != SeaHorses.Length - 1 && seaHorseStates[i + 1] == 1)
						{
							Transform next = SeaHorses[i + 1];
							if (IsEntityEnabled(next)) seaHorseTargets[i] = next.localPosition - (next.localPosition - seaHorse.localPosition).normalized * (lanternMode ? 0.75f : 3) + UnityEngine.Random.onUnitSphere * WhirlMinAmount;
						}
						else if (lanternMode)
						{
							seaHorseTargets[i] = lanternAttraction > 0.5f ? LanternFish.localPosition : (Character.localPosition + new Vector3(0, 1.5f, 0));
							seaHorseStates[i] = 1;
						}
					}

					Vector3 ps = seaHorse.localPosition;

					// apply bubble target height
					Vector3 target = seaHorseTargets[i];
					if (!lanternMode)
					{
						// Outside the event the target height is 0.1 while bubbling and at least 3
						// otherwise. It is then clamped between the surface under the target and
						// EntitySizeTriple.
						target.y = Mathf.Clamp(isBubbling ? WhirlRadius : Mathf.Max(3f, target.y), GetPlatformSurface(target), EntitySizeTriple);
					}
					// Speed this frame: during the event, 0.8 when attraction is above 0.5 and 3.2
					// otherwise. Outside it, 3.2 when a creature was found this frame, 0.16 when
					// bubbling within 0.5 of the target height, and 1.6 otherwise.
					var delta = (target - ps);

					// new target?
					if (delta.magnitude < 0.75f)
					{
						// Within 0.75 of the target a new random target is picked and fleeing
						// ends. The move below still heads for the old target this frame.
						seaHorseTargets[i] = GetRandomPlatformPosition(WhirlRadius, 1f, UnityEngine.Random.Range(3f, EntitySizeTriple));
						seaHorseStates[i] = 1;
					}

					// move
					seaHorse.localPosition = Vector3.MoveTowards(ps, target, (lanternMode ? (lanternAttraction > 0.5f ? tranceSpeed : escapingSpeed) : (worldObject != null ? escapingSpeed : (isBubbling && Mathf.Abs(target.y - seaHorse.localPosition.y) < 0.5f ? bubblingSpeed : normalSpeed))) * LevelDeltaTime);

					// rotate
					float dist = delta.magnitude;
					// Turns only on the flat heading and only when off by more than 10 degrees, at
					// up to 250 degrees per second.
					if (dist > 0.001f)
					{
						Vector3 flatDelta = delta; flatDelta.y = 0f; flatDelta.Normalize();
						if (flatDelta.sqrMagnitude > 0f)
						{
							Quaternion oldRot = seaHorse.localRotation;
							Quaternion newRot = Quaternion.LookRotation(flatDelta, Vector3.up);
							if (Mathf.Abs(Quaternion.Angle(oldRot, newRot)) > 10)
							{
								seaHorse.localRotation = Quaternion.RotateTowards(oldRot, newRot, 250f * LevelDeltaTime);
							}
						}
					}

					// animate
					Animate(seaHorse, SeaHorseAniSwim);

					// shadow
					MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, seaHorse.localPosition, true, 0.75f);

					// bubbling?
					if (isBubbling)
					{
						// sparks
						if (!lanternMode) MarkSpot(seaHorse.localPosition, true, CharacterAirSupplyRange, 0.5f);

						// emitting air?
						if (Mathf.Abs(target.y - seaHorse.localPosition.y) < 0.5f) 
						{
							// animate
							Animate(seaHorse, SeaHorseAniBubble);

							// spawn bubbles
							SeaHorseBubbles.transform.position = seaHorse.position + seaHorse.TransformDirection(SeahorseBubbleOffset.normalized) * SeahorseBubbleOffset.magnitude;
							// Emission stays on until a later frame turns it off. Air refills
							// essentials at 1/12 per second within 1.5 units, or 4.5 during the
							// event, clamped to 1.
							SeaHorseBubbles.emit = true;
						}

						// air supply
						if ((Character.position - seaHorse.position).magnitude < CharacterAirSupplyRange * (lanternMode ? 3f : 1f)) charEssentials = Mathf.Clamp01(charEssentials + CharacterAirSupplyPerSecond * LevelDeltaTime);
					}
				}
			}
			else
			{
				// animate
				Animate(seaHorse, SeaHorseAniDied);
			
				// disappear
				if (!ApplyPlatformPhysics(seaHorse, 0f, true, false, true)) RegisterDisposal(seaHorse, 3f);
			}
		}
	}

	/// <summary>
	/// Rewrites the shared Thief animation fields every frame, because UpdateShells sets them to
	/// shell clips earlier in the same frame.
	/// </summary>
	private void UpdateBlowFish()
	{
		// thief settings
		ThiefAniIdle = BlowFishAniSwim;
		ThiefAniWalk = BlowFishAniSwim;
		ThiefAniRun = BlowFishAniSwim;
		ThiefAniHit = BlowFishAniKick;
		ThiefAniKick = BlowFishAniKick;
		ThiefAniGrab = BlowFishAniKick;
		ThiefAniGrab2 = BlowFishAniKick;
		ThiefAniFallDown = BlowFishAniDie;

		// check all
		bool lanternMode = InLanternMode;
		for (int i = 0, iEnd = BlowFish.Length; i < iEnd; i++)
		{
			bool revived = false;
			Transform enemy = BlowFish[i];

			// active?
			if (!IsEntityEnabled(enemy))
			{
				// No spawning during the event or beyond MaxBlowFish; otherwise CheckRandomEvent
				// decides each frame for each disabled slot.
				if (lanternMode || (MaxBlowFish >= 0 && i >= MaxBlowFish) || !CheckRandomEvent(EventCode.SpawnBlowFish, SpawnTimeBlowFish, QuestEntityType.BlowFish, BlowFish)) continue;
				EnableEntity(enemy);
				enemy.localPosition = GetRandomPlatformSpawnPosition(0.1f, 0.8f);
				revived = true;
			}

			// move around
			if (!lanternMode)
			{
				BehaveLikeThiefNPC(enemy, ref blowFishSpeeds[i], ref blowFishTargets[i], blowFishTargets, new Transform[0], revived, true, !lanternMode, true, false, true, 0, true, BlowFishSpeedFactor);
			}
			else
			{
				// During the event the target is overwritten after the behaviour call with a point
				// far out on the fish's own radial line, 78.5 times its distance from center.
				// Platform physics is then applied; the new target takes effect the next frame.
				BehaveLikeThiefNPC(enemy, ref blowFishSpeeds[i], ref blowFishTargets[i], blowFishTargets, new Transform[0], revived, true, !lanternMode, true, false, false, 0, true, BlowFishSpeedFactor);
				blowFishTargets[i] = enemy.localPosition.normalized * (enemy.localPosition.magnitude * PlatformSurfaceRadius * 10f);
				ApplyPlatformPhysics(enemy);
			}

			// is quest target
			MarkIfQuestItem(enemy, 1.5f);

			// shadow
			MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, enemy.localPosition, true, 0.75f);
		}
	}

	private void UpdatePiranhas()
	{
		// check all
		bool lanternMode = InLanternMode;
		for (int i = 0, iEnd = Piranhas.Length; i < iEnd; i++)
		{
			bool resurrected = false;
			Transform enemy = Piranhas[i];

			// active?
			if (!IsEntityEnabled(enemy))
			{
				// SpawnGoat is the event code used for piranha spawns here.
				if (lanternMode || (MaxPiranhas >= 0 && i >= MaxPiranhas) || !CheckRandomEvent(EventCode.SpawnGoat, SpawnTimePiranha, QuestEntityType.Piranha, Piranhas)) continue;
				EnableEntity(enemy);
				enemy.localPosition = GetRandomPlatformSpawnPosition(1f, 1f);
				resurrected = true;
			}

			// move around
			if (!lanternMode)
			{
				// The hunter animation fields are shared with the lantern fish's hunt, so they are
				// set to piranha clips right before each piranha call.
				HunterAniIdle = PiranhaAniIdle; HunterAniWalk = PiranhaAniRun; HunterAniRun = PiranhaAniRun; HunterAniStop = PiranhaAniStop; HunterAniKick = PiranhaAniKick; HunterAniFallDown = PiranhaAniFall;
				BehaveLikeHunterNPC(enemy, ref piranhaSpeeds[i], resurrected,
					true, false, false, true, 0, true,
					PiranhaSpeedFactor, PiranhaTargetWaitTime);
			}
			else
			{
				// During the event piranhas swim outward at speed 3.2, and RegisterDisposal is
				// called with 5 seconds on each frame.
				StandardBehaviour_MoveTowards(enemy, enemy.localPosition.normalized * (enemy.localPosition.magnitude * PlatformSurfaceRadius * 10f), 3.2f, false, true, false);
				RegisterDisposal(enemy, 5f);
			}

			// is quest target
			MarkIfQuestItem(enemy, 1.5f);

			// shadow
			MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, enemy.localPosition, true, 1.5f);
		}
	}

	/// <summary>
	/// Swordfish sweep between two stored points using the base hawk behaviour. During the event
	/// their Timeout interval is ended each frame and no new ones spawn.
	/// </summary>
	private void UpdateSwordFish()
	{
		// hawk settings
		float hawkSweepTimeSec = SwordFishPathTime;
		float hawkIdleTimeSec = SwordFishWaitTime;

		// update all
		bool lanternMode = InLanternMode;
		for (int i = 0, iEnd = SwordFish.Length; i < iEnd; i++)
		{
			bool resurrected = false;
			Transform enemy = SwordFish[i];

			// active?
			if (!IsEntityEnabled(enemy))
			{
				if (lanternMode || (MaxSwordFish >= 0 && i >= MaxSwordFish) || !CheckRandomEvent(EventCode.SpawnFalcon, SpawnTimeSwordFish, QuestEntityType.SwordFish, SwordFish)) continue;

				// setup path randomly outside of platform
				EnableEntity(enemy);
				// The sweep starts at a random position at height EntitySizeTriple and ends on the
				// platform rim exactly opposite it, at surface height.
				Vector3 pos = swordFishFrom[i] = GetRandomPlatformPosition(3f, 3f, EntitySizeTriple); pos.y = 0f; pos = pos.normalized * -PlatformSurfaceRadius; pos.y = GetPlatformSurface(pos);
				swordFishTo[i] = pos;
				resurrected = true;
			}

			// end interval event
			if (lanternMode) EndEntityEventInterval(enemy, EventCode.Timeout);

			// behave like a falcon
			BehaveLikeHawkNPC(enemy, swordFishFrom[i], swordFishTo[i], hawkSweepTimeSec,
				hawkIdleTimeSec, ref swordFishSpeed[i], resurrected,
				true, false, true, 0, true);

			// is quest target
			MarkIfQuestItem(enemy, 1.5f);

			// shadow
			MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, enemy.localPosition, true, 3f);
		}
	}

	private void UpdateShells()
	{
		// thief settings
		ThiefAniIdle = ShellAniSwim;
		ThiefAniWalk = ShellAniSwim;
		ThiefAniRun = ShellAniSwim;
		ThiefAniHit = ShellAniShut;
		ThiefAniGrab = ShellAniEat;
		ThiefAniGrab2 = ShellAniEat;
		ThiefAniFallDown = ShellAniShut;

		// check all
		bool lanternMode = InLanternMode;
		for (int i = 0, iEnd = Shells.Length; i < iEnd; i++)
		{
			bool resurrected = false;
			Transform enemy = Shells[i];

			// active?
			if (!IsEntityEnabled(enemy))
			{
				if (lanternMode || (MaxShells >= 0 && i >= MaxShells) || !CheckRandomEvent(EventCode.SpawnShell, SpawnTimeShell, QuestEntityType.Shell, Shells)) continue;
				EnableEntity(enemy);
				enemy.localPosition = GetRandomPlatformSpawnPosition(0.1f, 0.8f);
				resurrected = true;
			}

			// move around
			if (!lanternMode)
			{
				// Shells chase ActiveBonusEntities as their targets, unlike blowfish, which get an
				// empty list.
				BehaveLikeThiefNPC(enemy, ref shellSpeeds[i], ref shellTargets[i], shellTargets, ActiveBonusEntities, resurrected, false, !lanternMode, false, false, true, 0f, true, ShellSpeedFactor);
			}
			else
			{
				// animate
				Animate(enemy, ShellAniShut);

				// During the event shells shut. Platform physics keeps a shell aligned only while
				// no force acts on it; once it reports the shell unsupported, the shell is
				// disposed after 3 seconds.
				bool keepAlignment = ApplyPlatformPhysics(enemy, 0f, GetForce(enemy) == null);

				// disappear
				if (!keepAlignment) RegisterDisposal(enemy, 3f);
			}

			// is quest target
			MarkIfQuestItem(enemy, 1.5f);

			// shadow
			MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, enemy.localPosition, true, 0.75f);
		}
	}

	/// <summary>
	/// The shark circles below the rim and attacks only a character who is falling or higher than
	/// 5.25. platformBorder places the shark 1.5 below the point it steers, so from is that
	/// steering point.
	/// </summary>
	private void UpdateShark()
	{
		// settings
		float platformRadius = PlatformSurfaceRadius * 2f;
		Vector3 platformBorder = new Vector3(0, -1.5f, 0);

		// activate
		if (!IsEntityEnabled(Shark))
		{
			sharkSpeed = Vector3.zero;
			EnableEntity(Shark);
			Shark.localPosition = GetRandomPlatformPosition(2f, 2f, 0) + platformBorder;
			Vector3 lookat = Character.localPosition - (Shark.localPosition - platformBorder); lookat.y = 0f;
			Shark.localRotation = Quaternion.LookRotation(lookat, Vector3.up);
		}

		// move around
		Vector3 from = Shark.localPosition - platformBorder;
		Vector3 target = Character.localPosition;
		bool isChasing = charFalling || target.y > 5.25f;
		if (!isChasing)
		{
			// Idle target: the point in the character's direction on a circle of 2 × 7.85 = 15.7,
			// at the character's height but no higher than -1.
			float keeptheY = Mathf.Min(target.y, -1f); target.y = 0f; target = target.normalized * platformRadius; target.y = keeptheY;
		}
		else
		{
			// In a chase, a steering point inside the platform radius is first sent out to the rim
			// circle when it is on the wrong side of the surface. That means above it for a
			// falling character, or at or below it for a high one.
			float radius = Mathf.Sqrt(from.x * from.x + from.z * from.z) / PlatformSurfaceRadius;
			if (radius < 1f && ((charFalling && from.y > 0f) || (target.y > 5.25f && from.y <= 0f)))
			{
				target.y = 0f; target = target.normalized * platformRadius;
				isChasing = true;
			}
		}
		Vector3 delta = target - from;

		if (isChasing && !charDead)
		{
			if ((Character.localPosition - from).magnitude < 1.5f)
			{
				KillCharacter(Shark, InLanternMode ? DieReason.GameOver_KilledByEnemy : DieReason.Hurt_HitByEnemy);
				Animate(Shark, SharkAniBite);
			}

			// sharkSpeed is a per-frame step. In a chase it grows by 1.28 × dt each frame up to
			// 12.8 × dt, i.e. 12.8 units per second. Contact within 1.5 kills, with a game-over
			// reason during the event and a hurt reason otherwise.
			sharkSpeed = Vector3.ClampMagnitude(sharkSpeed + delta.normalized * 1.28f * LevelDeltaTime, 12.8f * LevelDeltaTime);
		}
		else if (!charDead && sharkSpeed.magnitude < 3.2f * LevelDeltaTime)
		{
			// Cruising builds the step up to 3.2 units per second. In every other case, such as
			// after a chase or once the character is dead, the step shrinks by 3.84 × dt each
			// frame until it is zero.
			sharkSpeed = Vector3.ClampMagnitude(sharkSpeed + delta.normalized * 1.6f * LevelDeltaTime, 3.2f * LevelDeltaTime);
		}
		else
		{
			float speed = sharkSpeed.magnitude - 3.8400002f * LevelDeltaTime;
			sharkSpeed = speed > 0 ? Vector3.ClampMagnitude(sharkSpeed, speed) : Vector3.zero;
		}
		Shark.localPosition += sharkSpeed;

		// rotate along direction
		float d = sharkSpeed.magnitude;
		// Turns only when off by more than 10 degrees, at 750 degrees per second in a chase and 75
		// otherwise. Animation speed runs from 0.5 at rest to 1.5 at the full chase step.
		if (d > 0.0001f)
		{
			Quaternion oldRot = Shark.localRotation;
			Quaternion newRot = Quaternion.LookRotation(sharkSpeed, Vector3.up);
			if (Mathf.Abs(Quaternion.Angle(oldRot, newRot)) > 10)
			{
				Shark.localRotation = Quaternion.RotateTowards(oldRot, newRot, (isChasing ? 750f : 75f) * LevelDeltaTime);
			}
		}

		// animate motion
		Animate(Shark, isChasing ? SharkAniAttack : SharkAniSwim, 0.5f + d / (12.8f * LevelDeltaTime));
	}

	private void UpdateJellyFish()
	{
		// check all
		for (int i = 0, iEnd = JellyFish.Length; i < iEnd; i++)
		{
			Transform jellyFish = JellyFish[i];

			// active?
			if (!IsEntityEnabled(jellyFish))
			{
				if (InLanternMode || (MaxJellyFish >= 0 && i >= MaxJellyFish) || !CheckRandomEvent(EventCode.SpawnJellyFish, SpawnTimeJellyFish)) continue;
				EnableEntity(jellyFish);
				// Jellyfish start below the platform at the fall-off depth and rise straight up
				// toward drop height at 0.8 units per second. They are disabled once within 1.5
				// units of the target.
				jellyFish.localPosition = GetRandomPlatformPosition(0f, 1f, -PlatformSurfaceFalloffHeight);
				jellyFishTargets[i] = jellyFish.localPosition + new Vector3(0f, EntityDropHeight + PlatformSurfaceFalloffHeight, 0f);
				jellyFish.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up);
			}

			// move to target
			Vector3 from = jellyFish.localPosition;
			Vector3 target = jellyFishTargets[i];
			var delta = target - from;
			if (delta.magnitude > 1.5f)
			{
				jellyFish.localPosition = Vector3.MoveTowards(from, target, 0.8f * LevelDeltaTime);
				Animate(jellyFish, JellyFishAniSwim);
			}
			else
			{
				DisableEntity(jellyFish);
				continue;
			}


			// sting if close to character
			if ((Character.localPosition - from).magnitude < 1.5f)
			{
				// Stings only when the character is within 1.5 and the jellyfish is higher than
				// 0.75: the character is dazed for 3 and kicked away from it.
				if (jellyFish.localPosition.y > 0.75f)
				{
					Vector3 dir = Character.localPosition - from;
					SetCharacterDazed(3);
					KickCharacter(dir.normalized * 0.015f, 2, true, jellyFish);
				}
			}

			// start falling when hit
			EntityForce jellyFishForce;
			if ((jellyFishForce = GetForce(jellyFish)) != null)
			{
				// A hit overrides the force's vertical part with EntityFallPerSec, and the
				// jellyfish is disposed after 1 second.
				jellyFishForce.CurrentForce.y = EntityFallPerSec;
				Animate(jellyFish, JellyFishAniDie);
				RegisterDisposal(jellyFish, 1f);
			}
		}
	}

	/// <summary>
	/// Starting the event can fail when the character is dead or no seahorse remains; InLanternMode
	/// then stays false and nothing is stepped. When the iterator finishes, the event is torn down
	/// through the setter.
	/// </summary>
	private void UpdateLanternFish()
	{
		// engage terror
		if (!InLanternMode)
		{
			if (!CheckRandomEvent(EventCode.SpawnLanternFish, SpawnTimeLanternFish)) return;
			InLanternMode = true;
		}

		// keep going until coroutine ends
		if (InLanternMode && !lanternFish.MoveNext())
		{
			// end lantern mode, go back to bee
			InLanternMode = false;
		}
	}

	/// <summary>
	/// Unity never starts this iterator: each yield return null hands control back to
	/// UpdateLanternFish until the next frame. Phases repeat until 80 seconds pass, the character
	/// dies or no seahorse remains. Each phase is an optional 10-second red hunt, skipped the first
	/// time, then a swim to a patrol point and a switch to a new color. Then come 8–15 seconds of
	/// hovering, in which attraction rises and may end in a bite.
	/// </summary>
	private IEnumerator UpdateLanternFish_Coroutine()
	{
		// 5 × 7.85 = 39.25: the spawn distance, and the scale of the sideways sway while
		// patrolling.
		float cameraFadeout = 5f * PlatformSurfaceRadius;
		float huntSpeed = LanternFishHuntSpeedFactor;
		float time, waitUntil, phaseEnd;
		Vector3 desiredPosition;

		lanternAttraction = 0f;

		// no color slot at the beginning
		lanternColorSlot = -1;
		for (int i = 0; i < 5; i++)
		{
			// All five sponges bubble for one second at the start of the event.
			spongeActivity[i] = LevelTime + 1f;
		}

		// pick some patrol positions for lantern-fish
		Vector3[] patrolPositions = new Vector3[]
		{
			((SpongeA.localPosition + SpongeB.localPosition) / 2).normalized * (PlatformSurfaceRadius + 1.5f) + new Vector3(0, 0.75f, 0),
			((SpongeB.localPosition + SpongeC.localPosition) / 2).normalized * (PlatformSurfaceRadius + 1.5f) + new Vector3(0, 0.75f, 0),
			((SpongeC.localPosition + SpongeD.localPosition) / 2).normalized * (PlatformSurfaceRadius + 1.5f) + new Vector3(0, 0.75f, 0),
			((SpongeD.localPosition + SpongeE.localPosition) / 2).normalized * (PlatformSurfaceRadius + 1.5f) + new Vector3(0, 0.75f, 0),
			((SpongeE.localPosition + SpongeA.localPosition) / 2).normalized * (PlatformSurfaceRadius + 1.5f) + new Vector3(0, 0.75f, 0),
		};

		// spawn lanternfish on opposite side
		Vector3 spawnPoint = -Character.localPosition; spawnPoint.y = 0f; spawnPoint.Normalize();
		// Spawns on the far side of the platform from the character, 39.25 units out, facing the
		// center.
		desiredPosition = spawnPoint * cameraFadeout;

		LanternFish.localPosition = desiredPosition;
		LanternFish.localRotation = Quaternion.LookRotation(-LanternFish.localPosition, Vector3.up);

		// delicious lantern, reset color
		LanternMat.SetColor("_TintColor", Color.white);

		// event's runtime
		time = LevelTime + LanternFishTime;

		// event's phase runtime
		waitUntil = 0f;

		// lanternfish' move destination
		Vector3 step = Vector3.zero;

		// no hunting in the first phase
		bool keepCalm = (bool)transform;

		// A phase change happens only after waitUntil has passed and while attraction is below
		// 0.5, so an attracted fish keeps hovering.
		while (LevelTime < time && (!charDead && HaveHorses))
		{
			// next phase
			if (LevelTime > waitUntil && lanternAttraction < 0.5f)
			{
				if (keepCalm)
				{
					keepCalm = false;
				}
				else
				{
					// hunt sound
					PlaySound(LanternFish, SfxLanternFishEnrage, true);
					// The hunt lasts up to 10 seconds with the lantern red, using the shared
					// hunter behaviour and the lantern-fish clips set here.
					phaseEnd = LevelTime + 10;

					// reset fishes
					HunterAniIdle = LanternFishAniSwim; HunterAniWalk = LanternFishAniSwim; HunterAniRun = LanternFishAniSwim;
					HunterAniStop = LanternFishAniWait; HunterAniKick = LanternFishAniBite; HunterAniFallDown = LanternFishAniSwitch;

					// color lantern
					LanternMat.SetColor("_TintColor", new Color(1, 0, 0, 1));

					// hunt
					while (LevelTime < phaseEnd && (!charDead && HaveHorses))
					{
						BehaveLikeHunterNPC(LanternFish, ref step, false,
							false, false, false, false, 0, false,
							huntSpeed, 0);
						yield return null;
					}

					// goodbye, lantern
					LanternMat.SetColor("_TintColor", new Color(0, 0, 0, 1));
				}

				// next patrol position
				desiredPosition = Nearest(desiredPosition, patrolPositions, true, false);

				// move lanternfish slowly, rotating
				while (LevelTime < time && (!charDead && HaveHorses))
				{
					// The sideways sway is scaled by remaining distance over 39.25, so it fades
					// out on arrival. The loop ends when StandardBehaviour_MoveTowards returns
					// true.
					if (StandardBehaviour_MoveTowards(LanternFish, desiredPosition + LanternFish.right * (Mathf.Sin(LevelTime) * cameraFadeout * ((desiredPosition - LanternFish.localPosition).magnitude / cameraFadeout)), ref step, 5f, false, true, false))
					{
						break;
					}
					Animate(LanternFish, LanternFishAniSwim, step.magnitude);
					yield return null;
				}

				// if there's no activity, stop attraction
				lanternAttraction = 0f;

				// lantern-fish snaps his fingers
				EndAnimations(LanternFish); Animate(LanternFish, LanternFishAniSwitch);

				// find new color slot
				int colorSlot;
				// Re-rolls until the slot differs from the previous one. With five colors a new
				// slot is always found, and the initial -1 never matches.
				do { colorSlot = UnityEngine.Random.Range(0, LanternColors.Length); } while (colorSlot == lanternColorSlot);
				lanternColorSlot = colorSlot;
				phaseEnd = LevelTime + 1f;

				// move
				Color looklanternColor = LanternColors[lanternColorSlot]; looklanternColor.a = 1;
				while (LevelTime < phaseEnd)
				{
					StandardBehaviour_MoveTowards(LanternFish, desiredPosition + new Vector3(Mathf.Sin(LevelTime * 1f) * 1.5f, Mathf.Sin(LevelTime * 0.25f) * 0.75f, Mathf.Cos(LevelTime * 0.5f) * 1.5f), ref step, 5f, false, false, false);
					// Over one second the lantern tint eases toward the new color while the fish
					// drifts around the patrol point.
					LanternMat.SetColor("_TintColor", Color.Lerp(LanternMat.GetColor("_TintColor"), looklanternColor, 2 * LevelDeltaTime));
					yield return null;
				}

				// stay in phase for a while, if there's nothing happening
				waitUntil = LevelTime + UnityEngine.Random.Range(LanternPhaseMin, LanternPhaseMax);
			}

			// look around: default focus is character
			Vector3 focus = Character.localPosition;

			// find a seahorse to focus on
			for (int i = 0; i < seaHorseStates.Length; i++) if (seaHorseStates[i] != -1) { focus = SeaHorses[i].localPosition; break; }

			// squint toward horses (height level)
			Vector3 lanternFishPos = LanternFish.localPosition;
			// The fish faces the first seahorse not at -1, or the character if none is left, at
			// the fish's own height.
			focus.y = lanternFishPos.y;

			// look around (given magnet values)
			StandardBehaviour_MoveTowards(LanternFish, desiredPosition + new Vector3(Mathf.Sin(LevelTime * 1f) * (1.5f * (1f - lanternAttraction)), Mathf.Sin(LevelTime * 0.25f) * (0.75f * (1f - lanternAttraction)), Mathf.Cos(LevelTime * 0.5f) * (1.5f * (1f - lanternAttraction))), ref step, 5f, false, false, false);
			// The hover wobble shrinks as attraction grows and reaches zero at 1.
			StandardBehaviour_RotateTowards(LanternFish, focus - LanternFish.localPosition, true, false);

			// attracted?
			if ((lanternAttraction = Mathf.Clamp01(lanternAttraction + LanternAttractionPerSec * LevelDeltaTime)) > 0.5f)
			{
				// Attraction grows by 1 per second here. While the matching sponge stays active,
				// UpdateSponges takes off 2 per second, a net drop of 1 per second.
				Transform spotted;

				// snap towards seahorse if close enough
				if ((spotted = GetWorldObjectAt(LanternFish.position, 0.375f, false, SeaHorses)) != null)
				{
					// animate bites
					EndAnimations(LanternFish);

					// bite seahorse
					seaHorseStates[Array.IndexOf(SeaHorses, spotted)] = -1;
					// A seahorse within 0.375 is eaten: it is set to -1 and disabled, attraction
					// resets, and the fish bites for 2 seconds, then laughs for 2.
					DisableEntity(spotted);
					lanternAttraction = 0;

					// show pleasure
					phaseEnd = LevelTime + 2;
					Animate(LanternFish, LanternFishAniBite);
					while (LevelTime < phaseEnd) yield return null;

					// some time with the horse
					phaseEnd = LevelTime + 2;
					while (LevelTime < phaseEnd)
					{
						Animate(LanternFish, LanternFishAniLaugh, 2f);
						yield return null;
					}
				}
				else if (GetWorldObjectAt(LanternFish.position, 2.25f, false, SeaHorses) != null)
				{
					// indicate seahorse attention
					Animate(LanternFish, LanternFishAniOpen);
				}
				else
				{
					// no horses
					Animate(LanternFish, LanternFishAniWait);
				}
			}
			else
			{
				// just wait
				Animate(LanternFish, LanternFishAniWait);
			}

			yield return null;
		}

		// end phase
		EndAnimations(LanternFish);

		// next move is going back to center
		phaseEnd = LevelTime + 5;

		// move lanternfish to center
		desiredPosition = Character.localPosition; desiredPosition.y = 0f; desiredPosition.Normalize(); desiredPosition.y = EntityDropHeight;
		// The final swim goes to a point one unit from the center on the character's side, at drop
		// height. It lasts up to 5 seconds and ends early on arrival.
		while (LevelTime < phaseEnd)
		{
			if (StandardBehaviour_MoveTowards(LanternFish, desiredPosition, ref step, 5f, false, true, false))
			{
				break;
			}
			else
			{
				Animate(LanternFish, LanternFishAniSwim, step.magnitude);
				yield return null;
			}
		}
	}

	/// <summary>
	/// A sponge bubbles while its activity time lies ahead. Illumination rises at 3 per second up
	/// to 3 and fades at 0.5 per second, so going dark from full takes 6 seconds.
	/// </summary>
	private void UpdateSponges()
	{
		for (int i = 0; i < 5; i++)
		{
			float illu = spongeMats[i].GetFloat("_IllumScale");
			bool bubble = spongeActivity[i] > LevelTime;
			if (spongeBubbles[i]) spongeBubbles[i].emit = bubble;
			if (spongeBubbles2[i]) spongeBubbles2[i].emit = bubble;
			if (bubble) PlaySound(sponges[i], SfxSpongeActive);
			if (bubble)
			{
				// turn on color
				spongeMats[i].SetFloat("_IllumScale", Mathf.MoveTowards(illu, 3f, LevelDeltaTime * 3f));

				// cancel any attraction if we are still active on same slot
				if (i == lanternColorSlot) lanternAttraction = Mathf.Clamp01(lanternAttraction - SpongeAttractionPerSec * LevelDeltaTime);
			}
			else
			{
				// turn off color
				spongeMats[i].SetFloat("_IllumScale", Mathf.MoveTowards(illu, 0f, LevelDeltaTime * 0.5f));
			}
		}
	}

	/// <summary>
	/// Draws debug lines of the whirl force on a grid in steps of 0.1 of the platform radius and of
	/// the whirl height. Lines are drawn only where the force points up, lengthened tenfold.
	/// </summary>
	private void DrawWhirlGizmos()
	{
		for (float u = -1f; u <= 1f; u += 0.1f)
		{
			for (float v = -1f; v <= 1f; v += 0.1f)
			{
				for (float h = 0f; h <= 1f; h += 0.1f)
				{
					// gizmos
					Vector3 gizmoPosition = new Vector3(u * PlatformSurfaceRadius, h * whirlHeight, v * PlatformSurfaceRadius);
					Vector3 dir = GetWhirlForce(gizmoPosition);
					if (dir.y > 0f)
					{
						Debug.DrawLine(gizmoPosition, gizmoPosition + dir * 10, new Color(gizmoPosition.x + 0.5f, gizmoPosition.y / 7.5f, gizmoPosition.z + 0.5f));
					}
				}
			}
		}
	}

	/// <summary>
	/// Weight divides the push, so the 0.3 used for bonuses gives 3.3 times the force. Only upward
	/// forces are applied.
	/// </summary>
	private void ApplyWhirl(Transform entity, float weight)
	{
		Vector3 lp = entity.localPosition;
		var force = GetWhirlForce(lp);
		if (force.y > 0f)
		{
			lp += force / weight;
			entity.localPosition = lp;
		}
	}

	/// <summary>
	/// The whirl is a funnel. At relative height h = y / whirlHeight its normalized radius is (h^81
	/// + h^5 + h^3) / 3 plus a 0.25 base. Example at full height 7 with y = 3.5: h = 0.5, radius ≈
	/// 0.052, applied radius 0.4 × 7.85 = 3.14. Points within 0.302 × 3.14 ≈ 0.95 of the axis are
	/// pushed up at (1 − 0.052) × 5 × 5 ≈ 23.7 per second, with EntityFallPerSec at 5.
	/// </summary>
	private Vector3 GetWhirlForce(Vector3 localPos)
	{
		float subjectHeight = Mathf.Clamp(localPos.y / whirlHeight, 0.001f, 1f);
		float whirlRadius = (Mathf.Abs(Mathf.Pow(subjectHeight, 81f)) + Mathf.Abs(subjectHeight * subjectHeight * subjectHeight * subjectHeight * subjectHeight) + Mathf.Abs(subjectHeight * subjectHeight * subjectHeight)) * (1f / 3f);
		float appliedWhirlRadius = WhirlUpperRange * Mathf.Max(0.25f, whirlHeight / WhirlMaxHeight);
		float whirlBaseRadius = 0.25f; // cut off lens at base, where there's no whirl
		float u = localPos.x / (appliedWhirlRadius * PlatformSurfaceRadius), v = localPos.z / (appliedWhirlRadius * PlatformSurfaceRadius);
		// A zero coordinate is nudged randomly, so Mathf.Sign yields a direction and len stays
		// above zero.
		if (u == 0f) u = (UnityEngine.Random.value - 0.5f) * 0.001f;
		if (v == 0f) v = (UnityEngine.Random.value - 0.5f) * 0.001f;
		float len = Mathf.Max(Mathf.Sqrt(u * u + v * v), 0.001f);
		if (len < whirlRadius + whirlBaseRadius && localPos.y < whirlHeight)
		{
			// Lateral factor: at |u| = 0.1 it is 1 − (0.1 − 0.25) / 0.75 = 1.2 outward, and at the
			// base radius 0.25 it is 1. It is then scaled by the funnel radius, so the sideways
			// push is small low in the funnel.
			float x = (1f - (Mathf.Abs(u) - whirlBaseRadius) / (1f - whirlBaseRadius)) * Mathf.Sign(u);
			float z = (1f - (Mathf.Abs(v) - whirlBaseRadius) / (1f - whirlBaseRadius)) * Mathf.Sign(v);
			float y = 1f - whirlRadius;
			return new Vector3(x * whirlRadius * (WhirlLateralStrengthPerSec * EntityFallPerSec), y * (WhirlVerticalStrengthPerSec * EntityFallPerSec), z * whirlRadius * (WhirlLateralStrengthPerSec * EntityFallPerSec)) * LevelDeltaTime;
		}
		else
		{
			return Vector3.zero;
		}
	}

	/// <summary>
	/// Hands every level creature to the base class, including the shark and the lantern fish.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEntities
	{
		get
		{
			foreach(var array in new Transform[][] { SeaHorses, Shells, BlowFish, Piranhas, SwordFish, JellyFish })
				foreach (Transform t in array)
					yield return t;
			yield return Shark;
			yield return LanternFish;
		}
	}
	/// <summary>
	/// Seahorses count as enemies only outside the event; the shark and the lantern fish are not
	/// listed.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEnemyEntities 
	{
		get 
		{
			foreach (var array in new Transform[][] { Shells, BlowFish, Piranhas, SwordFish, JellyFish })
				foreach (Transform t in array)
					yield return t;
			if (!InLanternMode) foreach (Transform t in SeaHorses) yield return t;
		}
	}
	/// <summary>
	/// Jellyfish, seahorses and anything else not matched here return None.
	/// </summary>
	public override QuestEntityType GetQuestEntityType(Transform hit)
	{
		if (Array.IndexOf(Shells, hit) != -1)
		{
			return QuestEntityType.Shell;
		}
		else if (Array.IndexOf(BlowFish, hit) != -1)
		{
			return QuestEntityType.BlowFish;
		}
		else if (Array.IndexOf(Piranhas, hit) != -1)
		{
			return QuestEntityType.Piranha;
		}
		else if (Array.IndexOf(SwordFish, hit) != -1)
		{
			return QuestEntityType.SwordFish;
		}

		return QuestEntityType.None;
	}

	/// <summary>
	/// Revival hides the shark, which UpdateShark re-places on its next call, and ends any lantern
	/// event.
	/// </summary>
	public override void ReviveCharacter()
	{
		if (!charDead) return;

		// revive
		base.ReviveCharacter();
	
		// hide shark
		DisableEntity(Shark);

		// make sure the lantern fish goes away
		InLanternMode = false;
	}

	/// <summary>
	/// The character appears near the center, with both radius arguments at 0.4, at drop height.
	/// </summary>
	protected override Vector3 CharacterSpawnPoint { get { return GetRandomPlatformSpawnPosition(WhirlUpperRange, WhirlUpperRange) + new Vector3(0f, EntityDropHeight, 0f); } }

	protected override QuestEntityType NextRandomQuestItem
	{
		get
		{
			// Range(0, 25) yields 0–24: shell 9/25 = 36%, blowfish 36%, piranha 4/25 = 16%,
			// swordfish 3/25 = 12%.
			int r = UnityEngine.Random.Range(0, 25);
			if (r < 9) return QuestEntityType.Shell;
			if (r < 18) return QuestEntityType.BlowFish;
			if (r < 22) return QuestEntityType.Piranha;
			else return QuestEntityType.SwordFish;
		}
	}
}
