/*
 * Holds the tuning constants, Inspector references, default settings and runtime state of the
 * abstract level controller whose lifecycle methods share them. Awake resets most of this state
 * per scene from the current player profile and game mode, Update advances the simulation each
 * frame, and LateUpdate applies time scale, shadows and camera. Subclasses override the protected
 * setup defaults and supply the abstract level members. Update calls the per-system Update methods
 * in a fixed order, so that order matters when adding state here. Several timing fields are static
 * and shared by every instance.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public abstract partial class LevelControlBase : MonoBehaviour {
		
// constants
	public const int FrameRate = 60;
	/// <summary>
	/// Number of Update frames spent showing every entity below the platform before they are all
	/// disabled and the character is revived; during these frames Update only moves the camera and
	/// LateUpdate returns early.
	/// </summary>
	public const int DropInitialFrames = 15;
	/// <summary>
	/// Passed to Destroy for each achievement fly-in, so an instantiated fly-in object lives 10
	/// seconds.
	/// </summary>
	public const int FlyInTime = 10; //seconds
	public const float EntitySize = 1.5f;
	/// <summary>
	/// Derived sizes from EntitySize 1.5: half 0.75, third 0.5, double 3 and triple 4.5.
	/// </summary>
	public const float EntitySizeHalf = EntitySize * .5f;
	public const float EntitySizeThird = EntitySize / 3f;
	public const float EntitySizeDouble = EntitySize * 2f;
	public const float EntitySizeTriple = EntitySize * 3f;
	public const float EntityBaseKickStrength = 20f; //force, not forceFactor; m*s^2 will be added
	public const float EntityBaseHyperbolHeight = 3f; //kicked entities (and weapon) fly in hyperblas defined by "craterius" of their path (see method EntityFlies)
	public const float EntityFrictionPerSec = 20f;
		
	protected const float CameraHeadingFactor = 2f; //camera will look at "character + velocity * 2" (on high speed you can see what is coming)
	protected const float CameraMaxAdjustmentStepDegPerSec = 30f;
	protected const float CameraMinCharacterCenterDistanceFactor = .1f;
	protected const float CameraStabilizePerSec = 0.5f; //reducing shaking effect to 50% per second on average
		
	protected const float PlatformMaxTiltDeg = 45f;
	protected const float PlatformOverturnedTiltDeg = 80f;
	protected const float PlatformInertia = 0.9f; //when you push the platform (or it went off-balance), the force moving it is
	//attenuated over time to 10% per second on average (1 - 0.9 = 10%)
	// this is inertia only (rotation dimms out then)

	public const float CharacterMoveSpeedPerSec = 1.6f; // x Circumference per second
	public const float CharacterRotationDegPerSec = 250f;
	public const float CharacterCollectDistance = EntitySizeHalf;
		
	/// <summary>
	/// Update starts easing at 1.5, lowers it by 0.075 per second down to 1 (about 6.7 seconds),
	/// then by the degression rate down to the 0.1 floor.
	/// </summary>
	protected const float EventEasingStartFactor = 1.5f; //on timesacle 1.0 (plain play) switch on 150%-slow motion
	protected const float EventEasingEndFactor = 0.1f;
	protected const float EventEasingFactorRegressionPerSec = 0.075f;
	/// <summary>
	/// From easing 1 to the 0.1 end factor takes 0.9 / 0.0018555555 ≈ 485 seconds, a little over
	/// eight minutes of unpaused play.
	/// </summary>
	protected const float EventEasingFactorDegressionPerSec = 0.0018555555f;
	/// <summary>
	/// Awake picks one min/max pair by player mode: Beginner 1 to 1.5, Arcade 1.2 to 3, any other
	/// mode 1.2 to 1.5.
	/// </summary>
	protected const float EventDefaultTimescaleNormalMin = 1.2f;
	protected const float EventDefaultTimescaleNormalMax = 1.5f;
	protected const float EventDefaultTimescaleArcadeMin = 1.2f;
	protected const float EventDefaultTimescaleArcadeMax = 3f;
	protected const float EventDefaultTimescaleBeginnerMin = 1f;
	protected const float EventDefaultTimescaleBeginnerMax = 1.5f;
	protected const float EventTimescaleIncrementPerSec = 0f;
	protected const float EventTimescaleIncrementPerGain = 1f/60f;
	protected const float EventTimescaleDecrementPerLoss = .5f;

	public const float BulletMaxSpeedPerSec = 20f;
	public const float BulletMaxReach = 15f;
	public const float BulletTreeShake = 0.25f; //m
	public const float BulletHitForce = 10f;

	public const float BonusScreenMovePerSec = 10f;
	public const float BonusDragSpeedPerSec = 4.8f;
	public const float RainSlidePerSec = 1.6f;

	protected const float QuestStartInterval = 10f;
	protected const float QuestIntervalRegression = 0.95f;
	protected const float QuestRestTimeRegression = 0.5f;

	public const float EntityDecalShadowSizeMaster = EntitySize;
	public const float EntityDecalRingSizeMaster = EntitySizeThird * 2f;
	public const float CharacterDecalSize = EntitySizeThird / .75f;
	
	/// <summary>
	/// Half of pi and a full circle in radians.
	/// </summary>
	protected const float PIH = 0.5f * Mathf.PI;
	protected const float PI2 = 2f * Mathf.PI;
	
	/// <summary>
	/// Update recomputes fps every 1/2 second as frames counted in that window times 2, so 30
	/// frames in half a second gives 60.
	/// </summary>
	protected const int PerfUpdatesPerSecond = 2;

		
// Config Scene Instances
	public Transform Camera;
	public Transform[] CameraFacing;
	/// <summary>
	/// Awake deactivates every object in this list when the profile's quality level index is 0.
	/// </summary>
	public GameObject[] DeactivateInLowMode;

	/// <summary>
	/// Awake reads its local Y scale into CharacterBaseScale and its first child
	/// SkinnedMeshRenderer into charRenderer, so both must exist before Awake runs.
	/// </summary>
	public Transform Character;
	public Material CharNormalMat;
	public Material CharBlinkMat;
	
	public Transform Weapon;
	public Transform Weapon2;
	public Transform[] WeaponHitPoints; //smallest object/bounding first (order is crucial!) (Note: for scripted mini games)
	public float[] WeaponHitPointRadii;
	
	/// <summary>
	/// Marker objects are parented under this transform, and the camera look-at point and the
	/// entities' hidden start position are taken from its position.
	/// </summary>
	public Transform Platform;
	/// <summary>
	/// Awake calls InitializeCurrent on each entry.
	/// </summary>
	public PlatformMaterialSetting[] PlatformDecals;

	public GameObject IceBlockPrototype;
	public GameObject FirePrototype;
	public GameObject BulletPrototype;

// Config Particles
	public ParticleEmitter StarDust;
	/// <summary>
	/// Awake switches off emission of each assigned emitter; unassigned ones are skipped.
	/// </summary>
	public ParticleEmitter ClockDust;
	public ParticleEmitter CharBlast;
	public ParticleEmitter Blood;
	public ParticleEmitter StrongKickDust;
	public ParticleEmitter ItemFreeze;
	
// Config GUI
	public GUIText GuiPoints;
	public GUIText GuiEnergy;
	public GUIText GuiEssentials;
	/// <summary>
	/// Each assigned text is switched on and off once in Awake, and three parallel arrays for
	/// position, value and time are sized to this array's length.
	/// </summary>
	public GUIText[] GuiEnergyChanges;
	public GUIText GuiQuestCombo;
	public GUIText GuiQuestTimeout;

	public GUIMessageBase GuiMessageGameOver;
	public GUIMessageBase GuiMessageContinue;
	/// <summary>
	/// The Paused setter shows or hides this box; Pause(msgbox) swaps another box in here just
	/// while setting Paused, then restores the original.
	/// </summary>
	public GUIMessageBase GuiMessagePause;
	public GUIMessageBase GuiMessageTutorial;
	public GUIMessageBase GuiMessageConfig;
	
	public Texture2D HudKickButton;
	public Texture2D HudKickComboButton;
	public Texture2D HudPauseButton;
	/// <summary>
	/// When both joystick textures are assigned, the steering area takes the base texture's size
	/// and centers the stick texture in it; otherwise a fixed 128x128 area with a centered 48x48
	/// stick is used.
	/// </summary>
	public Texture2D HudJoystickBase, HudJoyStick, HudTarget, HudWarnEffect;
	public Color HudWarnEffectColor = new Color (248f/255f, 110f/255f, 96f/255f);
	
	/// <summary>
	/// When assigned, each prototype is instantiated 16 times into markerObjects: shadow in row 0,
	/// spot in row 1, danger in row 2, quest item in row 3.
	/// </summary>
	public GameObject MarkerShadowPrototype;
	public GameObject MarkerDangerPrototype;
	public GameObject MarkerQuestItemPrototype;
	public GameObject MarkerSpotPrototype;
	
	/// <summary>
	/// Awake sizes the matching state and time arrays to each array's length; stars, clocks and
	/// hearts also get owner arrays, presents and essentials do not.
	/// </summary>
	public Transform[] Stars;
	public Transform[] Clocks;
	public Transform[] Hearts;
	public Transform[] Presents;
	public Transform[] Essentials;

// Setup defaults
	protected float EntityDropHeight = 10f;
	protected float EntityFallPerSec = 10f; //hight
	protected float EntitySlidePerSec = 10f; //circ
		
	/// <summary>
	/// Awake copies these into the lowercase runtime fields, which can then change during play
	/// while these keep the level's defaults.
	/// </summary>
	protected float CameraExtraDistance = 3f;
	protected float CameraExtraHeight = 5f;
	protected float CameraRotationOffsetRad = 0f;
	protected float CameraAdjustmentTresholdDeg = 60f;
	protected float CameraMoveSpeed = 1f;
	protected float CameraIdleRotationInDegPerSec = 20f;
	/// <summary>
	/// Awake sets the camera look-at point to the platform position plus this offset, two units
	/// below it by default.
	/// </summary>
	protected Vector3 CameraLookAtOffset = new Vector3(0f, -2f, 0f);
	protected bool CameraActionZoomHitting = false;
	protected bool CameraActionZoomHurt = true;
	/// <summary>
	/// Copied into cameraShake in Awake.
	/// </summary>
	protected float CameraSteadyShake = 0.5f; //50% default shaking per seconds, 0 for no shaking at all

	protected float PlatformSurfaceRadius = 6.65f;
	protected float PlatformSurfaceFalloffHeight = 4.4f/4f;

	/// <summary>
	/// Awake starts charEnergy here; with the default loss of 1 per second and no pickups, energy
	/// runs out after 120 seconds.
	/// </summary>
	protected float CharacterEnergyStart = 120f;
	protected float CharacterEnergyEmergency = 30f; //yet reached, but next event in queue is emergency
	protected float CharacterEnergyClock = 8f;
	protected float CharacterEnergyHeart = 60f;
	protected float CharacterEnergyHit = 25f;
	/// <summary>
	/// Update drains this while the character is alive and not secured, never below 0; at 0 the
	/// character is killed with a hurt-by-enemy reason if hurt within the last 3 seconds, otherwise
	/// with a timeout reason.
	/// </summary>
	protected float CharacterEnergyLossPerSec = 1f;
	protected float CharacterEnergyPercentDie = 0.5f;
	protected float CharacterEnergyShoot = 1f;
	protected int CharacterPointFactorQuestItem = 5;
	protected bool CharacterEnergyActivated = true;
	protected bool CharacterEnergyDisplayPercental = false;

	/// <summary>
	/// When essentials are off, Awake sets both essentials values to 0 and Update skips draining
	/// them.
	/// </summary>
	protected bool CharacterEssentialsActivated = false;
	protected bool CharacterEssentialsDiesWithout = true;
	protected bool CharacterEssentialsRenewedAtRevival = true;
	protected bool CharacterEssentialsAsHitArmor = false;
	protected bool CharacterEssentialsAsMotionSpeed = false;
	protected bool CharacterEssentialsNumeric = false;
	protected float CharacterEssentialsStart = 1f;
	/// <summary>
	/// Starting from 1, essentials drop to 0 in 60 seconds; if CharacterEssentialsDiesWithout is
	/// set, Update then kills the character.
	/// </summary>
	protected float CharacterEssentialLossPerSecond = 1f / 60f;
	protected float CharacterEssentialSupplyPerItem = 1f;
	protected float CharacterEssentialArmorLossFactor = 0.1f; //percentual inverted efficiency of 0..1 strong "actionForces" applied (0.1 = 10% loss)
	protected float CharacterEssentialsEmergency = .3f; //yet reached, but next event in queue is emergency
	
	/// <summary>
	/// Overwritten in Awake by the character's local Y scale.
	/// </summary>
	protected float CharacterBaseScale = 1f;
	protected float CharacterSpeedFactor = 1f;
	protected float CharacterMass = 0.1f;
	protected float CharacterForceFactor = 1f;
	protected float CharacterFallTimeout = 1f;
	
	/// <summary>
	/// Defaults only; Awake always overwrites both from the mode-dependent constants above.
	/// </summary>
	protected float EventTimescaleMin = 1.2f;
	protected float EventTimescaleMax = 2f;
	
	protected float SpawnTimeStar = 1f;
	protected float SpawnTimeClock = 1f;
	protected float SpawnTimeHeart = 80f;
	protected float SpawnTimePresent = 30f;
	protected float SpawnTimeEssential = 5f;
	
	protected int MaxStars = -1;
	protected int MaxClocks = -1;
	protected int MaxHearts = -1;
	protected int MaxPresents = -1;
	protected int MaxEssentials = -1;
	
	protected float LifeTimeStar = 10f;
	protected float LifeTimeClock = 20f;
	protected float LifeTimeHeart = 20f;
	protected float LifeTimePresent = 30f;
	protected float LifeTimeEssential = 20f;
	protected float SpawnRadiusStarFrom = 0.2f;
	protected float SpawnRadiusStarTo = 0.9f;
	protected float SpawnRadiusClockFrom = 0.2f;
	protected float SpawnRadiusClockTo = 0.9f;
	protected float SpawnRadiusHeartFrom = 0.9f;
	protected float SpawnRadiusHeartTo = 0.9f;
	protected float SpawnRadiusPresentFrom = 0.2f;
	protected float SpawnRadiusPresentTo = 0.9f;
	protected float SpawnRadiusEssentialFrom = 0.2f;
	protected float SpawnRadiusEssentialTo = 0.9f;
	protected float SpawnHeightFrom = 1f;
	protected float SpawnHeightTo = 1f;
	protected bool BonusFallToPlatform = true;
	protected bool BonusMustFallToPlatform = true;
	protected bool BonusCollectable = true;
	
	protected bool WeaponAlwaysVisible = false;
	protected bool WeaponCanShoot = false;
	protected bool PrintIndividualHitScores = false;
	protected bool WeaponIsHeavy = true;
	protected bool Sliding = false;

	protected float CharacterFootKickRange = EntitySizeHalf;
	protected float WeaponHitStrengthMultiplier = 1.6f;

	protected bool ThievesDisposingNonBonusTargetObject = true;
	protected float HunterRunningSpeedCoFactor = 0.8f;
	protected float HunterChargeSpeedCoFactor = 1f;
	protected float HunterStepSpeedCoFactor = 0.2f;
	protected float HunterGiveUpTime = 5f;
	protected float HunterEscapeTime = 2f;
	protected float HunterEscapeDistance = 1.5f;
	protected float HunterKickStrength = 17f;
	protected float HunterKickFactorStanding = 0.5f;
	protected float HunterKickTime = 0.5f;
	protected float HunterKickDelayBefore;
	protected float HunterKickDelayAfter = 1.5f;
	protected float ThievesRunSpeedCoFactor = 0.8f;
	protected float ThievesEscapingSpeedCoFactor = 2f;
	protected float ThievesDigestTime = 2;
	protected float ThievesAfterDigestWaitTime = 2;
	protected float ThievesKickDistance = 1.5f;
	protected float ThievesKickStrength = 10f;
	protected float ThievesKickWaitTimeout = 0.5f;
	protected float HawkKickStrength = 18;
	protected float HawkKickDistance = 0.75f;
	
	/// <summary>
	/// Defaults point at the shared static definitions below; Update plays CharAniAchievement on
	/// the character when new achievements arrive.
	/// </summary>
	protected AnimationDefinition CharAniIdle1 = CharAniDef_Breathe;
	protected AnimationDefinition CharAniIdle2 = CharAniDef_LookAround;
	protected AnimationDefinition CharAniWalkSlow = CharAniDef_WalkSleeping;
	protected AnimationDefinition CharAniWalkLoaded = CharAniDef_WalkLoaded;
	protected AnimationDefinition CharAniWalk = CharAniDef_Walk;
	protected AnimationDefinition CharAniRun = CharAniDef_Run;
	protected KickComboDefinition[] CharAnisKick = { StandardKick_Hammer };
	protected AnimationDefinition CharAniFootKick = CharAniDef_FootKick;
	protected AnimationDefinition CharAniShoot = CharAniDef_Throw;
	protected AnimationDefinition CharAniParry = null;
	protected AnimationDefinition CharAniDaze = CharAniDef_Dazed;
	protected AnimationDefinition CharAniHit = CharAniDef_Impact;
	protected AnimationDefinition CharAniFallAlmost = CharAniDef_FallPanic;
	protected AnimationDefinition CharAniFall = CharAniDef_Falling;
	protected AnimationDefinition CharAniRoll = CharAniDef_Rolled;
	protected AnimationDefinition CharAniDie = CharAniDef_Die;
	protected AnimationDefinition CharAniAchievement = CharAniDef_Achievement;
	
	protected AnimationDefinition HunterAniIdle;
	protected AnimationDefinition HunterAniWalk;
	protected AnimationDefinition HunterAniRun;
	protected AnimationDefinition HunterAniStop;
	protected AnimationDefinition HunterAniHit;
	protected AnimationDefinition HunterAniKick;
	protected AnimationDefinition HunterAniDieAtPlace;
	protected AnimationDefinition HunterAniFallDown;

	protected AnimationDefinition ThiefAniIdle;
	protected AnimationDefinition ThiefAniWalk;
	protected AnimationDefinition ThiefAniRun;
	protected AnimationDefinition ThiefAniHit;
	protected AnimationDefinition ThiefAniKick;
	protected AnimationDefinition ThiefAniGrab;
	protected AnimationDefinition ThiefAniGrab2;
	protected AnimationDefinition ThiefAniDieAtPlace;
	protected AnimationDefinition ThiefAniFallDown;
	
	protected AnimationDefinition HawkAniMove;
	protected AnimationDefinition HawkAniTurn;
	protected AnimationDefinition HawkAniKick;
	protected AnimationDefinition HawkAniDieAtPlace;
	protected AnimationDefinition HawkAniFallDown;
	
	/// <summary>
	/// Set in Awake from PlayerProfile.Current; CurrentPlayer and CurrentStats fill these lazily if
	/// read before Awake.
	/// </summary>
	protected PlayerProfile player;
	protected Statistics stats;
	protected int qualityLevel;
	protected bool useJoystick;
	protected bool useRighthandControl;
	protected bool enabledSfx;
	protected bool enabledMusic;
	protected bool enabledVibration;
	/// <summary>
	/// Set on the first Awake so a second Awake call returns at once instead of rebuilding the
	/// state and instantiating markers again.
	/// </summary>
	protected bool initialized = false;

	public static float CharacterControllerTiltTreshold = .0001f; //accelerometer value, not rotation
	public static float CharacterControllerTiltSensitivity = 50f;
	/// <summary>
	/// Static, so Awake's value from the player's accelerator base tilt applies to every instance.
	/// </summary>
	public static float CharacterControllerTiltBalance = 0.13334f;
	public static float CharacterControllerTiltPauseLevel = 0.8f;
	public static float CharacterControllerJoystickTiltSensitivity = 3f;
	
	/// <summary>
	/// Channels are in the 0..1 range, written as byte values divided by 255 where not whole.
	/// </summary>
	public static readonly Color DecalShadow = new Color(.0f, .0f, .0f, .8f);
	public static readonly Color DecalWarn = new Color(1f, 127f/255f, 39f/255f, .9f);
	public static readonly Color DecalWarnCritical = new Color(237f/255f, 28f/255f, 36f/255f, .9f);
	public static readonly Color DecalQuestTarget = new Color(0f, 162f/255f, 232f/255f, .8f);
	public static readonly Color DecalQuestTargetHurry = new Color(163f/255f, 73f/255f, 164f/255f, .8f);
	public static readonly Color DecalSpot = new Color(1f, 242f/255f, 0f, .9f);
	public static readonly Color DecalSpotHurry = new Color(1f, 0f, 0f, .9f);

	protected static float EntityDecalAnimationSizeFactor	= 3f/4f;
	
	/// <summary>
	/// Static definitions shared by all levels; the walk variants share a looping walk sound
	/// flagged to stop with the animation.
	/// </summary>
	protected static readonly AnimationDefinition CharAniDef_Breathe     = new AnimationDefinition("bee_idle_breathe"   ,   10, 1,  1f, false);
	protected static readonly AnimationDefinition CharAniDef_LookAround  = new AnimationDefinition("bee_idle_lookaround",   10, 1,  1f, false);
	protected static readonly AnimationDefinition CharAniDef_WalkSleeping= new AnimationDefinition("bee_walk_sleeping"  ,   10, 2,  1f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_WalkLoaded  = new AnimationDefinition("bee_walk_loaded"    ,   10, 2,  1f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_Walk        = new AnimationDefinition("bee_walk"           ,   10, 2,  1f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_Run         = new AnimationDefinition("bee_run"            ,   10, 2,  1f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_FootKick    = new AnimationDefinition("bee_kick_foot"      ,   30, 3,  1f, true, "actor_footkick", SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_Slam = new AnimationDefinition("bee_kick_hammer"    ,   30, 3,  1f, true, "actor_kick", SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_Throw       = new AnimationDefinition("bee_throw"          ,   30, 3,  1f, true, "actor_footkick", SfxFlags.StopWithAnimation, 1f);
	protected static readonly AnimationDefinition CharAniDef_Blast       = new AnimationDefinition("bee_kick_fireblast" ,   30, 3,  1f, true);
	protected static readonly AnimationDefinition CharAniDef_Dazed       = new AnimationDefinition("bee_dazed"          ,   10, 4,  1f, false);
	protected static readonly AnimationDefinition CharAniDef_Impact      = new AnimationDefinition("bee_impact"         ,   40, 4,  1f, true, "actor_impact", SfxFlags.RandomPitch, 1f);
	protected static readonly AnimationDefinition CharAniDef_FallPanic   = new AnimationDefinition("bee_nearly_falldown",   90, 9,  1.5f, false);
	protected static readonly AnimationDefinition CharAniDef_Rolled      = new AnimationDefinition("bee_rolled"         ,   95, 9,  1f, true, "actor_impact", SfxFlags.RandomPitch, 1f);
	protected static readonly AnimationDefinition CharAniDef_Falling     = new AnimationDefinition("bee_freefall"       ,  100, 9,  2f, false, "actor_impact", SfxFlags.RandomPitch, 1f);
	protected static readonly AnimationDefinition CharAniDef_Die         = new AnimationDefinition("bee_defeated"       ,  101, 9,  1f, true, "actor_impact", SfxFlags.RandomPitch, 1f);
	protected static readonly AnimationDefinition CharAniDef_Achievement = new AnimationDefinition("bee_achievement"   , 1000, 10, 1f, true);
	
	/// <summary>
	/// Timings are written as sixtieths, e.g. 17/60 ≈ 0.283 and 13/60 ≈ 0.217.
	/// </summary>
	protected static readonly KickComboDefinition StandardKick_Hammer = new KickComboDefinition(CharAniDef_Slam, .5f, 17f/60f, 13f/60f);
	protected static readonly KickComboDefinition StandardKick_Foot = new KickComboDefinition(CharAniDef_FootKick, 1f, 26f/60f, 14f/60f);
		/// <summary>
		/// Static, filled in Awake by MenuControlBase from the scene's GUI textures and texts.
		/// </summary>
		protected static float uiDownScaleX = 1f, uiDownScaleY = 1f, uiDownScaleA = 1f; //for android

	/// <summary>
	/// True when the level has no best time yet or the time spent now exceeds it, so a longer time
	/// counts as better; it reads PlayerProfile.Current rather than the cached player.
	/// </summary>
	public virtual bool IsNewHighscore { get { var prior = PlayerProfile.Current.GetHighscore(Level); return (!prior.LevelHasBestTime ? true : (this.stats.TimeSpentInLevel > prior.LevelBestTime)); } }

	/// <summary>
	/// Used in Awake to load level audio and create statistics, and in Update to choose which
	/// bonus-unlocked achievement applies.
	/// </summary>
	public abstract Level Level { get; }
	/// <summary>
	/// Called once per unpaused frame from Update, after character and before bonus objects.
	/// </summary>
	protected abstract void UpdateAllNPCs();
	protected abstract IEnumerable<Transform> LevelCustomEntities { get; }
	protected abstract IEnumerable<Transform> LevelCustomEnemyEntities { get; }
	public abstract QuestEntityType GetQuestEntityType(Transform hit);
	protected abstract QuestEntityType NextRandomQuestItem { get; }
	
// variable state per frame
	protected static float LevelTime;
	/// <summary>
	/// Static; Update clamps the frame step to 0.001..0.0334 seconds, so a long stall counts as at
	/// most about one thirtieth of a second.
	/// </summary>
	protected static float LevelDeltaTime;
	/// <summary>
	/// Runtime easing factor, kept between EventEasingEndFactor and EventEasingStartFactor by
	/// Update.
	/// </summary>
	protected float easing;
	/// <summary>
	/// Set to EventTimescaleMin in Awake; LateUpdate moves Time.timeScale toward it by 0.05 per
	/// frame, scaled to 0 when paused and 0.3 once the character is dead with no energy.
	/// </summary>
	protected float timeBaseScale;
	/// <summary>
	/// Backing field of Paused; Update reads it directly to stop the game logic and silence music.
	/// </summary>
	protected bool paused = false;
	protected bool pausable = true;
	protected bool pauseButtonPressed = false;
	/// <summary>
	/// Counts Update frames up to DropInitialFrames; until then LateUpdate skips shadows and
	/// camera.
	/// </summary>
	private int initialFrames = 0;
	/// <summary>
	/// While non-null, Update stops before game logic and LateUpdate returns after setting the time
	/// scale.
	/// </summary>
	private AsyncOperation loading;
	private float loadingTimeStarted;
	/// <summary>
	/// Frames per second, refreshed by Update at the PerfUpdatesPerSecond rate.
	/// </summary>
	protected float fps = 1f;
	protected int perfFrames;
	protected float perfNext = 0;
	
	protected bool questActive = false;
	/// <summary>
	/// Created in Awake with room for 128 items; questInterval starts at QuestStartInterval.
	/// </summary>
	protected Queue<QuestEntityType> questItems;
	protected float questTimeout;
	protected float questInterval;
	protected int questCombo;
	protected float questLastItem;
	protected Dictionary<int, float> questAnnounced;
	
	/// <summary>
	/// These per-entity maps are keyed by int and all recreated empty in Awake, so entries from an
	/// earlier scene never carry over.
	/// </summary>
	protected Dictionary<int, Transform> entities;
	protected Dictionary<int, float> disposingEntities;
	protected Dictionary<int, EntityForce> forces;
	protected Dictionary<int, float> lastHitTimes;
	protected Dictionary<int, Animation> animations;
	protected Dictionary<int, AnimationDefinition> activeAnimations;
	protected Dictionary<int, AnimationDefinition> newAnimations;
	protected Dictionary<int, AnimationDefinition> queuedAnimations;
	protected Dictionary<int, Dictionary<AnimationDefinition, float>> animationSpeeds;
	protected Dictionary<int, Dictionary<AnimationDefinition, float>> animationStrengths;
	protected bool animationsChanged;
	
	protected Dictionary<int, Dictionary<EventCode, TimedEvent>> timedEvents;
	protected Dictionary<int, Dictionary<EventCode, float>> timedEventsLastTime;

	/// <summary>
	/// Six shadow rows of 12 decals each, with a registered count per row in
	/// shadowDecalsRegistered.
	/// </summary>
	protected Decal[,] shadowDecals;
	protected int[] shadowDecalsRegistered;
	protected Decal[] ringDecals_QuestItems;
	protected Decal[] ringDecals_Dangers;
	protected Decal[] ringDecals_Spots;
	protected int ringDecalsRegistered_QuestItems;
	protected int ringDecalsRegistered_Dangers;
	protected int ringDecalsRegistered_Spots;
	/// <summary>
	/// Four rows of 16, matching markerObjects.
	/// </summary>
	protected Decal[,] markers;
	/// <summary>
	/// Rows without an assigned prototype stay null.
	/// </summary>
	protected GameObject[,] markerObjects;
	protected int[] markersRegistered;
	
//private state phases
	private static List<string> errMsgs;

// GUI screen properties
	protected Font ScoreFont14;
	/// <summary>
	/// Each score font is loaded from Resources under Fonts/Text followed by its size.
	/// </summary>
	protected Font ScoreFont20;
	protected Font ScoreFont24;
	protected Font ScoreFont30;
	protected Font ScoreFont36;
	protected Font ScoreFont48;

// sound references
	protected AudioClip[] MusicBackground;
	/// <summary>
	/// Update layers overlay 1 and 2 only while the base music is MusicBackground; while
	/// CharacterWarn is set and the character lives, the critical overlay replaces overlay 1.
	/// </summary>
	protected AudioClip[] MusicOverlay1;
	protected AudioClip[] MusicOverlay2;
	protected AudioClip[] MusicOverlayCritical;
	protected AudioClip[] MusicQuest;
	protected AudioClip[] MusicGameOver;
	protected AudioClip[] SfxCollectPoint;
	protected AudioClip[] SfxCollectTime;
	protected AudioClip[] SfxCollectHeart;
	protected AudioClip[] SfxWeaponHit;
	
	protected AudioClip[] SfxPlatformOverturn;
	protected AudioClip[] SfxItemFreeze;
	protected AudioClip[] SfxItemUnfreeze;
	protected AudioClip[] SfxItemBurn;
	protected AudioClip[] SfxItemExtinguish;
	
	protected AudioClip[] SfxMessageAchievement;
	protected AudioClip[] SfxMessageFlyin;
	protected AudioClip[] SfxMessageKilled;
	protected AudioClip[] SfxGameWon;
	
	/// <summary>
	/// Recreated empty in Awake together with the freeze and burn time maps.
	/// </summary>
	private Dictionary<int, Transform> iceBlocks;
	private Dictionary<int, float> freezeTimes;
	private Dictionary<int, Transform> fires;
	private Dictionary<int, float> burnTimes;

	/// <summary>
	/// Runtime copies of the camera defaults set in Awake; cameraShake is declared with these.
	/// </summary>
	protected float cameraExtraDistance;
	protected float cameraExtraHeight;
	protected Vector3 cameraLookAt;
	protected float cameraShake = 0f; //camera runtime effect
	protected Quaternion cameraCurrentRotation;
	
	/// <summary>
	/// Reset in Awake so the platform starts upright and balanced.
	/// </summary>
	protected bool platformOverturned = false;
	protected Vector3 platformMassCenterOffset = Vector3.zero;
	protected Vector3 platformCurrentTilt = Vector3.zero;

	/// <summary>
	/// Taken from the character's first child SkinnedMeshRenderer in Awake.
	/// </summary>
	protected Renderer charRenderer;
	protected float charEnergy;
	/// <summary>
	/// Awake starts this at 1 when energy is shown in percent, otherwise at CharacterEnergyStart.
	/// </summary>
	protected float guiEnergy;
	protected float guiPoints;
	protected float charEssentials;
	protected float guiEssentials;
	protected float charSpeedFactor;
	protected Vector3 charSteer = Vector3.zero;
	protected Vector3 charSpeed = Vector3.zero;
	/// <summary>
	/// Awake leaves this true so Paused ignores changes until the drop-in ends and ReviveCharacter
	/// runs; Pause(msgbox) clears it briefly to show the tutorial box.
	/// </summary>
	protected bool charDead = false;
	protected bool charFalling = false;
	protected bool charSecured = false;
	protected float charBlockTime = 0f;
	protected float charDazeTime = 0f;
	protected Vector3[] charWeaponPos;
	protected bool charCanInteract;
	protected bool charArmed = false;
	protected int charCombo;
	protected int charComboStep;
	protected internal DieReason lastDieReason;
	protected Transform charLoaded;
	protected float charLastAction;
	protected float charLastActionContinue;
	protected bool charLastStrongKick;
	protected float charBestHit;
	protected Transform charLastHit;
	protected float charLastHitStrengthNormalized;
	protected float charLastHurt;
	protected Transform charLastHurtBy;
	/// <summary>
	/// Created empty in Awake with room for 16 pairs.
	/// </summary>
	protected List<KeyValuePair<GameObject, Transform>> bullets;
	protected Vector3[] guiEnergyChangesPos;
	protected float[] guiEnergyChangesValue;
	protected float[] guiEnergyChangesTime;
	protected Vector3 guiTargetPos;
	protected bool guiTargetActive;
	/// <summary>
	/// Bottom-corner screen rectangles on the left or right side by hand setting; all are
	/// zero-sized when the joystick is off.
	/// </summary>
	protected Rect steeringWindow, steeringArea, steeringStickArea;
	/// <summary>
	/// Set to -1 in Awake.
	/// </summary>
	protected int steerFinger;

	/// <summary>
	/// Sized from the scene arrays in Awake, one entry per bonus object.
	/// </summary>
	protected BonusState[] starStates;
	protected Transform[] starOwners;
	protected float[] starTimes;
	protected BonusState[] clockStates;
	protected Transform[] clockOwners;
	protected float[] clockTimes;
	protected BonusState[] heartStates;
	protected Transform[] heartOwners;
	protected float[] heartTimes;
	protected BonusState[] presentStates;
	protected float[] presentTimes;
	protected BonusState[] essentialStates;
	protected float[] essentialTimes;
	
	protected float rainTime;
}
