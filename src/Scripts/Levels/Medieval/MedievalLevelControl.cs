/*
 * Runs the medieval level: each frame UpdateAllNPCs advances archers on three towers, three foot
 * knights, a charging tourney knight and a pool of stones that fall onto the platform and can be
 * lifted, kicked or thrown. Each knight and archer is driven by an IEnumerator that the per-frame
 * update advances once with MoveNext and replaces when it ends. The knights' energy and
 * hit-through times, knightsEnraged and the parallel stone arrays are shared by the update
 * methods, the coroutines and the player's kick handling. Awake must run first, because it sizes
 * the archer and stone arrays and stores the tower and archer start positions that every later
 * step reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class MedievalLevelControl : LevelControlBase
{
    // references to important objects
    public Transform[] Stones;
    /// <summary>
    /// Scene references; each HitPoint transform is compared by world position against CharHitPoint
    /// to decide whether a knight's shield or weapon touched the character.
    /// </summary>
    public Transform KnightDefensive;
    public Transform KnightDefensiveShield;
    public Transform KnightDefensiveShieldHitPoint;
    public Transform KnightOffensive;
    public Transform KnightOffensiveWeapon1;
    public Transform KnightOffensiveWeaponHitPoint1;
    public Transform KnightOffensiveWeapon2;
    public Transform KnightOffensiveWeaponHitPoint2;
    public Transform KnightHunter;
    public Transform KnightHunterWeapon;
    public Transform KnightHunterWeaponHitPoint;
    public Vector3 KnightHunterAimOffset = new Vector3(0.0f, 0.0f, 1.3f);
    public Transform TourneyKnight;
    public Transform CharHitPoint;
    public Transform TowerA;
    public Transform TowerB;
    public Transform TowerC;
    public Transform ArcherA;
    public Transform ArcherB;
    public Transform ArcherC;
    public Transform ArrowA;
    public Transform ArrowB;
    public Transform ArrowC;
    public ParticleEmitter ParrySparkle1;
    public ParticleEmitter ParrySparkle2;

    // parameters for gameplay and behaviour
    float SpawnTimeKnightDefensive = 15.0f;
    /// <summary>
    /// Intervals handed to CheckRandomEvent while an entity is absent; SpawnTimeStone is rolled
    /// separately for each disabled stone slot.
    /// </summary>
    float SpawnTimeKnightOffensive = 30.0f;
    float SpawnTimeKnightHunter = 50.0f;
    float SpawnTimeArchers = 20.0f;
    float SpawnTimeTourneyKnight = 30.0f;
    float SpawnTimeStone = 2.0f;
    /// <summary>
    /// Interval for the defensive knight's random charge, which is only rolled inside its move
    /// coroutine.
    /// </summary>
    float RageOccurence = 80.0f;
    /// <summary>
    /// ArcherAfterFireWaitTime counts from the moment an arrow leaves, so it includes the flight;
    /// ArcherRadius is how far an archer looks for bonus entities, and ArcherFireSpeedInSec is the
    /// arrow speed passed to StandardBehaviour_MoveTowards.
    /// </summary>
    float ArcherAfterFireWaitTime = 3.0f; const float ArcherRadius = 6.0f;
    const float ArcherFireSpeedInSec = 8.0f;
    /// <summary>
    /// A stone hit sets a tower's shake end to LevelTime + 4; the offset amplitude falls linearly
    /// from TowerShakeRadius to zero over that time while oscillating at TowerShakeFrequency
    /// radians per second.
    /// </summary>
    const float TowerShakeTime = 4.0f;
    const float TowerShakeRadius = 1.0f;
    const float TowerShakeFrequency = 20.0f;
    /// <summary>
    /// Flat distance from an archer spawn point below which the player counts as standing at a
    /// tower.
    /// </summary>
    const float TowerDeflectRadius = 4.0f;
    const float LiftAction_TotalTime = 1.0f;
    const float StonePushStrength = 3.0f;
    /// <summary>
    /// Each knight starts with EnergyHits × 20 energy (defensive 80, offensive 60, hunter 40), and
    /// a kick's strength is subtracted from it.
    /// </summary>
    float KnightDefensiveEnergyHits = 4.0f;
    float KnightOffensiveEnergyHits = 3.0f;
    float KnightHunterEnergyHits = 2.0f;
    /// <summary>
    /// A kick breaks armour when |strength| / (20 × WeaponHitStrengthMultiplier) reaches 1.1; with
    /// the multiplier of 0.5 set in Awake that is |strength| ≥ 11.
    /// </summary>
    float KnightArmorBreakHitStrength = 1.1f;
    /// <summary>
    /// Per second a knight with positive energy regains this fraction of its maximum, so a nearly
    /// empty bar refills in about 60 s; for the defensive knight that is 80 / 60 ≈ 1.33 per second.
    /// </summary>
    float KnightEnergyRecoveryPerSec = 1.0f / 60.0f;
    /// <summary>
    /// For this many seconds after a hit-through a knight takes full damage and plays its hit
    /// reaction instead of a block; outside that window damage is divided by KnightBlockFactor.
    /// </summary>
    float KnightVulnerabilityTimeAfterHitThrough = 10.0f;
    float KnightBlockFactor = 3.0f;
    /// <summary>
    /// KnightMinAttackPause is the minimum time since the character was last hurt before a knight
    /// starts a kick; KnightCoAttackPause is how long both other knights must have been quiet
    /// before a revenge kick; KnightRevengeLastFightTimeout is how long since the knight's own last
    /// attack.
    /// </summary>
    float KnightMinAttackPause = 5.0f;
    float KnightCoAttackPause = 5.0f;
    float KnightRevengeLastFightTimeout = 10.0f;
    /// <summary>
    /// After knightsEnraged is set, the defensive and offensive knights kick the character from any
    /// range for this many seconds.
    /// </summary>
    float KnightsEnrageTime = 5.0f;
    /// <summary>
    /// Path and wait times handed to BehaveLikeHawkNPC for the tourney knight.
    /// </summary>
    float TourneyKnightPathTime = 5.0f;
    float TourneyKnightWaitTime = 3.0f;

    // keeping track of the enemies' state
    float knightDefensiveEnergy = 0;
    /// <summary>
    /// Above zero the knight is alive; at or below zero its impact coroutine plays the beaten
    /// animation, and at or below -50 (a stone sets -100) the smash animation.
    /// </summary>
    float knightOffensiveEnergy = 0;
    float knightHunterEnergy = 0;
    /// <summary>
    /// LevelTime of each knight's last armour-breaking kick; set to -100 on spawn so a fresh knight
    /// starts armoured.
    /// </summary>
    float knightDefensiveLastHitThrough = 0;
    float knightOffensiveLastHitThrough = 0;
    float knightHunterLastHitThrough = 0;
    /// <summary>
    /// LevelTime at which each knight last started a kick, or for the hunter last moved during a
    /// charge; the other knights read these for their revenge pause.
    /// </summary>
    float knightDefensiveLastAttack = 0;
    float knightOffensiveLastAttack = 0;
    float knightHunterLastAttack = 0;
    /// <summary>
    /// Active behaviour coroutine per knight, advanced once per frame; the matching KnightState
    /// value below records which kind of coroutine it is.
    /// </summary>
    IEnumerator knightDefensiveState;
    IEnumerator knightOffensiveState;
    IEnumerator knightHunterState;
    KnightState knightDefensiveCurrent;
    KnightState knightOffensiveCurrent;
    KnightState knightHunterCurrent;
    /// <summary>
    /// LevelTime of the last enrage event (a knight beaten, a thrown stone hitting an enemy, or a
    /// tower hit); ReviveCharacter resets it to -100.
    /// </summary>
    float knightsEnraged = 0;

    /// <summary>
    /// Start and end of the tourney knight's run and its velocity, kept between frames for
    /// BehaveLikeHawkNPC.
    /// </summary>
    Vector3 tourneyFrom = Vector3.zero;
    Vector3 tourneyTo = Vector3.zero;
    Vector3 tourneyKnightSpeed = Vector3.zero;

    AudioClip[] SfxTourneyKnightSpawn;

    /// <summary>
    /// Indexed 0 to 2 for towers A, B and C; the spawn position and rotation are captured in Awake
    /// so an archer can be put back after falling.
    /// </summary>
    Vector3[] archerSpawnPos;
    Quaternion[] archerSpawnRot;
    Vector3[] archerTowerPos;
    /// <summary>
    /// LevelTime at which each tower stops shaking; while it lies in the future the archer is
    /// knocked off and not respawned.
    /// </summary>
    float[] archerTowerShakes;
    /// <summary>
    /// Per-archer coroutine; null means a fresh one is created on the next update.
    /// </summary>
    IEnumerator[] archerState;

    /// <summary>
    /// Parallel to Stones: start and end of the current flight, the phase value and whether the
    /// player threw the stone.
    /// </summary>
    Vector3[] stoneOrigins;
    Vector3[] stoneTargets;
    /// <summary>
    /// Phase per stone: 0 to 1 while flying on an arc, 1 to 2 while landing, exactly 2 once it lies
    /// on the platform; the knights only look for stones at 2.
    /// </summary>
    float[] stoneLerps;
    /// <summary>
    /// True for stones launched by the player: these shake towers and pass their hits on to the
    /// kick handler. Flying stones that are not thrown crush the character; both kinds flatten
    /// knights in their path.
    /// </summary>
    bool[] stoneThrowns;
    AudioClip[] SfxStoneImpact;
    AudioClip[] SfxStoneHit;
    /// <summary>
    /// Local offset of a lifted stone relative to the character once the lift has finished.
    /// </summary>
    static readonly Vector3 CharacterStoneOffset = new Vector3(0.0f, 0.8f, 0.3f);

    /// <summary>
    /// Tower used by the last spawn; -1 makes the first spawn use tower 0.
    /// </summary>
    int lastSpawnTower = -1;

    static readonly AnimationDefinition KnightDefensiveAniIdle = new AnimationDefinition("footman_shield_spawnidle", 10, 1);
    static readonly AnimationDefinition KnightDefensiveAniWalk = new AnimationDefinition("footman_shield_walk", 20, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightDefensiveAniAttack = new AnimationDefinition("footman_shield_ansturm_idle", 20, 3, 1.0f, false, "footman_attack", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightDefensiveAniKick = new AnimationDefinition("footman_shield_attack_short", 30, 3, 1.0f, true);
    static readonly AnimationDefinition KnightDefensiveAniBlock = new AnimationDefinition("footman_shield_block", 30, 4, 1.0f, true, "footman_parry");
    static readonly AnimationDefinition KnightDefensiveAniHit = new AnimationDefinition("footman_shield_impact", 40, 4, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightDefensiveAniDie = new AnimationDefinition("footman_shield_defeated", 100, 9, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightDefensiveAniSmash = new AnimationDefinition("footman_shield_stoneimpact", 100, 9, 1.0f, true, "footman_impact");

    static readonly AnimationDefinition KnightOffensiveAniIdle = new AnimationDefinition("footman_kombo_spawnidle", 10, 1);
    static readonly AnimationDefinition KnightOffensiveAniWalk = new AnimationDefinition("footman_kombo_walk", 20, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightOffensiveAniFlee = new AnimationDefinition("footman_kombo_runaway", 20, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightOffensiveAniAttack = new AnimationDefinition("footman_kombo_ansturm_idle", 20, 3, 1.0f, false, "footman_attack", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightOffensiveAniKick1 = new AnimationDefinition("footman_kombo_attack", 30, 3, 2.0f, true);
    static readonly AnimationDefinition KnightOffensiveAniKick2 = new AnimationDefinition("footman_kombo_attack1", 30, 3, 2.0f, true);
    static readonly AnimationDefinition KnightOffensiveAniKick3 = new AnimationDefinition("footman_kombo_attack2", 30, 3, 2.0f, true);
    static readonly AnimationDefinition KnightOffensiveAniKickStone = new AnimationDefinition("footman_kombo_stone_kick", 30, 3);
    static readonly AnimationDefinition KnightOffensiveAniBlock = new AnimationDefinition("footman_kombo_parry", 30, 4, 3.0f, true, "footman_parry");
    static readonly AnimationDefinition KnightOffensiveAniHit = new AnimationDefinition("footman_kombo_impact", 40, 4, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightOffensiveAniDie = new AnimationDefinition("footman_kombo_defeated", 100, 9, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightOffensiveAniSmash = new AnimationDefinition("footman_kombo_stoneimpact", 100, 9, 1.0f, true, "footman_impact");

    static readonly AnimationDefinition KnightHunterAniIdle = new AnimationDefinition("footman_2hgoat_spawnidle", 10, 1);
    static readonly AnimationDefinition KnightHunterAniWalk = new AnimationDefinition("footman_2h_walk", 20, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightHunterAniAttack = new AnimationDefinition("footman_2hgoat_charge", 20, 3, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition KnightHunterAniStop = new AnimationDefinition("footman_2hgoat_charge_in_out_idle_breath", 25, 2, 1.0f, true);
    static readonly AnimationDefinition KnightHunterAniKick = new AnimationDefinition("footman_2hgoat_charge_attack", 30, 3, 1.0f, true);
    static readonly AnimationDefinition KnightHunterAniDefend = new AnimationDefinition("footman_2h_attack_fast", 30, 3, 1.0f, true);
    static readonly AnimationDefinition KnightHunterAniBlock = new AnimationDefinition("footman_2h_parry", 40, 4, 1.0f, true, "footman_parry");
    static readonly AnimationDefinition KnightHunterAniHit = new AnimationDefinition("footman_2h_impact", 40, 4, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightHunterAniDie = new AnimationDefinition("footman_2h_defeated", 100, 9, 1.0f, true, "footman_impact");
    static readonly AnimationDefinition KnightHunterAniSmash = new AnimationDefinition("footman_2h_stoneimpact", 100, 9, 1.0f, true, "footman_impact");

    static readonly AnimationDefinition ArcherAniTarget = new AnimationDefinition("marksman_aim", 10, 1, 1.0f, true);
    static readonly AnimationDefinition ArcherAniReload = new AnimationDefinition("marksman_reload", 25, 3, 1.0f, true);
    static readonly AnimationDefinition ArcherAniShoot = new AnimationDefinition("marksman_shoot", 30, 3, 1.0f, true, "archer_shoot", SfxFlags.RandomPitch);
    /// <summary>
    /// Archers reuse the defensive footman's defeated clip when they are knocked off their tower.
    /// </summary>
    static readonly AnimationDefinition ArcherAniFall = new AnimationDefinition("footman_shield_defeated", 100, 9, 1.0f, true, "footman_impact");

    static readonly AnimationDefinition TourneyKnightAniWalk = new AnimationDefinition("knight_charge", 10, 1, 1.0f, false, "knight_gallop", SfxFlags.Loop | SfxFlags.StopWithAnimation);
    static readonly AnimationDefinition TourneyKnightAniTurn = new AnimationDefinition("knight_charge_out_charge_in", 20, 2, 1.0f, true);
    static readonly AnimationDefinition TourneyKnightAniKick = new AnimationDefinition("knight_charge_lanzenstich", 30, 3, 1.0f, true, "footman_attack");
    static readonly AnimationDefinition TourneyKnightAniFall = new AnimationDefinition("knight_defeated", 100, 9, 1.0f, true, "footman_impact");
    /// <summary>
    /// Same clip as TourneyKnightAniFall, differing only in its second argument.
    /// </summary>
    static readonly AnimationDefinition TourneyKnightAniDie = new AnimationDefinition("knight_defeated", 1000, 9, 1.0f, true, "footman_impact");

    /// <summary>
    /// Which coroutine a knight is running: Dead makes the end of the coroutine disable the knight,
    /// Impact blocks new kicks and is not restarted, and Spawning suppresses platform physics.
    /// </summary>
    enum KnightState { Dead = -1, Spawning, Moving, Impact, Kicking }

    /// <summary>
    /// Guarded by initialized so a repeated call does nothing; it installs the medieval character
    /// animations and weapon settings, then allocates all per-archer and per-stone state before
    /// base.Awake.
    /// </summary>
    protected override void Awake()
    {
        if (initialized)
            return;

        // Both idle slots share one definition, as do the slow and loaded walk slots.
        CharAniIdle1 = CharAniIdle2 = new AnimationDefinition("actor_medieval_idle_breathe", 10, 1);
        CharAniWalkSlow = CharAniWalkLoaded = new AnimationDefinition("actor_medieval_walk", 10, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
        CharAniWalk = new AnimationDefinition("actor_medieval_walk", 10, 2, 1.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
        CharAniRun = new AnimationDefinition("actor_medieval_run", 10, 2, 2.0f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);
        // The player's single kick combo; all its time values are written as seconds divided by
        // 0.6, e.g. .25 / .6 ≈ 0.42 and 2.05 / .6 ≈ 3.42.
        CharAnisKick = new KickComboDefinition[]{
			new KickComboDefinition(
				new AnimationDefinition("actor_medieval_kombo1_small", 30, 3, 1.2f, true, "actor_medieval_kombo1_small", SfxFlags.StopWithAnimation), 3.5f, .25f / .6f, 2.05f / .6f, new KeyValuePair<float, float>[]{
					new KeyValuePair<float, float>(.25f / .6f, 1.0f),
					new KeyValuePair<float, float>(.55f / .6f, 1.0f),
					new KeyValuePair<float, float>(.9f / .6f, 1.25f),
					new KeyValuePair<float, float>(1.5f / .6f, 0.3f),
					new KeyValuePair<float, float>(1.67f / .6f, 1.5f),
					new KeyValuePair<float, float>(1.77f / .6f, 0.0f),
					new KeyValuePair<float, float>(1.9f / .6f, 2.0f),
					new KeyValuePair<float, float>(2.05f / .6f, 0.0f),
				},
 1.95f / .6f,
 new KeyValuePair<float, AnimationDefinition>[]{
					new KeyValuePair<float, AnimationDefinition>(.55f / .6f, new AnimationDefinition("actor_medieval_kombo1_small_slash1_out", 31, 3, 1.2f, true)),
					new KeyValuePair<float, AnimationDefinition>(.9f / .6f, new AnimationDefinition("actor_medieval_kombo1_small_slash2_out", 31, 3, 1.2f, true)),
					new KeyValuePair<float, AnimationDefinition>(1.5f / .6f, new AnimationDefinition("actor_medieval_kombo1_small_slash3_out", 31, 3, 1.2f, true))
				})
		};
        CharAniParry = new AnimationDefinition("actor_medieval_parry", 30, 4);
        CharAniDaze = new AnimationDefinition("actor_medieval_knockout", 10, 4, 1.0f, false, "actor_impact", SfxFlags.RandomPitch);
        CharAniHit = new AnimationDefinition("actor_medieval_impact", 40, 4, 1.0f, true, "actor_impact", SfxFlags.RandomPitch);
        CharAniFallAlmost = new AnimationDefinition("actor_medieval_nearlyfalldown", 90, 9, 1.5f, false);
        CharAniFall = new AnimationDefinition("actor_medieval_nearlyfalldown", 100, 9, 2.0f, false, "actor_impact", SfxFlags.RandomPitch);
        CharAniDie = new AnimationDefinition("actor_medieval_defeated", 101, 9, 1.0f, true, "actor_impact", SfxFlags.RandomPitch);
        // This level has no roll animation.
        CharAniRoll = null;
        CharAniAchievement = new AnimationDefinition("actor_medieval_achievement", 1000, 10, 1.0f, true);
        // The Hawk slots receive the tourney knight's clips; UpdateTourneyKnight drives that
        // knight through BehaveLikeHawkNPC.
        HawkAniMove = TourneyKnightAniWalk;
        HawkAniTurn = TourneyKnightAniTurn;
        HawkAniKick = TourneyKnightAniKick;
        HawkAniDieAtPlace = TourneyKnightAniDie;
        HawkAniFallDown = TourneyKnightAniFall;

        // character stats
        CharacterForceFactor = .5f;
        // Used to clamp knight targets and spawn points to the platform, and stones start their
        // fall at twice this distance.
        PlatformSurfaceRadius = 7.9800005f;
        WeaponIsHeavy = false;
        WeaponAlwaysVisible = true;
        // Halves the weapon strength; UpdateCharacter_HandleKickHit normalises by 20 × this value,
        // so a kick of strength 10 counts as 1.0.
        WeaponHitStrengthMultiplier = .5f;

        // effects
        if (ParrySparkle1)
            ParrySparkle1.emit = false;
        // The parry sparkles start switched off and are only shown through the Sparkle calls on
        // blocks and stone kicks.
        if (ParrySparkle2)
            ParrySparkle2.emit = false;

        // The tourney path starts empty and is filled when the knight first spawns.
        tourneyFrom = tourneyTo = tourneyKnightSpeed = Vector3.zero;

        SfxTourneyKnightSpawn = AnimationDefinition.LoadAudio("knight_spawn", Level, "tourney-knight spawning");

        // Start transforms are captured once; the archer arrays have a fixed size of three,
        // matching towers A to C.
        archerSpawnPos = new Vector3[]{ ArcherA.localPosition, ArcherB.localPosition, ArcherC.localPosition };
        archerSpawnRot = new Quaternion[]{ ArcherA.localRotation, ArcherB.localRotation, ArcherC.localRotation };
        archerState = new IEnumerator[3];
        archerTowerPos = new Vector3[]{ TowerA.localPosition, TowerB.localPosition, TowerC.localPosition };
        archerTowerShakes = new float[3];

        // Stone state arrays take the length of Stones, so Stones must be assigned before Awake
        // and keep its size.
        stoneOrigins = new Vector3[Stones.Length];
        stoneTargets = new Vector3[Stones.Length];
        stoneLerps = new float[Stones.Length];
        stoneThrowns = new bool[Stones.Length];
        SfxStoneImpact = AnimationDefinition.LoadAudio("stone_impact", Level, "stone spawn");
        SfxStoneHit = AnimationDefinition.LoadAudio("stone_hit", Level, "stone was hit");

        // Base setup runs after every array and clip above exists.
        base.Awake();
    }

    public override Level Level
    {
        get { return global::Level.Medieval; }
    }

    // AI
    protected override void UpdateAllNPCs()
    {
        // Knights update before UpdateStones, so they see stone phases from the previous frame,
        // and energy a stone sets this frame is acted on by the knight's next update.
        UpdateArchers();
        UpdateKnightDefensive();
        UpdateKnightOffensive();
        UpdateKnightHunter();
        UpdateTourneyKnight();

        UpdateStones();
    }
    protected override void UpdateCamera()
    {
        // The camera rises near towers: 4 plus, for each tower, 4 × (1 − min(1, flat distance /
        // 5)); e.g. 2.5 from tower A and 5 or more from the others gives 4 + 0.5 × 4 = 6.
        Vector3 cameraTarget = Camera.position;
        cameraTarget.y = 0.0f;

        Vector3 pos1 = TowerA.position;
        pos1.y = 0.0f;

        Vector3 pos2 = TowerB.position;
        pos2.y = 0.0f;

        Vector3 pos3 = TowerC.position;
        pos3.y = 0.0f;

        CameraExtraHeight = 4.0f + (1.0f - Mathf.Min(1.0f, (pos1 - cameraTarget).magnitude / 5.0f)) * 4.0f
        + (1.0f - Mathf.Min(1.0f, (pos2 - cameraTarget).magnitude / 5.0f)) * 4.0f + (1.0f - Mathf.Min(1.0f, (pos3 - cameraTarget).magnitude / 5.0f)) * 4.0f;
        // Distance and move speed are fixed values set each frame before base.UpdateCamera reads
        // them.
        CameraExtraDistance = 3.0f;
        CameraMoveSpeed = 2.0f;

        base.UpdateCamera();
    }
    protected override void UpdateCharacter()
    {
        // Base movement runs first; everything after applies only while a stone is carried in
        // charLoaded.
        base.UpdateCharacter();

        if (charLoaded)
        {
            // position of held object
            var state = CheckEntityEvent(Character, EventCode.ActionLift, TimedEventFlags.None, LiftAction_TotalTime);
            // During the 1 s lift the stone moves each frame by its remaining distance × dt / 1 s,
            // so it eases in; once the timed event has expired it snaps to CharacterStoneOffset.
            switch(state)
            {
                case TimedEventState.InInterval: charLoaded.localPosition = Vector3.MoveTowards(charLoaded.localPosition, CharacterStoneOffset, (CharacterStoneOffset - charLoaded.localPosition).magnitude / LiftAction_TotalTime * LevelDeltaTime); break;
                case TimedEventState.Expired: charLoaded.localPosition = CharacterStoneOffset; break;
            }

            // stone-shooting target
            int index = Array.IndexOf(Stones, charLoaded);
            // Aim point 3 ahead of the character and 0.75 up; UpdateStones draws it as a spot
            // while the stone is carried.
            stoneTargets[index] = Character.localPosition + Character.TransformDirection(Vector3.forward * 3.0f) + new Vector3(0.0f, 0.75f, 0.0f);

            // Any force on the character ends the lift and drops the stone: reparented to the
            // platform, it flies from its current spot to 1 unit ahead (3 / 3) as a thrown stone,
            // so it can still hurt enemies, and both weapons are enabled again.
            if (GetForce(Character) != null)
            {
                // after being hurt, drop the stone in front of the player
                CheckEntityEvent(Character, EventCode.ActionLift, TimedEventFlags.EndIfExisting, 0.0f);

                charLoaded.parent = Platform;
                stoneOrigins[index] = charLoaded.localPosition;
                stoneTargets[index] = Character.localPosition + Character.TransformDirection(Vector3.forward * 3.0f / 3.0f);
                stoneLerps[index] = 0.0f;
                stoneThrowns[index] = true;
                charLoaded = null;
                if(Weapon) EnableEntity(Weapon);
                if(Weapon2) EnableEntity(Weapon2);
            }
        }
    }
    protected override bool UpdateCharacter_StartKick()
    {
        return base.UpdateCharacter_StartKick();
    }
    /// <summary>
    /// Kicks on a stone may launch it at a tower; kicks on a knight lose energy after rate and
    /// armour checks; all other hits, and stones that are not launched, go to the base handler.
    /// </summary>
    protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
    {
        int stoneIndex;

        if ((stoneIndex = Array.IndexOf(Stones, hit)) != -1)
        {
            // find closest archer
            int closestArcher = -1;
            // Picks the archer spawn whose flat direction best matches the character's facing by
            // dot product; the start value of -1 lets any direction but a directly opposite one
            // win.
            float closestArcherDist = -1.0f;
            for (int i = 0; i < 3; ++i)
            {
                Vector3 archerDir = archerSpawnPos[i] - Character.localPosition;
                archerDir.y = 0.0f;
                archerDir.Normalize();

                float dot = Vector3.Dot(archerDir, Character.forward);
                if (dot > closestArcherDist)
                {
                    closestArcherDist = dot;
                    closestArcher = i;
                }
            }

			// Launches only if the facing is within about 45.6° (dot > 0.7) and the stone is not
			// already thrown; it then flies from where it lies to that archer's spawn point, where
			// the tower test in UpdateStones can trigger.
			if (closestArcher != -1 && closestArcherDist > .7f && !stoneThrowns[stoneIndex])
			{
				stoneOrigins[stoneIndex] = Stones[stoneIndex].localPosition;
				stoneLerps[stoneIndex] = 0.0f;
				stoneTargets[stoneIndex] = archerSpawnPos[closestArcher];
				stoneThrowns[stoneIndex] = true;
				PlaySound(Stones[stoneIndex].position, SfxStoneHit);
				PlaySound(Stones[stoneIndex], SfxStoneImpact, true);
			}
			else
			{
				// the stone; handle default kick action
				base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
			}

            // Sparkles at the player's first weapon hit point on every stone kick, launched or
            // not.
            if (WeaponHitPoints.Length > 0)
            {
                Sparkle(ParrySparkle1, WeaponHitPoints[0].position, 0);
                Sparkle(ParrySparkle2, WeaponHitPoints[0].position, 0);
            }
        }
        else
        {
            // With the multiplier of 0.5 this is |strength| / 10, e.g. strength 12 gives 1.2,
            // enough to break armour.
            float hitStrengthNormalized = Mathf.Abs(strength) / (20.0f * WeaponHitStrengthMultiplier);

            if (hit == KnightDefensive)
            {
                if (knightDefensiveEnergy <= 0)
                    return;

                // Per-target rate limit: a hit within 0.2 s of the time recorded in lastHitTimes
                // is dropped with no damage and no base handling.
                int hitId = hit.GetInstanceID();
                if (lastHitTimes.ContainsKey(hitId) && LevelTime - lastHitTimes[hitId] < .2f)
                    return; // do not hurt the target too often

                // armor is defenseless
                bool params_armor = (LevelTime - knightDefensiveLastHitThrough < KnightVulnerabilityTimeAfterHitThrough);

                // armor can be broken
                if (hitStrengthNormalized >= KnightArmorBreakHitStrength)
                {
                    if (!params_armor)
                    {
                        params_armor = true;
                        PrintScore(KnightDefensive.position, Localized.Get(ResItem.ShieldBroken), 30.0f, Color.blue);
                    }

                    knightDefensiveLastHitThrough = LevelTime;
                }

                // Example with an armoured knight: strength 9 normalises to 0.9, breaks nothing
                // and deals 9 / 3 = 3; strength 12 breaks armour, stamps LastHitThrough and deals
                // 12, and for the next 10 s even weak hits deal full damage.
                if (!params_armor)
                    strength /= KnightBlockFactor;

                // Energy may go below zero here; the impact coroutine treats ≤ 0 as beaten and ≤
                // -50 as smashed.
                knightDefensiveEnergy -= strength;
            }
            else if (hit == KnightOffensive)
            {
                // Same checks for the offensive knight, whose break message is ArmorBroken instead
                // of ShieldBroken.
                if (knightOffensiveEnergy <= 0)
                    return;

                int hitId = hit.GetInstanceID();
                if (lastHitTimes.ContainsKey(hitId) && LevelTime - lastHitTimes[hitId] < .2f)
                    return; // do not hurt the target too often

                // armor is defenseless
                bool params_armor = (LevelTime - knightOffensiveLastHitThrough < KnightVulnerabilityTimeAfterHitThrough);

                // armor can be broken
                if (hitStrengthNormalized >= KnightArmorBreakHitStrength)
                {
                    if (!params_armor)
                    {
                        params_armor = true;
                        PrintScore(KnightOffensive.position, Localized.Get(ResItem.ArmorBroken), 30.0f, Color.blue);
                    }

                    knightOffensiveLastHitThrough = LevelTime;
                }

                if (!params_armor)
                    strength /= KnightBlockFactor;

                knightOffensiveEnergy -= strength;
            }
            else if (hit == KnightHunter)
            {
                if (knightHunterEnergy <= 0)
                    return;

                int hitId = hit.GetInstanceID();
                if (lastHitTimes.ContainsKey(hitId) && LevelTime - lastHitTimes[hitId] < .2f)
                    return; // do not hurt the target too often

                // armor is defenseless
                bool params_armor = (LevelTime - knightHunterLastHitThrough < KnightVulnerabilityTimeAfterHitThrough);

                // armor can be broken
                if (hitStrengthNormalized >= KnightArmorBreakHitStrength)
                {
                    if (!params_armor)
                    {
                        params_armor = true;
                        PrintScore(KnightHunter.position, Localized.Get(ResItem.ArmorBroken), 30.0f, Color.blue);
                    }

                    knightHunterLastHitThrough = LevelTime;
                }

                if (!params_armor)
                    strength /= KnightBlockFactor;

                knightHunterEnergy -= strength;
            }

            // Reached for knight hits that passed the checks above, with the possibly reduced
            // strength, and for any other entity.
            base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
        }
    }
    protected override void UpdateCharacter_EndKick(bool printScore)
    {
        base.UpdateCharacter_EndKick(false); // never print scores such as 'Busted.'
    }

    /// <summary>
    /// Tests the flat distance from the player to each archer spawn in turn, stopping at the first
    /// within TowerDeflectRadius (4); the result becomes the base's clamp flag.
    /// </summary>
    protected override void UpdateCharacter_HandleAlignment(bool clamp)
    {
        // alignment is clamped while the player is close to one of the towers
        bool hiding;

        Vector3 playerPos = Character.localPosition;
        playerPos.y = 0.0f;

        Vector3 archerPos = archerSpawnPos[0];
        archerPos.y = 0.0f;
        hiding = (archerPos - playerPos).magnitude < TowerDeflectRadius;

        if (!hiding)
        {
            archerPos = archerSpawnPos[1];
            archerPos.y = 0.0f;
            hiding = (archerPos - playerPos).magnitude < TowerDeflectRadius;

            if (!hiding)
            {
                archerPos = archerSpawnPos[2];
                archerPos.y = 0.0f;
                hiding = (archerPos - playerPos).magnitude < TowerDeflectRadius;
            }
        }

        base.UpdateCharacter_HandleAlignment(hiding);
    }

    /// <summary>
    /// Per tower: while shaking, animates the tower and knocks the archer off; otherwise respawns a
    /// missing archer on a random event and advances its coroutine.
    /// </summary>
    void UpdateArchers()
    {
        Transform[] archers = { ArcherA, ArcherB, ArcherC };
        Transform[] arrows = { ArrowA, ArrowB, ArrowC };

        for (int i = 0; i < 3; ++i)
        {
            Transform archer = archers[i];
            Transform arrow = arrows[i];

            if (archerTowerShakes[i] > LevelTime)
            {
                // tower was hit by a stone; the archer falls down
                float towerShake = ((archerTowerShakes[i] - LevelTime) / TowerShakeTime) * TowerShakeRadius;
                // Shake offset decays linearly, e.g. with 1 s of the 4 s left the amplitude is
                // 0.25; x and y follow sin(LevelTime × 20) and z the cosine, with y scaled by 0.1
                // and z by 0.5, added to the tower's stored start position.
                Transform tower = (new Transform[]{ TowerA, TowerB, TowerC })[i];
                tower.localPosition = archerTowerPos[i] + tower.TransformDirection(new Vector3(
                    Mathf.Sin(LevelTime * TowerShakeFrequency) * towerShake,
                    (Mathf.Sin(LevelTime * TowerShakeFrequency) * towerShake) * 0.1f,
                    Mathf.Cos(LevelTime * TowerShakeFrequency) * towerShake * 0.5f));

                // The backward and upward push is applied only while the archer has no force yet;
                // archer and arrow are then registered for disposal after 2 s.
                Animate(archer, ArcherAniFall);
                if (GetForce(archer) == null)
                    ApplyForce(archer, -archer.forward * 20.0f + Vector3.up * 2.0f, 0.0f);

                RegisterDisposal(archer, 2.0f);
                RegisterDisposal(arrow, 2.0f);
            }
            else
            {
                // check whether an archer should be re-spawned
                if (!IsEntityEnabled(archer))
                {
                    // Maps the tower index to its quest type; default shares case 0.
                    QuestEntityType type;
                    switch (i)
                    {
                        default:
                        case 0: type = QuestEntityType.ArcherA; break;
                        case 1: type = QuestEntityType.ArcherB; break;
                        case 2: type = QuestEntityType.ArcherC; break;
                    }

                    // A missing archer stays away until the random spawn event fires.
                    if (!CheckRandomEvent(EventCode.SpawnArcher, SpawnTimeArchers, type) || archerTowerShakes[i] > LevelTime)
                        continue;

                    // start state
                    archerState[i] = null;

                    // enable archer, hide arrow
                    EnableEntity(archer);
                    // Setting the coroutine to null above makes the block below start a fresh
                    // cycle for the respawned archer.
                    DisableEntity(arrow);

                    // return home
                    archer.localPosition = archerSpawnPos[i];
                    archer.localRotation = archerSpawnRot[i];
                }

                // advance state
                if (archerState[i] == null || !archerState[i].MoveNext())
                    archerState[i] = UpdateArchers_Coroutine(archer, arrow);

                // A null or finished coroutine is replaced and the new one first runs on the next
                // frame. Marking and the spawn-point shadow are refreshed for every archer that is
                // present or has just respawned.
                MarkIfQuestItem(archer, 1.5f);
                MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, archerSpawnPos[i], true, 0.0f);
            }
        }
    }

    /// <summary>
    /// Endless cycle of reload, aim, fire and wait. Aiming repeats while the chosen target is the
    /// character, so an arrow is only shot once a bonus entity lies within ArcherRadius of the
    /// archer.
    /// </summary>
    IEnumerator UpdateArchers_Coroutine(Transform archer, Transform arrow)
    {
        // Copied once per coroutine, so a change to ArcherAfterFireWaitTime applies from the
        // archer's next respawn.
        float FireWaitAfter = ArcherAfterFireWaitTime;

        // reset state
        DisableEntity(arrow);

        while (true)
        {
            // reload
            EndAnimations(archer);
            Animate(archer, ArcherAniReload);
            {
                float t = LevelTime + 2.0f;
                while (LevelTime < t)
                    yield return null;
            }

            // prefer bonus items over the character
            Transform target;
            do
            {
                // find a target in range
                Transform targetInRange;
                // Bonus entities within 6 units take priority; with none the character is aimed
                // at, but the loop condition keeps the archer aiming instead of shooting.
                target = targetInRange = GetPlatformObjectAt(archer.localPosition, ArcherRadius, ActiveAvailableBonusEntities);
				if (!target)
				{
					target = Character;
				}

                // calculate direction to target
                Vector3 dir = (target.localPosition - new Vector3(0, target.localPosition.y, 0)) - (archer.localPosition - new Vector3(0, archer.localPosition.y, 0));
                // Both positions lose their y before the difference, so the archer turns only in
                // the horizontal plane.
                dir.Normalize();

                // look at target
                {
                    float t = LevelTime + 2.0f; // aiming takes at least two seconds
                    Animate(archer, ArcherAniTarget);
                    // Turns at 125° per second until facing within about 8° (dot ≥ 0.99), then
                    // waits out the rest of the 2 s minimum started above.
                    while (Vector3.Dot(archer.forward, dir) < 0.99f)
                    {
                        archer.localRotation = Quaternion.RotateTowards(archer.localRotation, Quaternion.LookRotation(dir), 125.0f * LevelDeltaTime);
                        yield return null;
                    }

                    while (LevelTime < t)
                        yield return null;
                }
            }
            while (target == Character);

            // fire
            Animate(archer, ArcherAniShoot);
            {
                // Short 0.2 s shoot animation before the arrow leaves.
                float t = LevelTime + 0.2f;
                while (LevelTime < t)
                    yield return null;
            }

            // shoot
            {
                // The wait deadline is set before the flight starts; targetPos is fixed at launch,
                // so the arrow flies to where the target was then.
                float t = LevelTime + FireWaitAfter;
                Vector3 targetPos = target.localPosition;
                EnableEntity(arrow);
                arrow.localPosition = archer.localPosition;
                arrow.localRotation = Quaternion.LookRotation(targetPos - arrow.localPosition, Vector3.up);
                // Moves the arrow at ArcherFireSpeedInSec until StandardBehaviour_MoveTowards
                // reports arrival.
                while (!StandardBehaviour_MoveTowards(arrow, targetPos, ArcherFireSpeedInSec, false, false, false))
                    yield return null;

                DisableEntity(arrow);

                // might have hit a player
                Transform hit = GetPlatformObjectAt(arrow.localPosition, 1.5f, EnumerateEntities(ActiveBonusEntities, new Transform[]{ Character }));
                // Checks what lies within 1.5 of the landing point: a collectable star, clock or
                // heart becomes Stolen with the archer as owner, and the character is knocked
                // along the arrow direction with strength 6.
                if (hit)
                {
                    int id;
                    if ((id = Array.IndexOf(Stars, hit)) != -1)
                    {
                        if (starStates[id] == BonusState.Collectable)
                        {
                            starStates[id] = BonusState.Stolen;
                            starOwners[id] = archer;
                        }
                    }
                    else if ((id = Array.IndexOf(Clocks, hit)) != -1)
                    {
                        if (clockStates[id] == BonusState.Collectable)
                        {
                            clockStates[id] = BonusState.Stolen;
                            clockOwners[id] = archer;
                        }
                    }
                    else if ((id = Array.IndexOf(Hearts, hit)) != -1)
                    {
                        if (heartStates[id] == BonusState.Collectable)
                        {
                            heartStates[id] = BonusState.Stolen;
                            heartOwners[id] = archer;
                        }
                    }
                    else if (hit == Character)
                    {
                        KickCharacter(arrow.forward * 6.0f, 1.0f, true, arrow);
                    }
                }

                while (LevelTime < t)
                    yield return null;
            }

            // An extra frame passes before the next reload.
            yield return null;
        }
    }

    /// <summary>
    /// Each frame: spawns the knight at the next free tower when absent, forces the Impact
    /// coroutine on any force or energy ≤ 0, forces a kick when enraged or close, then advances the
    /// current coroutine and chooses the next when it ends. UpdateKnightOffensive follows the same
    /// pattern.
    /// </summary>
    void UpdateKnightDefensive()
    {
        float params_idle = KnightsEnrageTime;
        float params_attack = KnightMinAttackPause;
        float params_coattack = KnightCoAttackPause;
        float params_revenge = KnightRevengeLastFightTimeout;

        // spawn defensive knight
        if (!IsEntityEnabled(KnightDefensive))
        {
            if (CheckRandomEvent(EventCode.SpawnKnightDefensive, SpawnTimeKnightDefensive, QuestEntityType.KnightDefensive))
            {
                EnableEntity(KnightDefensive);

                Vector3 spawnAt;
                Vector3 spawnTo;
                Quaternion spawnRot;
                // The knight walks in from spawnAt to spawnTo, the tower's point clamped to the
                // platform edge.
                GetFreeTowerSpawnPos(out spawnAt, out spawnTo, out spawnRot);

                KnightDefensive.localPosition = spawnAt;
                KnightDefensive.localRotation = spawnRot;

                // Full energy, 4 × 20 = 80.
                knightDefensiveEnergy = KnightDefensiveEnergyHits * 20.0f;

                // initial state
                knightDefensiveCurrent = KnightState.Spawning;
                knightDefensiveState = UpdateKnightDefensive_Spawn_Coroutine(spawnTo);

                // last event
                knightDefensiveLastHitThrough = -100.0f;
                // -100 puts both times far in the past: the knight starts armoured and its revenge
                // timeout has already run out.
                knightDefensiveLastAttack = -100.0f;
            }
            else return;
        }

        // Impact is started once and not restarted while running, so repeated forces during the
        // reaction do not reset it.
        if (GetForce(KnightDefensive) != null || knightDefensiveEnergy <= 0)
        {
            // hit or beaten; skip current state
            if (knightDefensiveCurrent != KnightState.Impact)
            {
                knightDefensiveCurrent = KnightState.Impact;
                knightDefensiveState = UpdateKnightDefensive_Impact_Coroutine();
            }
        }
        else if (!charDead)
        {
            // Kicks when the knights were enraged in the last 5 s or the character is within 1.5,
            // but not while already kicking or reacting, and only if the character was last hurt
            // more than 5 s ago.
            if (LevelTime - knightsEnraged < params_idle || (Character.localPosition - KnightDefensive.localPosition).magnitude < 1.5f)
            {
                // I W I L L   H U R T   Y O U
                if (knightDefensiveCurrent != KnightState.Kicking && knightDefensiveCurrent != KnightState.Impact && LevelTime - charLastHurt > params_attack)
                {
                    knightDefensiveCurrent = KnightState.Kicking;
                    knightDefensiveState = UpdateKnightDefensive_Kick_Coroutine();
                }
            }
        }

        // next state
        if (knightDefensiveState == null || !knightDefensiveState.MoveNext())
        {
            // The coroutine has finished: Dead disables the knight and returns before physics and
            // marking. After Impact a revenge kick is chosen when this knight has not attacked for
            // 10 s, the character is within EntitySizeTriple and neither other knight attacked in
            // the last 5 s; otherwise the knight goes back to moving.
            bool revenge = false;

            if (knightDefensiveCurrent == KnightState.Dead)
            {
                DisableEntity(KnightDefensive);
                knightDefensiveState = null;
                return;
            }
            else if (knightDefensiveCurrent == KnightState.Impact && LevelTime - knightDefensiveLastAttack > params_revenge && !charDead)
            {
                // back, e~vil spirit!
                if ((Character.localPosition - KnightDefensive.localPosition).magnitude < EntitySizeTriple && LevelTime - knightOffensiveLastAttack > params_coattack && LevelTime - knightHunterLastAttack > params_coattack)
                {
                    knightDefensiveCurrent = KnightState.Kicking;
                    knightDefensiveState = UpdateKnightDefensive_Kick_Coroutine();
                    revenge = true;
                }
            }

            if (!revenge)
            {
                knightDefensiveCurrent = KnightState.Moving;
                knightDefensiveState = UpdateKnightDefensive_Move_Coroutine();
            }
        }

        // physics + quest
        if (knightDefensiveCurrent != KnightState.Spawning)
			ApplyPlatformPhysics(KnightDefensive, 0.05f, true);

        // Platform physics was applied just above in every state except Spawning, while the spawn
        // coroutine alone places the knight.
        MarkIfQuestItem(KnightDefensive, 1.5f);
        // After the shadow, positive energy regains 1/60 of 80 per second (about 1.33) up to 80,
        // while a beaten knight's energy stays where it is.
        MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, KnightDefensive.localPosition, true, 0.75f);

        // recover energy
        if (knightDefensiveEnergy > 0)
            knightDefensiveEnergy = Mathf.Min(knightDefensiveEnergy + KnightEnergyRecoveryPerSec * KnightDefensiveEnergyHits * 20.0f * LevelDeltaTime, KnightDefensiveEnergyHits * 20.0f);

        // Deflect separates the knight from the character; the offensive knight also deflects the
        // defensive one and the hunter both others, so each knight pair is handled once per frame.
        Deflect(KnightDefensive.localPosition, false, 0.5f, KnightDefensive, EnumerateEntities(new Transform[]{ Character }));
    }
    /// <summary>
    /// Same flow as UpdateKnightDefensive with the offensive knight's energy (3 × 20 = 60),
    /// coroutines and clips; its revenge check compares its own last attack and those of the
    /// defensive and hunter knights.
    /// </summary>
    void UpdateKnightOffensive()
    {
        float params_idle = KnightsEnrageTime;
        float params_attack = KnightMinAttackPause;
        float params_coattack = KnightCoAttackPause;
        float params_revenge = KnightRevengeLastFightTimeout;

        // spawn offensive knight
        if (!IsEntityEnabled(KnightOffensive))
        {
            if (CheckRandomEvent(EventCode.SpawnKnightOffensive, SpawnTimeKnightOffensive, QuestEntityType.KnightOffensive))
            {
                EnableEntity(KnightOffensive);

                Vector3 spawnAt;
                Vector3 spawnTo;
                Quaternion spawnRot;
                GetFreeTowerSpawnPos(out spawnAt, out spawnTo, out spawnRot);

                KnightOffensive.localPosition = spawnAt;
                KnightOffensive.localRotation = spawnRot;

                knightOffensiveEnergy = KnightOffensiveEnergyHits * 20.0f;

                // initial state
                knightOffensiveCurrent = KnightState.Spawning;
                knightOffensiveState = UpdateKnightOffensive_Spawn_Coroutine(spawnTo);

                // last event
                knightOffensiveLastHitThrough = -100.0f;
                knightOffensiveLastAttack = -100.0f;
            }
            else return;
        }

        if (GetForce(KnightOffensive) != null || knightOffensiveEnergy <= 0)
        {
            // hit or beaten; skip current state
            if (knightOffensiveCurrent != KnightState.Impact)
            {
                knightOffensiveCurrent = KnightState.Impact;
                knightOffensiveState = UpdateKnightOffensive_Impact_Coroutine();
            }
        }
        else if (!charDead)
        {
            if (LevelTime - knightsEnraged < params_idle || (Character.localPosition - KnightOffensive.localPosition).magnitude < 1.5f)
            {
                // I W I L L   H U R T   Y O U
                if (knightOffensiveCurrent != KnightState.Kicking && knightOffensiveCurrent != KnightState.Impact && LevelTime - charLastHurt > params_attack)
                {
                    knightOffensiveCurrent = KnightState.Kicking;
                    knightOffensiveState = UpdateKnightOffensive_Kick_Coroutine();
                }
            }
        }

        // next state
        if (knightOffensiveState == null || !knightOffensiveState.MoveNext())
        {
            bool revenge = false;

            if (knightOffensiveCurrent == KnightState.Dead)
            {
                DisableEntity(KnightOffensive);
                knightOffensiveState = null;
                return;
            }
            else if (knightOffensiveCurrent == KnightState.Impact && LevelTime - knightOffensiveLastAttack > params_revenge && !charDead)
            {
                // back, e~vil spirit!
                if ((Character.localPosition - KnightOffensive.localPosition).magnitude < EntitySizeTriple && LevelTime - knightDefensiveLastAttack > params_coattack && LevelTime - knightHunterLastAttack > params_coattack)
                {
                    knightOffensiveCurrent = KnightState.Kicking;
                    knightOffensiveState = UpdateKnightOffensive_Kick_Coroutine();
                    revenge = true;
                }
            }

            if (!revenge)
            {
                knightOffensiveCurrent = KnightState.Moving;
                knightOffensiveState = UpdateKnightOffensive_Move_Coroutine();
            }
        }

        // physics + quest
        if (knightOffensiveCurrent != KnightState.Spawning)
			ApplyPlatformPhysics(KnightOffensive, 0.05f, true);

        MarkIfQuestItem(KnightOffensive, 1.5f);
        MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, KnightOffensive.localPosition, true, 0.75f);

        // recover energy
        if (knightOffensiveEnergy > 0)
            knightOffensiveEnergy = Mathf.Min(knightOffensiveEnergy + KnightEnergyRecoveryPerSec * KnightOffensiveEnergyHits * 20.0f * LevelDeltaTime, KnightOffensiveEnergyHits * 20.0f);

        Deflect(KnightOffensive.localPosition, false, 0.5f, KnightOffensive, EnumerateEntities(new Transform[]{ Character, KnightDefensive }));
    }
    /// <summary>
    /// Like the other knights but with no kick or enrage override: its attacks live inside the move
    /// coroutine, which runs until an impact interrupts it, and when a coroutine ends it returns to
    /// moving unless dead.
    /// </summary>
    void UpdateKnightHunter()
    {
        // spawn hunter knight
        if (!IsEntityEnabled(KnightHunter))
        {
            if (CheckRandomEvent(EventCode.SpawnKnightHunter, SpawnTimeKnightHunter, QuestEntityType.KnightHunter))
            {
                EnableEntity(KnightHunter);

                Vector3 spawnAt;
                Vector3 spawnTo;
                Quaternion spawnRot;
                GetFreeTowerSpawnPos(out spawnAt, out spawnTo, out spawnRot);

                KnightHunter.localPosition = spawnAt;
                KnightHunter.localRotation = spawnRot;

                knightHunterEnergy = KnightHunterEnergyHits * 20.0f;

                // initial state
                knightHunterCurrent = KnightState.Spawning;
                knightHunterState = UpdateKnightHunter_Spawn_Coroutine(spawnTo);

                // last event
                knightHunterLastHitThrough = -100.0f;
                knightHunterLastAttack = -100.0f;
            }
            else return;
        }

        if (GetForce(KnightHunter) != null || knightHunterEnergy <= 0)
        {
            // hit or beaten; skip current state
            if (knightHunterCurrent != KnightState.Impact)
            {
                knightHunterCurrent = KnightState.Impact;
                knightHunterState = UpdateKnightHunter_Impact_Coroutine();
            }
        }

        // next state
        if (knightHunterState == null || !knightHunterState.MoveNext())
        {
            if (knightHunterCurrent == KnightState.Dead)
            {
                DisableEntity(KnightHunter);
                knightHunterState = null;
                return;
            }

            // The hunter has no revenge branch; every finished coroutine except Dead leads back to
            // moving.
            knightHunterCurrent = KnightState.Moving;
            knightHunterState = UpdateKnightHunter_Move_Coroutine();
        }

        // physics + quest
        if (knightHunterCurrent != KnightState.Spawning)
			ApplyPlatformPhysics(KnightHunter, 0.05f, true);

        MarkIfQuestItem(KnightHunter, 1.5f);
        MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, KnightHunter.localPosition, true, 0.75f);

        // recover energy
        if (knightHunterEnergy > 0)
            knightHunterEnergy = Mathf.Min(knightHunterEnergy + KnightEnergyRecoveryPerSec * KnightHunterEnergyHits * 20.0f * LevelDeltaTime, KnightHunterEnergyHits * 20.0f);

        Deflect(KnightHunter.localPosition, false, 0.5f, KnightHunter, EnumerateEntities(new Transform[]{ Character, KnightDefensive, KnightOffensive }));
    }

    /// <summary>
    /// Walks toward spawnTo with speed 0.3 for at most 5 s, then idles 2 s; when this ends the
    /// update switches the knight to Moving and platform physics starts.
    /// </summary>
    IEnumerator UpdateKnightDefensive_Spawn_Coroutine(Vector3 spawnTo)
    {
        {
            float t = LevelTime + 5.0f;
            while (LevelTime < t && !StandardBehaviour_MoveTowards(KnightDefensive, spawnTo, 0.3f, false, false, false))
            {
                Animate(KnightDefensive, KnightDefensiveAniWalk);
                yield return null;
            }

            t = LevelTime + 2.0f;
            EndAnimations(KnightDefensive);
            Animate(KnightDefensive, KnightDefensiveAniIdle);
            while (LevelTime < t)
                yield return null;
        }
    }
    IEnumerator UpdateKnightOffensive_Spawn_Coroutine(Vector3 spawnTo)
    {
        {
            float t = LevelTime + 5.0f;
            while (LevelTime < t && !StandardBehaviour_MoveTowards(KnightOffensive, spawnTo, 0.3f, false, false, false))
            {
                Animate(KnightOffensive, KnightOffensiveAniWalk);
                yield return null;
            }

            t = LevelTime + 2.0f;
            EndAnimations(KnightOffensive);
            Animate(KnightOffensive, KnightOffensiveAniIdle);
            while (LevelTime < t)
                yield return null;
        }
    }
    IEnumerator UpdateKnightHunter_Spawn_Coroutine(Vector3 spawnTo)
    {
        {
            float t = LevelTime + 5.0f;
            while (LevelTime < t && !StandardBehaviour_MoveTowards(KnightHunter, spawnTo, 0.3f, false, false, false))
            {
                Animate(KnightHunter, KnightHunterAniWalk);
                yield return null;
            }

            // The hunter idles 5 s after its walk-in instead of 2 s.
            t = LevelTime + 5.0f;
            EndAnimations(KnightHunter);
            Animate(KnightHunter, KnightHunterAniIdle);
            while (LevelTime < t)
                yield return null;
        }
    }

    /// <summary>
    /// Endless: each frame places the knight beside the landed stone closest to where the character
    /// is heading, turns it to face the character, and on a random rage event charges the character
    /// for up to 10 s.
    /// </summary>
    IEnumerator UpdateKnightDefensive_Move_Coroutine()
    {
        Vector3 velocity = Vector3.zero;

        while (true)
        {
            // While the character is dead the knight only idles.
            if (charDead)
            {
                Animate(KnightDefensive, KnightDefensiveAniIdle);
                yield return null;
                continue;
            }

            // Predicted character position: current position plus charSpeed × 20.
            Vector3 charAt = Character.localPosition + charSpeed * 20;

            // find the landed stone closest to where the character is heading
            float best = PlatformSurfaceRadius * 2.0f;
            // Only stones lying on the platform (phase 2) count, and the search starts at twice
            // the radius so any such stone qualifies.
            Transform stone = null;
			for (int i = 0, l = Stones.Length; i < l; i++)
			{
                var s = Stones[i];
                if (stoneLerps[i] != 2)
                    continue;

                float d = (s.localPosition - charAt).magnitude;
                if (IsEntityEnabled(s) && d < best)
                {
                    stone = s;
                    best = d;
                }
            }

            // The target is 1 unit from the stone toward the predicted position, between stone and
            // character; with no stone the knight holds its place. It is then flattened, clamped
            // to the radius and set on the surface.
            Vector3 target = stone ? stone.localPosition - (stone.localPosition - charAt).normalized * 1.0f : KnightDefensive.localPosition;
            target.y = 0.0f;
            target = Vector3.ClampMagnitude(target, PlatformSurfaceRadius);
            target.y = GetPlatformSurface(target);

            // Walks only when more than 1.5 from the target, with the walk animation speed
            // velocity.magnitude / (1.6 × dt); otherwise idles.
            if ((target - KnightDefensive.localPosition).magnitude > 1.5f && !StandardBehaviour_MoveTowards(KnightDefensive, target, ref velocity, 5.0f, true, true, false))
                Animate(KnightDefensive, KnightDefensiveAniWalk, velocity.magnitude / (1.6f * LevelDeltaTime));
            else Animate(KnightDefensive, KnightDefensiveAniIdle);

            StandardBehaviour_RotateTowards(KnightDefensive, Character.localPosition - KnightDefensive.localPosition, true, false);

            // Rage: chases the character with speed 3 until it arrives, 10 s pass or the character
            // dies.
            if (CheckRandomEvent(EventCode.ActionSpecial1, RageOccurence))
            {
                float t = LevelTime + 10.0f;
                while (LevelTime < t && !charDead && !StandardBehaviour_MoveTowards(KnightDefensive, Character.localPosition, ref velocity, 3.0f, true, true, false))
                {
                    Animate(KnightDefensive, KnightDefensiveAniAttack);
                    yield return null;
                }
            }

            yield return null;
        }
    }
    /// <summary>
    /// Endless: walks to the nearest landed stone, kicks it toward the platform edge when within
    /// 1.3, and charges the character when that stone is within 3 of both the knight and the
    /// character.
    /// </summary>
    IEnumerator UpdateKnightOffensive_Move_Coroutine()
    {
        Vector3 velocity = Vector3.zero;

        while (true)
        {
            // find the closest landed stone
            float best = PlatformSurfaceRadius * 2.0f;
            Transform stone = null;
            int stoneIndex = -1;
			for (int i = 0, l = Stones.Length; i < l; i++)
			{
                var s = Stones[i];
                if (stoneLerps[i] != 2)
                    continue;

                float d = (s.localPosition - KnightOffensive.localPosition).magnitude;
                if (IsEntityEnabled(s) && d < best)
                {
                    stone = s;
                    best = d;
                    stoneIndex = i;
                }
            }

            // With no landed stone the target is the knight's own position, so it stays put.
            Vector3 target = stone ? stone.localPosition : KnightOffensive.localPosition;

            {
                float t = LevelTime + 10.0f;
                if (LevelTime < t && !StandardBehaviour_MoveTowards(KnightOffensive, target, ref velocity, 10.0f, true, true, false))
                    Animate(KnightOffensive, KnightOffensiveAniWalk, velocity.magnitude / (1.6f * LevelDeltaTime));
            }

            // Kick sequence: 0.8 s windup, launch, then 0.7 s recovery.
            if (stone && best < 1.3f)
            {
                // kick stone away
                EndAnimations(KnightOffensive);
                Animate(KnightOffensive, KnightOffensiveAniKickStone);

                {
                    float t = LevelTime + 0.8f;
                    while (LevelTime < t)
                        yield return null;
                }

                // The stone is launched only if its phase is still 2 after the windup.
                if (stoneLerps[stoneIndex] == 2)
                {
                    stoneOrigins[stoneIndex] = Stones[stoneIndex].localPosition;
                    stoneLerps[stoneIndex] = 0.0f;
                    // Target is the point 10 from the platform centre in the direction from knight
                    // to stone, past the 7.98 radius; e.g. a stone at (2, 0, 0) kicked by a knight
                    // at (1, 0, 0) heads to (10, 0, 0).
                    stoneTargets[stoneIndex] = (stoneOrigins[stoneIndex] - KnightOffensive.localPosition).normalized * 10.0f;
                    // Not thrown: while flying it can crush the character and flattens knights in
                    // its path, but it does not shake towers.
                    stoneThrowns[stoneIndex] = false;
                    PlaySound(stone.position, SfxStoneHit);
                    PlaySound(stone, SfxStoneImpact, true);
                }

                {
                    float t = LevelTime + .7f;
                    while (LevelTime < t)
                        yield return null;
                }
            }

            // Charges only while the stone is within 3 of the knight and of the character; best is
            // the distance measured before any kick in this pass.
            if (stone && best < 3.0f && !charDead)
            {
                if ((stone.localPosition - Character.localPosition).magnitude < 3.0f)
                {
                    // - STRIKE!
                    float t = LevelTime + 10.0f;
                    while (LevelTime < t && !StandardBehaviour_MoveTowards(KnightOffensive, Character.localPosition, ref velocity, 5.0f, true, true, false))
                    {
                        Animate(KnightOffensive, KnightOffensiveAniAttack);
                        yield return null;
                    }
                }
            }

            yield return null;
        }
    }
    /// <summary>
    /// Endless: unless the character is dead or immune, charges for HunterGiveUpTime toward a lead
    /// point, may grab and fling the character, then stands 4 s swinging at a close character.
    /// </summary>
    IEnumerator UpdateKnightHunter_Move_Coroutine()
    {
        // Charges at twice the character's move speed.
        float ChargeSpeed = CharacterMoveSpeedPerSec * CharacterSpeedFactor * 2.0f;
        float ChargeTime = HunterGiveUpTime;

        while (true)
        {
            if (charDead || stats.IsImmune)
            {
                Animate(KnightHunter, KnightHunterAniIdle);
                yield return null;
                continue;
            }

            // charge at the character
            {
                float t = LevelTime + ChargeTime;
                while (LevelTime < t)
                {
                    // Lead target charSpeed × 20 ahead of the character, flattened and clamped to
                    // the platform radius.
                    Vector3 target = !charDead ? Character.localPosition + charSpeed * 20 : Vector3.zero;
                    target.y = 0.0f;
                    target = Vector3.ClampMagnitude(target, PlatformSurfaceRadius);

                    Vector3 distance = target - KnightHunter.localPosition;
                    distance.y = 0.0f;

                    // Each frame still spent moving counts as an attack for the other knights'
                    // co-attack pause.
                    if (!StandardBehaviour_MoveTowards(KnightHunter, target, ChargeSpeed, true, true, false, KnightHunterAimOffset))
                    {
                        // keep charging
                        knightHunterLastAttack = LevelTime;
                        Animate(KnightHunter, KnightHunterAniAttack);
                    }
                    else if (GetForce(KnightHunter) == null)
                    {
                        // Arrived and not under force: grabs only if the character's hit point is
                        // within 2 of the weapon hit point.
                        if ((CharHitPoint.position - KnightHunterWeaponHitPoint.position).magnitude < 2.0f)
                        {
                            // grab the character
                            Animate(KnightHunter, KnightHunterAniKick);
                            StopForce(Character);
                            BlockCharacter(1.0f);
                            SetCharacterDazed(1.0f);
                            // Reusing t for the 2.5 s hold ends the charge loop right after the
                            // throw, since its deadline has then passed.
                            t = LevelTime + 2.5f;
                            while (LevelTime < t)
                            {
                                // The character's world position is set to the weapon each frame,
                                // so it is carried along.
                                Character.position = KnightHunterWeaponHitPoint.position; // follow weapon
                                yield return null;
                            }

                            // Flung away from the hunter with strength 20.
                            KickCharacter((Character.localPosition - KnightHunter.localPosition).normalized * 20.0f, 0.0f, true, KnightHunter);
                        }
                    }
                    yield return null;
                }

                // stop and defend
                t = LevelTime + 4.0f;
                // The stand phase lasts 4 s; a swing starts only if the character is within 1.5
                // and was last hurt more than 5 s ago.
                Animate(KnightHunter, KnightHunterAniStop);
                while (LevelTime < t)
                {
                    if ((Character.localPosition - KnightHunter.localPosition).magnitude < 1.5f && LevelTime - charLastHurt > KnightMinAttackPause)
                    {
                        Animate(KnightHunter, KnightHunterAniDefend);
                        float t2 = LevelTime + 1.0f;
                        while (LevelTime < t2)
                        {
                            StandardBehaviour_RotateTowards(KnightHunter, Character.localPosition - KnightHunter.localPosition, true, false);
                            // Hit window 0.3 to 0.5 s into the 1 s swing, while 0.7 to 0.5 s
                            // remain.
                            if (t2 - LevelTime < .7f && t2 - LevelTime > .5f)
                            {
                                if ((CharHitPoint.position - KnightHunterWeaponHitPoint.position).magnitude < 1.5f)
                                {
                                    // The knock vector is the offset times 20 × clamp01(d / 1.5),
                                    // so its size is 20 × d² / 1.5: d = 0.75 gives 7.5, and it
                                    // nears 30 as d approaches 1.5. Only one hit per swing.
                                    KickCharacter((CharHitPoint.position - KnightHunterWeaponHitPoint.position) * (20.0f * Mathf.Clamp01((CharHitPoint.position - KnightHunterWeaponHitPoint.position).magnitude / 1.5f)), 0.0f, true, KnightHunter);
                                    break;
                                }
                            }

                            yield return null;
                        }
                    }

                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Picks one reaction from energy and armour state; only the smash and beaten branches set
    /// Dead, and when the others end the update chooses revenge or moving.
    /// </summary>
    IEnumerator UpdateKnightDefensive_Impact_Coroutine()
    {
        float t;

        // A stone sets energy to -100, which leads here.
        if (knightDefensiveEnergy <= -50.0f)
        {
            // RIP
            Animate(KnightDefensive, KnightDefensiveAniSmash);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
                yield return null;

            knightDefensiveCurrent = KnightState.Dead;
        }
        else if (knightDefensiveEnergy <= 0.0f)
        {
            // I LOSE
            PrintScore(KnightDefensive.position, Localized.Get(ResItem.Beaten), 30.0f, Color.blue);
            // Beating a knight enrages the defensive and offensive knights for KnightsEnrageTime.
            knightsEnraged = LevelTime;
            Animate(KnightDefensive, KnightDefensiveAniDie);
            t = LevelTime + 3.0f;
            while (LevelTime < t)
                yield return null;

            knightDefensiveCurrent = KnightState.Dead;
        }
        else if (LevelTime - knightDefensiveLastHitThrough > KnightVulnerabilityTimeAfterHitThrough)
        {
            // I PROTECT MYSELF
            if (WeaponHitPoints.Length > 0)
            {
                // Block branch: no hit-through in the last 10 s; the sparkles appear at the
                // player's weapon hit point.
                Sparkle(ParrySparkle1, WeaponHitPoints[0].position, 0);
                Sparkle(ParrySparkle2, WeaponHitPoints[0].position, 0);
            }
            PrintScore(KnightDefensive.position, Localized.Get(ResItem.Blocked), 10.0f, Color.white);

            // raise shield
            EndAnimations(KnightDefensive);
            Animate(KnightDefensive, KnightDefensiveAniBlock);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightDefensive, Character.localPosition - KnightDefensive.localPosition, true, false);
                yield return null;
            }
        }
        else
        {
            // hit through
            PrintScore(KnightDefensive.position, Localized.Get(ResItem.Strike), 10.0f + charLastHitStrengthNormalized * 20.0f, Color.white);

            // hit reaction
            EndAnimations(KnightDefensive);
            // Hit-through shows a Strike score of 10 + charLastHitStrengthNormalized × 20, e.g.
            // 0.5 gives 20; the defensive knight recoils 1 s, the other knights 2 s.
            Animate(KnightDefensive, KnightDefensiveAniHit);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightDefensive, Character.localPosition - KnightDefensive.localPosition, true, false);
                yield return null;
            }
        }
    }
    /// <summary>
    /// Same reactions as the defensive knight, shown as Parried when blocking and with a 2 s hit
    /// reaction.
    /// </summary>
    IEnumerator UpdateKnightOffensive_Impact_Coroutine()
    {
        float t;

        if (knightOffensiveEnergy <= -50.0f)
        {
            // RIP
            Animate(KnightOffensive, KnightOffensiveAniSmash);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
                yield return null;

            knightOffensiveCurrent = KnightState.Dead;
        }
        else if (knightOffensiveEnergy <= 0.0f)
        {
            // I LOSE
            PrintScore(KnightOffensive.position, Localized.Get(ResItem.Beaten), 30.0f, Color.blue);
            knightsEnraged = LevelTime;
            Animate(KnightOffensive, KnightOffensiveAniDie);
            t = LevelTime + 3.0f;
            while (LevelTime < t)
                yield return null;

            knightOffensiveCurrent = KnightState.Dead;
        }
        else if (LevelTime - knightOffensiveLastHitThrough > KnightVulnerabilityTimeAfterHitThrough)
        {
            // YOU SHALL NOT PASS!
            if (WeaponHitPoints.Length > 0)
            {
                Sparkle(ParrySparkle1, WeaponHitPoints[0].position, 0);
                Sparkle(ParrySparkle2, WeaponHitPoints[0].position, 0);
            }

            PrintScore(KnightOffensive.position, Localized.Get(ResItem.Parried), 10.0f, Color.white);

            // parry
            EndAnimations(KnightOffensive);
            Animate(KnightOffensive, KnightOffensiveAniBlock);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightOffensive, Character.localPosition - KnightOffensive.localPosition, true, false);
                yield return null;
            }
        }
        else
        {
            // hit through
            PrintScore(KnightOffensive.position, Localized.Get(ResItem.Strike), 10.0f + charLastHitStrengthNormalized * 20.0f, Color.white);

            // hit reaction
            EndAnimations(KnightOffensive);
            Animate(KnightOffensive, KnightOffensiveAniHit);
            t = LevelTime + 2.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightOffensive, Character.localPosition - KnightOffensive.localPosition, true, false);
                yield return null;
            }
        }
    }
    /// <summary>
    /// Same reactions again for the hunter, with a 2 s hit reaction.
    /// </summary>
    IEnumerator UpdateKnightHunter_Impact_Coroutine()
    {
        float t;

        if (knightHunterEnergy <= -50.0f)
        {
            // RIP
            Animate(KnightHunter, KnightHunterAniSmash);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
                yield return null;

            knightHunterCurrent = KnightState.Dead;
        }
        else if (knightHunterEnergy <= 0.0f)
        {
            // I LOSE
            PrintScore(KnightHunter.position, Localized.Get(ResItem.Beaten), 30.0f, Color.blue);
            knightsEnraged = LevelTime;
            Animate(KnightHunter, KnightHunterAniDie);
            t = LevelTime + 3.0f;
            while (LevelTime < t)
                yield return null;

            knightHunterCurrent = KnightState.Dead;
        }
        else if (LevelTime - knightHunterLastHitThrough > KnightVulnerabilityTimeAfterHitThrough)
        {
            // YOU SHALL NOT PASS!
            if (WeaponHitPoints.Length > 0)
            {
                Sparkle(ParrySparkle1, WeaponHitPoints[0].position, 0);
                Sparkle(ParrySparkle2, WeaponHitPoints[0].position, 0);
            }

            PrintScore(KnightHunter.position, Localized.Get(ResItem.Parried), 10.0f, Color.white);

            // turn to character
            EndAnimations(KnightHunter);
            Animate(KnightHunter, KnightHunterAniBlock);
            t = LevelTime + 1.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightHunter, Character.localPosition - KnightHunter.localPosition, true, false);
                yield return null;
            }
        }
        else
        {
            // hit through
            PrintScore(KnightHunter.position, Localized.Get(ResItem.Strike), 10.0f + charLastHitStrengthNormalized * 20.0f, Color.white);

            // hit reaction
            EndAnimations(KnightHunter);
            Animate(KnightHunter, KnightHunterAniHit);
            t = LevelTime + 2.0f;
            while (LevelTime < t)
            {
                StandardBehaviour_RotateTowards(KnightHunter, Character.localPosition - KnightHunter.localPosition, true, false);
                yield return null;
            }
        }
    }

    /// <summary>
    /// One-second shield bash: closes in at character speed until the shield hit point is within
    /// 0.5 of the character, then hits once and stops following.
    /// </summary>
    IEnumerator UpdateKnightDefensive_Kick_Coroutine()
    {
        // Stamped at the start, so the revenge and co-attack pauses count from when the kick
        // began.
        knightDefensiveLastAttack = LevelTime;

        float CatchUpSpeedPerSec = CharacterMoveSpeedPerSec * CharacterSpeedFactor;

        float t = LevelTime + 1.0f;
        bool hit = false;

        EndAnimations(KnightDefensive);
        Animate(KnightDefensive, KnightDefensiveAniKick);

        while (LevelTime < t)
        {
            if (!hit)
            {
                StandardBehaviour_MoveTowards(KnightDefensive, Character.localPosition, CatchUpSpeedPerSec, true, true, false);

				var charHitPos = CharHitPoint.position;
				Vector3 hitDist = charHitPos - KnightDefensiveShieldHitPoint.position;
                if ((hitDist).magnitude < 0.5f)
                {
                    // Knocks with 10 (20 × .5), then StopForce and a fresh push of 1.5 × radius ≈
                    // 11.97 along the same direction replace that force, with 0.5 s of block and
                    // daze.
                    KickCharacter(hitDist.normalized * 20.0f * .5f, 0.0f, true, KnightDefensive);
                    StopForce(Character);
                    ApplyForce(Character, hitDist.normalized * PlatformSurfaceRadius * 1.5f, 0.0f);
                    BlockCharacter(0.5f);
                    SetCharacterDazed(0.5f);
                    hit = true;
                }
            }

            yield return null;
        }
    }
    /// <summary>
    /// A random combo of 3 or 4 s that hits through two weapon points, followed by up to 3 s of
    /// fleeing.
    /// </summary>
    IEnumerator UpdateKnightOffensive_Kick_Coroutine()
    {
        knightOffensiveLastAttack = LevelTime;

        float CatchUpSpeedPerSec = CharacterMoveSpeedPerSec * CharacterSpeedFactor;

        float t;
        AnimationDefinition ani;
        // Range(0, 3) returns 0, 1 or 2; 0 falls to default.
        switch (UnityEngine.Random.Range(0, 3))
        {
            default:
                t = LevelTime + 3.0f;
                ani = KnightOffensiveAniKick1;
                break;
            case 1:
                t = LevelTime + 4.0f;
                ani = KnightOffensiveAniKick2;
                break;
            case 2:
                t = LevelTime + 4.0f;
                ani = KnightOffensiveAniKick3;
                break;
        }
        // Weapon positions from the previous frame; each frame's displacement gives the hit
        // direction and strength.
        var weaponHitPos1 = KnightOffensiveWeaponHitPoint1.position;
        var weaponHitPos2 = KnightOffensiveWeaponHitPoint2.position;
        // Starting at 0 allows a hit at once; later hits are at least 0.25 s apart.
        float lastHit = 0;

        EndAnimations(KnightOffensive);
        Animate(KnightOffensive, ani);

        while (LevelTime < t)
        {
            StandardBehaviour_MoveTowards(KnightOffensive, Character.localPosition, CatchUpSpeedPerSec, true, true, false);

			var charHitPos = CharHitPoint.position;

            Vector3 hitDist1 = KnightOffensiveWeaponHitPoint1.position - weaponHitPos1;
            Vector3 hitDist2 = KnightOffensiveWeaponHitPoint2.position - weaponHitPos2;
            weaponHitPos1 = KnightOffensiveWeaponHitPoint1.position;
            weaponHitPos2 = KnightOffensiveWeaponHitPoint2.position;

            if (LevelTime - lastHit > 0.25f)
            {
                if ((charHitPos - weaponHitPos1).magnitude < 0.75f)
                {
                    // Strength is displacement × 40, clamped to 0.1 to 20: a 0.2 move in one frame
                    // gives 8, a 0.6 move is capped at 20. Weapon 2 is only tested when weapon 1
                    // is out of range.
                    float strength = Mathf.Clamp(hitDist1.magnitude * 20.0f * 2.0f, 0.1f, 20.0f);
                    KickCharacter(hitDist1.normalized * strength, 0.0f, true, KnightOffensive);
                    lastHit = LevelTime;
                }
                else if ((charHitPos - weaponHitPos2).magnitude < 0.75f)
                {
                    float strength = Mathf.Clamp(hitDist2.magnitude * 20.0f * 2.0f, 0.1f, 20.0f);
                    KickCharacter(hitDist2.normalized * strength, 0.0f, true, KnightOffensive);
                    lastHit = LevelTime;
                }
            }

            yield return null;
        }

        // flee from player
        {
            t = LevelTime + 3.0f;

            // Retreat point: a random offset within EntitySizeTriple around the character, on the
            // platform surface; the flee ends early on arrival.
            Vector3 by = Character.localPosition + UnityEngine.Random.insideUnitSphere * EntitySizeTriple;
            by.y = 0.0f;
            by = Vector3.ClampMagnitude(by, PlatformSurfaceRadius);
            by.y = GetPlatformSurface(by);
            while (LevelTime < t)
            {
                Animate(KnightOffensive, KnightOffensiveAniFlee);
                if (StandardBehaviour_MoveTowards(KnightOffensive, by, CatchUpSpeedPerSec, true, true, false))
                    break;

                yield return null;
            }
        }
    }

    /// <summary>
    /// Spawns the knight at the next free tower and lets BehaveLikeHawkNPC run it from the tower's
    /// edge point across to the opposite side.
    /// </summary>
    void UpdateTourneyKnight()
    {
        // Local copies of the path and wait times handed to the hawk behaviour.
        float TourneyKnightPathTime = this.TourneyKnightPathTime;
        float TourneyKnightWaitTime = this.TourneyKnightWaitTime;
        bool createNextSpawn = false;

        if (!IsEntityEnabled(TourneyKnight))
        {
            if (!CheckRandomEvent(EventCode.SpawnTourneyKnight, SpawnTimeTourneyKnight, QuestEntityType.TourneyKnight, new Transform[]{ TourneyKnight }))
                return;

            EnableEntity(TourneyKnight);

            Vector3 spawnAt;
            Vector3 spawnTo;
            Quaternion spawnRot;
            GetFreeTowerSpawnPos(out spawnAt, out spawnTo, out spawnRot);

            tourneyFrom = spawnTo;
            // The far end mirrors the start through the centre at platform radius; e.g. a start of
            // (5, 0, 5) gives about (-5.64, 0, -5.64).
            tourneyTo = -tourneyFrom.normalized * PlatformSurfaceRadius;

            // True only on the spawn frame.
            createNextSpawn = true;
            PlaySound(TourneyKnight, SfxTourneyKnightSpawn, true);
        }

        // Marks and shadows the knight only while BehaveLikeHawkNPC returns true.
        if (BehaveLikeHawkNPC(TourneyKnight, tourneyFrom, tourneyTo, TourneyKnightPathTime, TourneyKnightWaitTime, ref tourneyKnightSpeed, createNextSpawn, false, false, true, 0.05f, true))
        {
            MarkIfQuestItem(TourneyKnight, 1.5f);
            MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, TourneyKnight.localPosition, true, 1.5f);
        }
    }

    /// <summary>
    /// Per stone: spawns on a random event, then acts by phase: flight (below 1), landing (1 to 2,
    /// over the platform), lying, or carried by the character.
    /// </summary>
    void UpdateStones()
    {
        for (int i = 0, l = Stones.Length; i < l; i++)
        {
            var stone = Stones[i];

            // spawn
            if (!IsEntityEnabled(stone))
            {
                // Each disabled slot rolls its own spawn event.
                if (!CheckRandomEvent(EventCode.SpawnStone, SpawnTimeStone))
                    continue;

                EnableEntity(stone);

                stoneLerps[i] = 0.0f;

                // Lands at a random platform point and starts at twice the radius outward in the
                // same direction, raised by EntityDropHeight, so it arcs in from outside.
                Vector3 stoneFrom = GetRandomPlatformSpawnPosition(0.2f, 0.8f);
                stoneFrom.y = GetPlatformSurface(stoneFrom);
                stoneTargets[i] = stoneFrom;
                stoneThrowns[i] = false;
                stone.parent = Platform;
                stone.localPosition = stoneOrigins[i] = (stoneFrom).normalized * PlatformSurfaceRadius * 2.0f + new Vector3(0.0f, EntityDropHeight, 0.0f);
                stone.localRotation = Quaternion.identity;
                PlaySound(stone, SfxStoneImpact, true);
            }

            // check whether the entity can collide with someone/something
            bool loaded = (charLoaded == stone);
            bool thrown = stoneThrowns[i];
            // The phase is read once; the branches below use this frame's starting value even
            // after stoneLerps is updated.
            float stoneDelta = stoneLerps[i];

            if (!loaded && stoneDelta < 1.0f)
            {
                // trajectory
                float BaseStoneMinDelta = .1f;
                float BaseStoneMaxDelta = 1.0f;
                float BaseStoneThrowStretch = 1.0f;
                Vector3 tgtPos = stoneTargets[i] - stoneOrigins[i];
                // The phase rate comes from this clamp times 0.25, doubled for thrown stones, and
                // is applied per second below.
                float stoneDeltaDist = Mathf.Clamp(BaseStoneMinDelta, BaseStoneMaxDelta, BaseStoneThrowStretch - tgtPos.magnitude / PlatformSurfaceRadius) * 0.25f * (thrown ? 2.0f : 1.0f);
                stoneLerps[i] = Mathf.Clamp01(stoneDelta + stoneDeltaDist * LevelDeltaTime);
                // Arc: a straight lerp from origin to target plus a hump of sin(π × phase) × 2,
                // peaking 2 high at phase 0.5.
                stone.localPosition = Vector3.Lerp(stoneOrigins[i], stoneTargets[i], stoneDelta) + new Vector3(0, Mathf.Sin(stoneDelta * Mathf.PI) * 2.0f, 0.0f);

                // draw target
                Vector3 localizedSourcePos1 = Platform.InverseTransformPoint(Platform.position + stoneTargets[i]);
                // The target spot is drawn with a last argument of 0 for thrown stones and 1
                // otherwise.
                MarkSpot(localizedSourcePos1, false, 1.2f, thrown ? 0.0f : 1.0f);

                // draw shadow
                localizedSourcePos1 = Platform.InverseTransformPoint(stone.position + new Vector3(0, 0.1f, 0));
                MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, localizedSourcePos1, true, 1.2f);

                if (!thrown)
                {
                    // A stone not thrown by the player kills the character within 1.2 of its
                    // current position, height included.
                    if ((Character.localPosition - stone.localPosition).magnitude < 1.2f)
                    {
                        // RIP
                        KillCharacter(stone, DieReason.HitByRunningBear);
                    }
                }

                // hit enemies
                foreach (var hit in GetWorldObjectsAt(stone.position, 1.2f, false, new Transform[]{ TourneyKnight, KnightDefensive, KnightOffensive, KnightHunter }, true))
                {
                    // Knights in range with positive energy are set to -100, so their Impact
                    // smashes them; knights already at or below zero are skipped. Any other hit,
                    // here the tourney knight, is disabled.
                    if (hit == KnightDefensive)
                    {
                        if (knightDefensiveEnergy > 0.0f)
                        {
                            knightDefensiveEnergy = -100.0f;
                        }
                        else continue;
                    }
                    else if (hit == KnightOffensive)
                    {
                        if (knightOffensiveEnergy > 0.0f)
                        {
                            knightOffensiveEnergy = -100.0f;
                        }
                        else continue;
                    }
                    else if (hit == KnightHunter)
                    {
                        if (knightHunterEnergy > 0.0f)
                        {
                            knightHunterEnergy = -100.0f;
                        }
                        else continue;
                    }
                    else
                    {
                        DisableEntity(hit);
                    }

                    if (thrown)
                    {
                        // Only player-thrown stones enrage the knights and pass the hit on with
                        // strength 20; a knight just set to -100 returns at the handler's energy
                        // check, so only other hits such as the tourney knight reach the base
                        // handler.
                        UpdateCharacter_HandleKickHit(hit, hit.localPosition - stone.localPosition, 20.0f, 0);
                        knightsEnraged = LevelTime;
                    }
                }

                // a thrown stone hitting a tower shakes it and bounces off
                if (thrown)
                {
                    // Tower test in the flat plane: a thrown stone within 2 of an archer spawn
                    // hits that tower, checking A, then B, then C.
                    Vector3 localizedStonePos = stone.localPosition;
                    localizedStonePos.y = 0.0f;

                    Vector3 localizedArcherPos1 = archerSpawnPos[0];
                    localizedArcherPos1.y = 0.0f;

                    Vector3 localizedArcherPos2 = archerSpawnPos[1];
                    localizedArcherPos2.y = 0.0f;

                    Vector3 localizedArcherPos3 = archerSpawnPos[2];
                    localizedArcherPos3.y = 0.0f;

                    if ((localizedArcherPos1 - localizedStonePos).magnitude < 2.0f)
                    {
                        // shake the tower
                        archerTowerShakes[0] = LevelTime + TowerShakeTime;
                        // Bounce target: the flight direction reflected about the tower's inward
                        // direction, scaled to 8, plus random scatter within EntitySizeTriple,
                        // flattened. The stone restarts from here as not thrown, so on the way out
                        // it can crush the character.
                        stoneTargets[i] = Vector3.Reflect((stone.localPosition - stoneOrigins[i]).normalized, -localizedArcherPos1.normalized) * 8.0f + UnityEngine.Random.insideUnitSphere * EntitySizeTriple;
                        stoneTargets[i].y = 0.0f;
                        stoneOrigins[i] = stone.localPosition;
                        stoneLerps[i] = 0.0f;
                        stoneThrowns[i] = false;

                        // some points for our heros
                        stats.AnnounceShotHit(true);
                        // Score, enrage and quest credit for that tower's archer.
                        knightsEnraged = LevelTime;

                        // quest status
                        if (QuestActive)
                            AnnounceQuestItem(QuestEntityType.ArcherA, ArcherA, false);

                        // sound
                        PlaySound(stone, SfxStoneImpact, true);
                    }
                    else if ((localizedArcherPos2 - localizedStonePos).magnitude < 2.0f)
                    {
                        // shake the tower
                        archerTowerShakes[1] = LevelTime + TowerShakeTime;
                        stoneTargets[i] = Vector3.Reflect((stone.localPosition - stoneOrigins[i]).normalized, -localizedArcherPos2.normalized) * 8.0f + UnityEngine.Random.insideUnitSphere * EntitySizeTriple;
                        stoneTargets[i].y = 0.0f;
                        stoneOrigins[i] = stone.localPosition;
                        stoneLerps[i] = 0.0f;
                        stoneThrowns[i] = false;

                        // some points for our heros
                        stats.AnnounceShotHit(true);
                        knightsEnraged = LevelTime;

                        // quest status
                        if (QuestActive)
                            AnnounceQuestItem(QuestEntityType.ArcherB, ArcherB, false);

                        // sound
                        PlaySound(stone, SfxStoneImpact, true);
                    }
                    else if ((localizedArcherPos3 - localizedStonePos).magnitude < 2.0f)
                    {
                        // shake the tower
                        archerTowerShakes[2] = LevelTime + TowerShakeTime;
                        stoneTargets[i] = Vector3.Reflect((stone.localPosition - stoneOrigins[i]).normalized, -localizedArcherPos3.normalized) * 8.0f + UnityEngine.Random.insideUnitSphere * EntitySizeTriple;
                        stoneTargets[i].y = 0.0f;
                        stoneOrigins[i] = stone.localPosition;
                        stoneLerps[i] = 0.0f;
                        stoneThrowns[i] = false;
                        knightsEnraged = LevelTime;

                        // some points for our heros
                        stats.AnnounceShotHit(true);

                        // sound
                        PlaySound(stone, SfxStoneImpact, true);

                        // quest status
                        if (QuestActive)
                            AnnounceQuestItem(QuestEntityType.ArcherC, ArcherC, false);
                    }
                }
            }
            else if (!loaded && stoneDelta < 2.0f && !IsFallingFromPlatform(stone.localPosition))
            {
                // landing
                stoneLerps[i] = 1.0f + Mathf.Clamp01(stoneDelta - 1.0f + 0.75f * LevelDeltaTime);
                // Landing only runs over the platform: the phase climbs from 1 to 2 at 0.75 per
                // second (about 1.33 s) while the stone wobbles by sin(2π × (phase − 1)), tilting
                // up to 40°, bobbing up to 0.2 and pressing the platform with mass 0.2 ± 0.1. A
                // stone outside the platform goes straight to the lying branch.
                float deltaHeight = Mathf.Sin((stoneDelta - 1.0f) * Mathf.PI * 2.0f);
                stone.localRotation = Quaternion.AngleAxis(deltaHeight * 40, new Vector3(1,0.1f,0.5f));
                stone.localPosition = stoneTargets[i] + new Vector3(0, deltaHeight * -0.2f, 0.0f);
                AnnouncePlatformMass(stone.localPosition, .2f + deltaHeight *.1f);

                // Camera shake is raised to at least CameraSteadyShake + 0.1 during the landing.
                cameraShake = Mathf.Max(cameraShake, CameraSteadyShake + 0.1f);

                // draw shadow(s)
                {
                    Vector3 localizedSourcePos1 = Platform.InverseTransformPoint(stone.position + new Vector3(0, 0.1f, 0));
                    MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, localizedSourcePos1, true, 1.2f);
                }
            }
            else if (!loaded)
            {
                // lying on the platform
                if (!ApplyPlatformPhysics(stone, 0.1f))
                {
                    // When ApplyPlatformPhysics returns false the stone is handed to
                    // RegisterDisposal after 1 s and the rest is skipped.
                    RegisterDisposal(stone, 1);
                    continue;
                }

                // check two-way collisions with every other entity
                Deflect(stone.localPosition, false, 1.2f, stone, new Transform[]{ Character, TourneyKnight, KnightDefensive, KnightOffensive, KnightHunter });

                // After Deflect against the character and all knights, each other lying stone
                // within 1.2 is pushed away by its offset × 0.5 × dt; each pair is visited from
                // both sides each frame.
                for (int j = 0; j < l; j++)
                {
                    if (j == i)
                        continue;

                    var stone2 = Stones[j];
                    if (!IsEntityEnabled(stone2))
                        continue;

                    if (stoneLerps[j] < 2.0f)
                        continue;

                    if ((stone2.localPosition - stone.localPosition).magnitude < 1.2f)
						stone2.localPosition += (stone2.localPosition - stone.localPosition) * (0.5f * LevelDeltaTime);
                }

                // shadow
                {
                    Vector3 localizedSourcePos1 = Platform.InverseTransformPoint(stone.position + new Vector3(0, 0.1f, 0));
                    MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, localizedSourcePos1, true, 1.2f);
                }
            }
            else
            {
                // carried by the character
                AnnouncePlatformMass(Character.localPosition, 0.1f);

                // Carried: presses the platform at the character and draws the aim point set in
                // UpdateCharacter.
                Vector3 localizedSourcePos1 = Platform.InverseTransformPoint(Platform.position + stoneTargets[i] + new Vector3(0, 0.1f, 0));
                MarkSpot(localizedSourcePos1, false, 2.4f, 0.0f);
            }
        }
    }

    /// <summary>
    /// Lists the knights, all stones, the tourney knight, the archers and the arrows; the enemy
    /// list below leaves out archers and arrows.
    /// </summary>
    protected override IEnumerable<Transform> LevelCustomEntities
    {
        get
        {
            yield return KnightDefensive;
            yield return KnightOffensive;
            yield return KnightHunter;
            foreach (var stone in Stones)
                yield return stone;
            yield return TourneyKnight;
            yield return ArcherA;
            yield return ArcherB;
            yield return ArcherC;
            yield return ArrowA;
            yield return ArrowB;
            yield return ArrowC;
        }
    }
    protected override IEnumerable<Transform> LevelCustomEnemyEntities
    {
        get
        {
            yield return KnightDefensive;
            yield return KnightOffensive;
            yield return KnightHunter;
            foreach (var stone in Stones)
                yield return stone;
            yield return TourneyKnight;
        }
    }

    /// <summary>
    /// Maps a transform to its quest type; stones, arrows and anything else map to None.
    /// </summary>
    public override QuestEntityType GetQuestEntityType(Transform hit)
    {
        if (hit == KnightDefensive)
            return QuestEntityType.KnightDefensive;

        if (hit == KnightOffensive)
            return QuestEntityType.KnightOffensive;

        if (hit == KnightHunter)
            return QuestEntityType.KnightHunter;

        if (hit == TourneyKnight)
            return QuestEntityType.TourneyKnight;

        if (hit == ArcherA)
            return QuestEntityType.ArcherA;

        if (hit == ArcherB)
            return QuestEntityType.ArcherB;

        if (hit == ArcherC)
            return QuestEntityType.ArcherC;

        return QuestEntityType.None;
    }

    /// <summary>
    /// Weapons are disabled before the base death handling; a carried stone is then dropped 1.5
    /// ahead as not thrown, unless the character is falling off the platform.
    /// </summary>
    public override void KillCharacter(Transform origin, DieReason reason)
    {
        // always disable any weapons on death
        if(Weapon) DisableEntity(Weapon);
        if(Weapon2) DisableEntity(Weapon2);

        base.KillCharacter(origin, reason);

        if(charLoaded && !IsFallingFromPlatform(Character.localPosition))
        {
            // remove attachment
            int index = Array.IndexOf(Stones, charLoaded);
            charLoaded.parent = Platform;
            stoneOrigins[index] = charLoaded.localPosition;
            stoneTargets[index] = Character.localPosition + Character.TransformDirection(Vector3.forward * 1.5f);
            stoneLerps[index] = 0.0f;
            stoneThrowns[index] = false;
            charLoaded = null;
        }
    }
    /// <summary>
    /// Only acts on a dead character: clears the enrage time and disables any stone still parented
    /// to the character, so it comes back through the spawn event.
    /// </summary>
    public override void ReviveCharacter()
    {
        // cannot revive a living character
        if (!charDead)
            return;

        knightsEnraged = -100;

        // disable all loaded stones
        foreach (var stone in Stones)
        {
            if(stone && stone.parent == Character)
            {
                stone.parent = Platform;
                DisableEntity(stone);
            }
        }

        base.ReviveCharacter();
    }

    /// <summary>
    /// Tries up to three towers in turn after lastSpawnTower and takes the first whose edge point
    /// has no stone within 1.5; if all are blocked the third one tried is used. E.g. lastSpawnTower
    /// 2 tries 0, then 1, then 2.
    /// </summary>
    void GetFreeTowerSpawnPos(out Vector3 spawnAt, out Vector3 spawnTo, out Quaternion spawnRot)
    {
        // cycle through the towers, skipping spawn spots blocked by a stone
        int attempt = 0;
		do
		{
			lastSpawnTower = (lastSpawnTower + 1) % 3;

			spawnAt = archerSpawnPos[lastSpawnTower];
			spawnAt.y = 0.0f;
			// spawnAt is the flattened archer spawn, and spawnTo clamps it to the radius, matching
			// spawnAt in x and z when the tower lies inside; both heights come from the surface at
			// spawnTo.
			spawnTo = Vector3.ClampMagnitude(spawnAt, PlatformSurfaceRadius);
			spawnAt.y = spawnTo.y = GetPlatformSurface(spawnTo);
			// Faces the platform centre.
			spawnRot = Quaternion.LookRotation(-spawnAt, Vector3.up);

			if (!GetPlatformObjectAt(spawnTo, 1.5f, Stones, true, null))
				break;
		}
		while (++attempt < 3);
    }

    /// <summary>
    /// Range(0, 23) returns 0 to 22, giving 4/23 for each archer, 3/23 for each foot knight and
    /// 2/23 for the tourney knight.
    /// </summary>
    protected override QuestEntityType NextRandomQuestItem
    {
        get
        {
            switch (UnityEngine.Random.Range(0, 23))
            {
                default:
                case 0: case 1: case 2: case 3:
                    return QuestEntityType.ArcherA;
                case 4: case 5: case 6: case 7:
                    return QuestEntityType.ArcherB;
                case 8: case 9: case 10: case 11:
                    return QuestEntityType.ArcherC;
                case 12: case 13: case 14:
                    return QuestEntityType.KnightDefensive;
                case 15: case 16: case 17:
                    return QuestEntityType.KnightOffensive;
                case 18: case 19: case 20:
                    return QuestEntityType.KnightHunter;
                case 21: case 22:
                    return QuestEntityType.TourneyKnight;
            }
        }
    }

    /// <summary>
    /// Forwards with allowDifferent set to true, whatever the caller passed.
    /// </summary>
    public override void AnnounceQuestItem(QuestEntityType type, Transform entity, bool allowDifferent)
    {
        base.AnnounceQuestItem(type, entity, true);
    }
}
