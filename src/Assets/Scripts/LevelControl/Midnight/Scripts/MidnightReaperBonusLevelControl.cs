/*
 * A bonus level in which the player character, animated as a reaper, kicks zombies on a round
 * platform around a tree while a timed ray lifts whatever stands in it off the platform. Each
 * frame UpdateAllNPCs runs the ray, then the zombies, then the strike effect. Kicking a zombie
 * gives energy and counts a caught soul, and a zombie lifted away by the ray counts as escaped and
 * costs energy. OpenPresent stores lastReaping, and that timestamp stops spawning, makes zombies
 * shiver and grows the strike disk. The counters go through UpdateCustomStats to the highscore and
 * the level statistics.
 */
using UnityEngine;
using System.Linq;
using System;
using System.Collections.Generic;

public sealed class MidnightReaperBonusLevelControl : BonusLevelControlBase
{
    /// <summary>
    /// A negative value switches off the limit that UpdateZombies checks before spawning.
    /// </summary>
    private int MaxZombies = -1;
    private float SpawnTimeZombie = 2f;
    private float SpawnTimeRay = 10f;
    private float RayDuration = 10f;
    /// <summary>
    /// Bounds passed to GetRandomPlatformPosition each time the ray is placed.
    /// </summary>
    private const float SpawnRadiusRayFrom = 0.5f, SpawnRadiusRayTo = 0.9f;
    /// <summary>
    /// Seconds the strike disk grows after OpenPresent; zombies shiver for this plus ShiverTime,
    /// which is 12 seconds with the defaults.
    /// </summary>
    private float ReaperStrikeStandbyTime = 2f;
    private const float RayReleaseRadius = 0.75f;
    private const float TreeDeflectRadius = 2.5f;
    private float ShiverTime = 10f;
    /// <summary>
    /// Feeds the ray's lift rate in UpdateRay as ReleaseTime/EntityDropHeight per second.
    /// </summary>
    private float ReleaseTime = 5f;

    private float EnergyGainPerSoulCaught = 20f;
    /// <summary>
    /// Fraction 0.334 of current energy lost per escape, but never less than 10: at 60 energy the
    /// loss is 20.04, at 20 energy it is 10.
    /// </summary>
    private float EnergyLossPerSoulEscapedInPercent = 33.4f/100;

    /// <summary>
    /// Each zombie class has a normal factor and a Hurry factor, which is chosen while the ray is
    /// active.
    /// </summary>
    private float ThiefZombieSpeedFactor = 3f;
    private float ThiefZombieSpeedFactorHurry = 3f;

    private float SlowZombieSpeedFactor = 1.8f;
    private float SlowZombieSpeedFactorHurry = 3f;

    private float BigZombieSpeedFactor = 2.5f;
    private float BigZombieSpeedFactorHurry = 3f;

    /// <summary>
    /// Animation set for zombie class 2, copied into the shared ThiefAni slots in UpdateZombies;
    /// the shiver entry is played only during reaping.
    /// </summary>
    private static readonly LevelControlBase.AnimationDefinition ThiefAniDef_Walk = new
        LevelControlBase.AnimationDefinition("sheep_zombie_walk", 10, 1, 2f, false);
    private static readonly LevelControlBase.AnimationDefinition ThiefAniDef_Grab = new
        LevelControlBase.AnimationDefinition("sheep_zombie_star_gather", 50, 5, 1f, true, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition ThiefAniDef_Hit = new
        LevelControlBase.AnimationDefinition("sheep_zombie_fall_down", 60, 4, 1f, true, "zombie_impact", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition ThiefAniShiver = new
        LevelControlBase.AnimationDefinition("sheep_zombie_schlottern", 90, 9, 1f, false, "zombie_shiver", LevelControlBase.SfxFlags.Loop);
    private static readonly LevelControlBase.AnimationDefinition ThiefAniDef_Fall = new
        LevelControlBase.AnimationDefinition("sheep_zombie_fall_down", 100, 9, 1f, false, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition ThiefAniDef_Die = new
        LevelControlBase.AnimationDefinition("sheep_zombie_defeated", 100, 9, 1f, true, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);

    /// <summary>
    /// Animation set for zombie class 0, which is also used for any unknown class value.
    /// </summary>
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniStep = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_idle_walk", 10, 2, 1f, false);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniHunt = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_walk", 10, 2, 1f, false);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniKick = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_attack", 30, 3, 1f, false, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniHit = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_defeated", 40, 4, 1f, true, "zombie_impact", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniShiver = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_schlottern", 90, 9, 1f, false, "zombie_shiver", LevelControlBase.SfxFlags.Loop);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniFall = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_defeated", 100, 9, 1f, false, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition SlowZombieAniDie = new
        LevelControlBase.AnimationDefinition("zombie_slow_goat_defeated", 100, 9, 1f, true, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);

    /// <summary>
    /// Animation set for zombie class 1.
    /// </summary>
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniIdle = new
        LevelControlBase.AnimationDefinition("zombie_bob_idle", 10, 1, 1f, true);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniRun = new
        LevelControlBase.AnimationDefinition("zombie_bob_run", 10, 2, 1f, false);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniKick = new
        LevelControlBase.AnimationDefinition("zombie_bob_punsh", 30, 3, 1f, false, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniHit = new
        LevelControlBase.AnimationDefinition("zombie_bob_impact", 40, 4, 1f, true, "zombie_impact", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniShiver = new
        LevelControlBase.AnimationDefinition("zombie_bob_schlottern", 90, 9, 1f, false, "zombie_shiver", LevelControlBase.SfxFlags.Loop);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniFall = new
        LevelControlBase.AnimationDefinition("zombie_bob_defeated", 100, 9, 1f, false, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition BigZombieAniDie = new
        LevelControlBase.AnimationDefinition("zombie_bob_defeated", 100, 9, 1f, true, "zombie_grunt", LevelControlBase.SfxFlags.RandomPitch);

    /// <summary>
    /// Reaper set that Awake maps onto every character animation slot.
    /// </summary>
    private static readonly LevelControlBase.AnimationDefinition ReaperAniIdle = new
        LevelControlBase.AnimationDefinition("grimreaper_idle", 10, 1, 1f, false);
    private static readonly LevelControlBase.AnimationDefinition ReaperAniWalk = new
        LevelControlBase.AnimationDefinition("grimreaper_walk", 10, 2, 1f, false);
    private static readonly LevelControlBase.AnimationDefinition ReaperAniKill = new
        LevelControlBase.AnimationDefinition("grimreaper_kick", 30, 3, 0.5f, true, "actor_kick", LevelControlBase.SfxFlags.None);
    private static readonly LevelControlBase.AnimationDefinition ReaperAniHit = new
        LevelControlBase.AnimationDefinition("grimreaper_impact", 40, 4, 1f, true, "actor_impact", LevelControlBase.SfxFlags.RandomPitch);
    private static readonly LevelControlBase.AnimationDefinition ReaperAniStrike = new
        LevelControlBase.AnimationDefinition("grimreaper_strike", 60, 6, 1f, true, "reaper_strike", LevelControlBase.SfxFlags.None);

    public Transform[] GraveSpawnPoints;
    public Transform[] Zombies;
    /// <summary>
    /// Parallel to Zombies: entry i picks the class of Zombies[i], so it must be at least as long
    /// as Zombies.
    /// </summary>
    public int[] ZombiClasses;
    public Transform ReaperStrike;
    public Transform Tree;
    public Transform RayOfRelease;
    public ParticleEmitter ReaperAE;

    /// <summary>
    /// Per-zombie movement state, indexed like Zombies and passed by ref to BehaveLikeThiefNPC so
    /// it persists between frames.
    /// </summary>
    private Vector3[] zombieSpeeds, zombieTargets;
    private AudioClip[] SfxZombieRelease;
    /// <summary>
    /// Awake sets this to -100, so no reaping window is open when the level starts.
    /// </summary>
    private float lastReaping;
    /// <summary>
    /// Pre-incremented on each spawn, so the first zombie uses grave 0 and later ones go round the
    /// graves in order.
    /// </summary>
    private int graveSpawnPoint = -1;
    private int soulsCaught = 0, soulsEscaped = 0, strikeTimes = 0;

    /// <summary>
    /// The initialized guard makes repeat calls do nothing; the arrays and audio are set before
    /// base.Awake, and the ray is disabled after it.
    /// </summary>
    protected override void Awake()
    {
        if (initialized) return;
        CharAniIdle1 = ReaperAniIdle;
        CharAniIdle2 = ReaperAniIdle;
        CharAniWalkSlow = ReaperAniWalk;
        CharAniWalkLoaded = ReaperAniWalk;
        CharAniWalk = ReaperAniWalk;
        CharAniRun = ReaperAniWalk;

        CharAniFootKick = ReaperAniKill;
        CharAnisKick = new KickComboDefinition[] { new KickComboDefinition(ReaperAniKill, 0.5f, 0.0f, 0.5f) };
        CharAniDaze = ReaperAniHit;
        CharAniHit = ReaperAniHit;
        CharAniFallAlmost = ReaperAniHit;
        CharAniFall = ReaperAniHit;
        CharAniDie = ReaperAniHit;

        PlatformSurfaceRadius = 7.85f;
        CharacterEnergyActivated = true;
        CharacterEnergyStart = 60f;
        ThievesDisposingNonBonusTargetObject = false;
        zombieSpeeds = new Vector3[Zombies.Length]; zombieSpeeds.Initialize();
        zombieTargets = new Vector3[Zombies.Length]; zombieTargets.Initialize();
        SfxZombieRelease = LevelControlBase.AnimationDefinition.LoadAudio("zombie_release", Level, "releasing zombie in ray");
        lastReaping = -100;
        if (ReaperAE)
            ReaperAE.emit = false;
        base.Awake();
        DisableEntity(RayOfRelease);
        if (ReaperStrike)
            DisableEntity(ReaperStrike);
    }

    public override Level Level { get { return global::Level.Bonus_Midnight; } }

    /// <summary>
    /// Rewrites the ratio records only when none are stored yet or the current total of souls beats
    /// the stored total. The ratio is caught/escaped, 1 if some were caught and none escaped, and 0
    /// if there were neither: 6 caught and 2 escaped gives 3, shown as 6, the ratio char, then 2.
    /// </summary>
    private void UpdateCustomStats()
    {
        var highscore = player.GetHighscore(Level);
        var maxSoulsCaught = highscore.GetCustomRecordValue("soulsCaughtMaxRatio");
        var maxSoulsEscaped = highscore.GetCustomRecordValue("soulsEscapedMaxRatio");

        if (float.IsNaN(maxSoulsCaught) || float.IsNaN(maxSoulsEscaped) ||
            maxSoulsCaught + maxSoulsEscaped < soulsCaught + soulsEscaped)
        {
            highscore.AnnounceCustom("soulsCaughtMaxRatio", soulsCaught, Statistics.MergeFunction.Max);
            highscore.AnnounceCustom("soulsEscapedMaxRatio", soulsEscaped, Statistics.MergeFunction.Max);
            stats.AnnounceCustom("soulsCaughtEscapedRatio",
                soulsEscaped == 0 ? soulsCaught > 0 ? 1 : 0 : (float)soulsCaught/soulsEscaped, Statistics.MergeFunction.Reset,
                string.Empty,
                displayValue: soulsCaught + Localized.Get(ResItem.RatioChar) + soulsEscaped,
                caption: Localized.Get(ResItem.StatsSoulsCaughtEscaped));
        }
        // Strike count is announced on every call, merged by maximum.
        stats.AnnounceCustom("soulsStrikeTimes", strikeTimes, Statistics.MergeFunction.Max, "x", Localized.Get(ResItem.StatsStrikeTimes));
    }

    protected override void UpdateAllNPCs()
    {
        UpdateRay();
        UpdateZombies();
        UpdateReaperStrike();
    }

    /// <summary>
    /// While charSecured is false, moves the character out by 5% of its tree overlap each frame
    /// before the base alignment runs.
    /// </summary>
    protected override void UpdateCharacter_HandleAlignment(bool clamp)
    {
        if (!charSecured)
        {
            Vector3 moveOutOfTree;
            if (CheckTreeIntersection(Character.localPosition, out moveOutOfTree))
                Character.localPosition += moveOutOfTree * 0.05f;

            base.UpdateCharacter_HandleAlignment(clamp);
        }
    }

    /// <summary>
    /// Each kick that lands on an entry of Zombies gives energy and counts a caught soul before the
    /// base hit handling.
    /// </summary>
    protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
    {
        if (Array.IndexOf(Zombies, hit) != -1)
        {
            GainEnergy(EnergyGainPerSoulCaught, hit);
            ++soulsCaught;
            UpdateCustomStats();
        }
        base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
    }

    /// <summary>
    /// The ray exists only while the platform's timed event reports InInterval, with SpawnTimeRay
    /// and RayDuration adding up to a 20 second period by default; at any other time it is
    /// disabled.
    /// </summary>
    private void UpdateRay()
    {
        if (CheckEntityEvent(Platform, EventCode.ActionSpecial1, TimedEventFlags.Default | TimedEventFlags.AdjustAxkeyMinigameStart, SpawnTimeRay+RayDuration, SpawnTimeRay, RayDuration) == TimedEventState.InInterval)
        {
            // A position is picked only when the ray turns on, so it stays put for the whole
            // interval.
            if (!IsEntityEnabled(RayOfRelease))
            {
                EnableEntity(RayOfRelease);
                Vector3 pos = GetRandomPlatformPosition(SpawnRadiusRayFrom, SpawnRadiusRayTo);
                pos.y = GetPlatformSurface(pos);
                RayOfRelease.localPosition = pos;
            }
            MarkSpot(RayOfRelease.localPosition, true, RayReleaseRadius);
            // Turns the ray to face away from the camera, then 45 degrees further around the
            // platform's up axis.
            RayOfRelease.rotation = Quaternion.LookRotation(RayOfRelease.position - Camera.position, Platform.up)*Quaternion.AngleAxis(45, Platform.up);
            // Zombies and the character inside the radius all rise by (2*EntityFallPerSec +
            // ReleaseTime/EntityDropHeight) per second, scaled by frame time.
            foreach (var trans in GetPlatformObjectsAt(RayOfRelease.localPosition, RayReleaseRadius, EnumerateEntities(Zombies, new Transform[] { Character })))
            {
                Vector3 pos = trans.localPosition;
                pos.y += (EntityFallPerSec*2 + ReleaseTime/EntityDropHeight) * LevelDeltaTime;
                PlaySound(trans, SfxZombieRelease);
                // Above EntityDropHeight the character ends the game; a zombie is removed, counted
                // as escaped and drains energy.
                if (pos.y > EntityDropHeight)
                {
                    if (trans == Character)
                        EndGame();
                    else
                    {
                        DisableEntity(trans);
                        ++soulsEscaped;
                        UpdateCustomStats();
                        LoseEnergy(Mathf.Max(10f, charEnergy * EnergyLossPerSoulEscapedInPercent), RayOfRelease);
                    }
                }
                trans.localPosition = pos;
            }
        }
        else if (IsEntityEnabled(RayOfRelease))
            DisableEntity(RayOfRelease);
    }

    /// <summary>
    /// Moves the zombies, spawning new ones and making them shiver during reaping, and marks the
    /// enabled ones.
    /// </summary>
    private void UpdateZombies()
    {
        bool rayIsActive = IsEntityEnabled(RayOfRelease);
        // Covers standby plus shiver time after the last strike; the lower bound ignores a
        // lastReaping that lies ahead of LevelTime.
        bool isInReaping = LevelTime - lastReaping < ReaperStrikeStandbyTime + ShiverTime && LevelTime - lastReaping > 0;
        int l = Zombies.Length, from, to, dir;

        // Walks the array in a random direction, so that spawning does not always favor the low
        // indices.
        if (UnityEngine.Random.value > 0.5f)
        { from = 0; to = l; dir = 1; }
        else
        { from = l - 1; to = -1; dir = -1; }
        // Counts enabled zombies met so far in this walk, both existing and newly spawned, for the
        // MaxZombies check.
        int spawnedZombies = 0;

        for (int i = from; i != to; i += dir)
        {
            bool didSpawn = false;
            Transform zombie = Zombies[i];
            if (!IsEntityEnabled(zombie))
            {
                // Spawning also needs the random event, an upright platform and no reaping; a
                // disabled zombie that does not spawn is skipped.
                if ((MaxZombies < 0 || spawnedZombies <= MaxZombies) && 
                    CheckRandomEvent(EventCode.SpawnThief, SpawnTimeZombie) &&
                    !platformOverturned && !isInReaping)
                {
                    EnableEntity(zombie);
                    // Uses the graves in turn when there are any, otherwise a random spawn
                    // position.
                    zombie.localPosition = GraveSpawnPoints.Length > 0 ? GraveSpawnPoints[++graveSpawnPoint % GraveSpawnPoints.Length].localPosition : GetRandomPlatformSpawnPosition();
                    didSpawn = true;
                    spawnedZombies++;
                }
                else continue;
            }
            else spawnedZombies++;

            Vector3 moveOutOfTree;
            if (CheckTreeIntersection(zombie.localPosition, out moveOutOfTree))
                zombie.localPosition += moveOutOfTree * 0.05f;

            // Shivering zombies only get platform physics and no thief behaviour, so they do not
            // walk.
            if (isInReaping)
            {
                switch (ZombiClasses[i])
                {
                    case 0: default: Animate(zombie, SlowZombieAniShiver); break;
                    case 1: Animate(zombie, BigZombieAniShiver); break;
                    case 2: Animate(zombie, ThiefAniShiver); break;
                }
                ApplyPlatformPhysics(zombie);
            }
            else
            {
                float speedFactor;
                switch (ZombiClasses[i])
                {
                    // The ThiefAni fields are shared by all zombies, so they are set again for
                    // each zombie before its BehaveLikeThiefNPC call.
                    case 0: default:
                        ThiefAniIdle = SlowZombieAniStep;
                        ThiefAniWalk = SlowZombieAniStep;
                        ThiefAniRun = SlowZombieAniHunt;
                        ThiefAniHit = SlowZombieAniHit;
                        ThiefAniGrab = SlowZombieAniKick;
                        ThiefAniGrab2 = SlowZombieAniKick;
                        ThiefAniFallDown = SlowZombieAniFall;
                        ThiefAniDieAtPlace = SlowZombieAniDie;
                        speedFactor = rayIsActive ? SlowZombieSpeedFactorHurry : SlowZombieSpeedFactor;
                        break;
                    case 1:
                        ThiefAniIdle = BigZombieAniIdle;
                        ThiefAniWalk = BigZombieAniRun;
                        ThiefAniRun = BigZombieAniRun;
                        ThiefAniHit = BigZombieAniHit;
                        ThiefAniGrab = BigZombieAniKick;
                        ThiefAniGrab2 = BigZombieAniKick;
                        ThiefAniFallDown = BigZombieAniFall;
                        ThiefAniDieAtPlace = BigZombieAniDie;
                        speedFactor = rayIsActive ? BigZombieSpeedFactorHurry : BigZombieSpeedFactor;
                        break;
                    case 2:
                        ThiefAniIdle = ThiefAniDef_Walk;
                        ThiefAniWalk = ThiefAniDef_Walk;
                        ThiefAniRun = ThiefAniDef_Walk;
                        ThiefAniHit = ThiefAniDef_Hit;
                        ThiefAniGrab = ThiefAniDef_Grab;
                        ThiefAniGrab2 = ThiefAniDef_Grab;
                        ThiefAniFallDown = ThiefAniDef_Fall;
                        ThiefAniDieAtPlace = ThiefAniDef_Die;
                        speedFactor = rayIsActive ? ThiefZombieSpeedFactorHurry : ThiefZombieSpeedFactor;
                        break;
                }
                // Energy speeds zombies up: charEnergy/80 clamped to 1..4, so 60 energy gives 1,
                // 160 gives 2 and 320 or more gives 4.
                speedFactor *= Mathf.Clamp(charEnergy/EnergyGainPerSoulCaught/4, 1f, 4);
                // Zombies avoid the ray, rampage when it is off and run when it is on.
                BehaveLikeThiefNPC(zombie, ref zombieSpeeds[i], ref zombieTargets[i],
                    objectsMayGuide: new Vector3[0],
                    objectsAvoid: new Transform[] { RayOfRelease },
                    didSpawn: didSpawn,
                    doMove: true,
                    rampage: !rayIsActive,
                    run: rayIsActive,
                    speedFactor: speedFactor);
            }
        }

        // A second pass, so that zombies spawned this frame are marked as well.
        int n = Zombies.Length;
        for (int i = 0; i < n; ++i)
        {
            Transform zombie = Zombies[i];
            if (IsEntityEnabled(zombie))
            {
                MarkIfQuestItem(zombie);
                MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, zombie.localPosition);
            }
        }
    }

    /// <summary>
    /// Starts a reaper strike: stores the time that opens both reaping windows, breaks off the
    /// current animation and counts the strike.
    /// </summary>
    protected override void OpenPresent(Transform origin)
    {
        lastReaping = LevelTime;
        EndAnimations(Character);
        Animate(Character, ReaperAniStrike);
        if (ReaperStrike)
        {
            // The disk starts almost flat and tiny, 1.5 below the surface under the character, and
            // UpdateReaperStrike then grows it.
            ReaperStrike.localScale = new Vector3(0.01f, 0.1f, 0.01f);
            Vector3 pos = Character.localPosition;
            pos.y = GetPlatformSurface(pos) - 1.5f;
            ReaperStrike.localPosition = pos;
            EnableEntity(ReaperStrike);
        }

        if (ReaperAE)
            ReaperAE.Emit();

        ++strikeTimes;
        UpdateCustomStats();
    }

    private void UpdateReaperStrike()
    {
        // Only the standby window here, which is shorter than the zombies' shiver window.
        bool isInReaping = LevelTime - lastReaping < ReaperStrikeStandbyTime;
        if (isInReaping)
        {
            if (ReaperStrike)
            {
                // Width grows by 50 per second toward 100, so about 100 after the default 2
                // seconds; the danger mark uses the character's current position with that radius.
                float scale = Mathf.MoveTowards(ReaperStrike.localScale.x, 100, 50 * LevelDeltaTime);
                ReaperStrike.localScale = new Vector3(scale, 0.1f, scale);
                MarkAsDangerous(Character.localPosition, true, scale);
            }
        }
        else
        {
            // After the window the disk is hidden and the particle emitter is stopped.
            if (ReaperStrike && IsEntityEnabled(ReaperStrike))
                DisableEntity(ReaperStrike);
            if (ReaperAE)
                ReaperAE.emit = false;
        }
    }

    /// <summary>
    /// Raises the camera by how far the character is above the surface, clamped to
    /// 0..EntityDropHeight: lifted 2 units it sits 7 above and follows at speed 10, while on the
    /// ground it follows at speed 1.
    /// </summary>
    protected override void UpdateCamera()
    {
        float charDepth = Mathf.Clamp(
            Character.localPosition.y - GetPlatformSurface(Character.localPosition),
            0f, EntityDropHeight);
        CameraExtraHeight = 5f + charDepth;
        CameraMoveSpeed = charDepth > 0.1f ? 10f : 1f;
        base.UpdateCamera();
    }

    /// <summary>
    /// Yields each zombie; the same sequence also serves as the enemy list.
    /// </summary>
    protected override IEnumerable<Transform> LevelCustomEntities
    {
        get
        {
            foreach (Transform[] collection in new Transform[][] { Zombies })
                foreach (Transform entity in collection)
                    yield return entity;
        }
    }

    protected override IEnumerable<Transform> LevelCustomEnemyEntities { get { return LevelCustomEntities; } }

    private bool CheckTreeIntersection(Vector3 localPos)
    {
        Vector3 _; return CheckTreeIntersection(localPos, out _);
    }

    /// <summary>
    /// Checks on the ground plane only: overlap is TreeDeflectRadius minus the distance. At 1.5
    /// from the tree the result is a vector of length 1 pointing away from it, and callers apply 5%
    /// of it per frame. At exactly 2.5 it returns true with a zero vector, and at distance 0 the
    /// normalized delta is zero, so there is no push.
    /// </summary>
    private bool CheckTreeIntersection(Vector3 localPos, out Vector3 moveOutOfTree)
    {
        Vector3 delta = Tree.localPosition - localPos;
        delta.y = 0; // project to ground
        float inverseOverlap = TreeDeflectRadius - delta.magnitude;
        if (inverseOverlap < 0) { moveOutOfTree = Vector3.zero; return false; }
        moveOutOfTree = delta.normalized * -inverseOverlap;
        return true;
    }

    /// <summary>
    /// Does nothing unless the character is dead; the strike disk is hidden before the base revive.
    /// </summary>
    public override void ReviveCharacter()
    {
        if (!charDead) return;
        if (ReaperStrike)
            DisableEntity(ReaperStrike);
        base.ReviveCharacter();
    }

    /// <summary>
    /// Spawns between the TreeDeflectRadius and 3 units, given as fractions of
    /// PlatformSurfaceRadius (about 0.318 to 0.382), and raised by EntityDropHeight.
    /// </summary>
    protected override Vector3 CharacterSpawnPoint
    {
        get { return GetRandomPlatformSpawnPosition(TreeDeflectRadius/PlatformSurfaceRadius,
            3f/PlatformSurfaceRadius) + new Vector3(0, EntityDropHeight, 0); }
    }
}
