/*
 * Runs the NPCs of the Sunny level: white sheep that grow until they tip the platform over, black
 * sheep that act as thieves, goats that act as hunters, falcons that fly across the platform, and
 * stones that roll over it. Each frame UpdateAllNPCs calls one update method per kind in a fixed
 * order. Each of those methods revives disabled entities through CheckRandomEvent and keeps
 * per-entity state in arrays that share indices with the public entity arrays. Awake must allocate
 * those arrays before any update runs. A stone that runs over the character carries it by becoming
 * its parent transform, and the stone's disposal or ReviveCharacter hands the character back to
 * Platform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SunnyLevelControl : LevelControlBase
{
    /// <summary>
    /// Spawn bands as From/To pairs passed to GetRandomPlatformSpawnPosition. Black sheep spawn
    /// nearest the centre, and goats spawn in a narrow band near the rim.
    /// </summary>
    const float SpawnRadiusWhiteSheepFrom = 0.5f;
    const float SpawnRadiusWhiteSheepTo   = 0.85f;
    const float SpawnRadiusBlackSheepFrom = 0.3f;
    const float SpawnRadiusBlackSheepTo   = 0.6f;
    const float SpawnRadiusGoatFrom       = 0.8f;
    const float SpawnRadiusGoatTo         = 0.9f;

    public Transform[] WhiteSheep;
    public Transform[] BlackSheep;
    public Transform[] Goats;
    public Transform[] Falcons;
    public Transform[] Stones;
    public ParticleEmitter StoneDust;

    /// <summary>
    /// Indexed by stone index in UpdateStones, so each stone's entry sets both its hit range and
    /// its shadow size.
    /// </summary>
    public float[] StoneRanges = new float[] { 1.1f };
    /// <summary>
    /// A negative cap turns the check off, so with -1 every slot of the entity array may spawn. A
    /// cap of 2 would leave indices 2 and above disabled.
    /// </summary>
    int MaxWhiteSheep = -1, MaxBlackSheep = -1, MaxGoats = -1, MaxFalcons = -1, MaxStones = -1;
    float SpawnTimeWhiteSheep = 20.0f, SpawnTimeBlackSheep = 10, SpawnTimeGoat = 25, SpawnTimeFalcon = 30, SpawnTimeStone = 25;
    /// <summary>
    /// A white sheep's fill grows by a random amount of at most 1/20 per second. It needs at least
    /// 20 seconds to pass 1, and on average about 40.
    /// </summary>
    float WhiteSheepMaxGainPerSec = 1.0f / 20.0f, GoatSpeedFactor = 2, GoatTargetWaitTime = 3, BlackSheepSpeedFactor = 1.8f;
    float FalconPathTime = 5, FalconWaitTime = 3;

    /// <summary>
    /// Parallel to WhiteSheep: each sheep's growth, which drives its scale, its weight on the
    /// platform and the overturn.
    /// </summary>
    float[]                     whiteSheepFillStates;
    Vector3[]                 blackSheepTargets, blackSheepSpeeds;
    Vector3[]                        goatSpeeds;
    Vector3[]       falconFrom,   falconTo,   falconSpeed;
    Vector3[]             stoneDirs, stoneAttach;

    const float
        StoneOffsetHeight = 1;

    AudioClip[] SfxStoneImpact, SfxStoneRoll;

    /// <summary>
    /// Level-specific clips and sounds, which Awake assigns to the generic hunter, thief and hawk
    /// animation slots of the base class.
    /// </summary>
    static readonly AnimationDefinition SheepAniIdle = new AnimationDefinition("sheep_idle_eat"     ,  10, 1, 1, false),
                        SheepAniWalk = new AnimationDefinition("sheep_walk"         ,  10, 2, 1, false),
                        SheepAniRun  = new AnimationDefinition("sheep_run"          ,  10, 2, 1, false),
                        SheepAniKick = new AnimationDefinition("sheep_kick"         ,  30, 3, 1, false, "sheep_bah" , SfxFlags.RandomPitch, 1.0f),
                         SheepAniHit = new AnimationDefinition("sheep_idle_backmassage", 40, 4, 1, false, "sheep_bah" , SfxFlags.RandomPitch, 1.0f),
                        SheepAniGrab = new AnimationDefinition("sheep_star_junk"    ,  50, 5, 1, true , "sheep_bah" , SfxFlags.RandomPitch, 1.0f),
                       SheepAniGrab2 = new AnimationDefinition("sheep_star_junk2"   ,  50, 5, 0.5f, true , "sheep_bah" , SfxFlags.RandomPitch, 1.0f),
                        SheepAniFall = new AnimationDefinition("sheep_fall",          100, 9, 1, false, "sheep_bah" , SfxFlags.Loop | SfxFlags.RandomPitch, 1.0f),

                        GoatAniIdle  = new AnimationDefinition("goat_target_idle",    10, 1, 1, false),
                          GoatAniRun = new AnimationDefinition("goat_run",            10, 2, 1, false, "goat_run" , SfxFlags.Loop | SfxFlags.StopWithAnimation, 1.0f),
                         GoatAniStop = new AnimationDefinition("goat_stop",           10, 2, 2, true,  "goat_meh" , SfxFlags.RandomPitch, 1.0f),
                         GoatAniKick = new AnimationDefinition("goat_hit",            30, 3, 1, false, "goat_meh" , SfxFlags.RandomPitch, 1.0f),
                       GoatAniImpact = new AnimationDefinition("goat_impact",         30, 3, 1, true,  "goat_meh" , SfxFlags.RandomPitch, 1.0f),
                         GoatAniFall = new AnimationDefinition("goat_target_kick",   100, 9, 1, false, "goat_meh" , SfxFlags.Loop | SfxFlags.RandomPitch, 1.0f),

                       FalconAniMove = new AnimationDefinition("predator_charge",      10, 1, 1, false, "hawk_screech", SfxFlags.None, 1.0f),
                       FalconAniTurn = new AnimationDefinition("predator_turnaround",  20, 2, 1, false, "hawk_screech", SfxFlags.None, 1.0f),
                       FalconAniKick = new AnimationDefinition("predator_charge_attack",30, 3, 3, false, "hawk_screech", SfxFlags.None, 1.0f),
                        FalconAniDie = new AnimationDefinition("predator_charge_attack",  1000, 9, 1, true,  "hawk_screech", SfxFlags.None, 1.0f);

    protected override void Awake()
    {
        // The guard makes repeated calls harmless, so arrays and slots are set up once.
        if(initialized)
            return;

                   // Goats fill the hunter slots and sheep fill the thief slots, so the base-class
                   // BehaveLike helpers play these clips.
                   HunterAniIdle = GoatAniIdle;         ThiefAniIdle = SheepAniIdle;
                   HunterAniWalk = GoatAniRun;          ThiefAniWalk = SheepAniWalk;
                    HunterAniRun = GoatAniRun;           ThiefAniRun = SheepAniRun;
                   HunterAniStop = GoatAniStop;        
                    HunterAniHit = GoatAniImpact;        ThiefAniHit = SheepAniHit;
                   HunterAniKick = GoatAniKick;         ThiefAniKick = SheepAniKick;
                   ThiefAniGrab  =                      ThiefAniGrab = SheepAniGrab;
                   ThiefAniGrab2 =                      ThiefAniGrab2 = SheepAniGrab2;
               HunterAniFallDown = GoatAniFall;     ThiefAniFallDown = SheepAniFall;

                   HawkAniMove    = FalconAniMove;
                   HawkAniTurn    = FalconAniTurn;
                   HawkAniKick    = FalconAniKick;
               // Dying in place and falling down both use the same falcon clip.
               HawkAniDieAtPlace  = FalconAniDie;
               HawkAniFallDown    = FalconAniDie;

        // Each state array gets the length of its entity array so that index i refers to the same
        // NPC in both.
        whiteSheepFillStates       = new float[ WhiteSheep.Length];
        whiteSheepFillStates  .Initialize();

        blackSheepTargets     = new Vector3[BlackSheep.Length];
        blackSheepTargets     .Initialize();
        blackSheepSpeeds      = new Vector3[BlackSheep.Length];
        blackSheepSpeeds      .Initialize();

        goatSpeeds            = new Vector3[     Goats.Length];
        goatSpeeds            .Initialize();

        falconFrom            = new Vector3[   Falcons.Length];
        falconFrom            .Initialize();
        falconTo              = new Vector3[   Falcons.Length];
        falconTo              .Initialize();
        falconSpeed           = new Vector3[   Falcons.Length];
        falconSpeed           .Initialize();

        stoneDirs             = new Vector3[    Stones.Length];
        stoneDirs             .Initialize();
        stoneAttach           = new Vector3[    Stones.Length];
        stoneAttach           .Initialize();

        // Dust stays off until a stone actually rolls on the platform.
        if(StoneDust) StoneDust.emit = false;

        SfxStoneImpact        = AnimationDefinition.LoadAudio("stone_impact", Level, "stone spawn");
        SfxStoneRoll          = AnimationDefinition.LoadAudio("stone_roll"  , Level, "stone rolling");

        // The base Awake runs only once the level's own arrays and animation slots are ready.
        base.Awake();
    }

    public override Level Level { get { return Level.Sunny; } }

    protected override void UpdateAllNPCs()
    {
        // The order is fixed per frame, so white sheep weight and any overturn are applied before
        // the other kinds update.
        UpdateWhiteSheep();
        UpdateBlackSheep();
        UpdateGoats();
        UpdateFalcons();
        UpdateStones();
    }

    protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
    {
        base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);

        // Kicking a stone outside a quest awards 20 points and the golf achievement, on top of the
        // base handling.
        if (Array.IndexOf(Stones, hit) != -1 && !QuestActive)
        {
            GainPoints(20, hit, true);
            stats.AnnounceAchievement(Achievements.GolfChampion);
        }
    }

    private void UpdateWhiteSheep()
    {
        for (int i = 0, n = WhiteSheep.Length; i < n; ++i)
        {
            Transform e = WhiteSheep[i];
            if (!IsEntityEnabled(e))
            {
                // Checks on spawn run in order: index cap, random timer, then no spawning once the
                // platform has overturned.
                if(MaxWhiteSheep >= 0 && i >= MaxWhiteSheep)
                    continue;
                if(!CheckRandomEvent(EventCode.SpawnWhiteSheep, SpawnTimeWhiteSheep, QuestEntityType.WhiteSheep, WhiteSheep))
                    continue;
                if(platformOverturned)
                    continue;
                    
                // A respawned sheep starts small again, at fill 0 and scale 1.
                whiteSheepFillStates[i] = 0;
                EnableEntity(e);

                e.localPosition = GetRandomPlatformSpawnPosition(SpawnRadiusWhiteSheepFrom, SpawnRadiusWhiteSheepTo);
                e.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360, Vector3.up);
            }
            
            // A pending force means the sheep was just hit, so it plays the hit clip and skips the
            // kick logic for this frame.
            bool wasHit = GetForce(e) != null;
            if (wasHit)
                Animate(e, SheepAniHit);            
            else
            {
                float distToChar = (Character.localPosition - e.localPosition).magnitude;
                if (distToChar < 1.5f)
                {
                    // The kick is a timed event. Started plays the clip, and while it is
                    // InProgress the character is kicked only if it comes within 0.5 units.
                    switch (CheckEntityEvent(e, EventCode.ActionKick, TimedEventFlags.SyncOnStart | TimedEventFlags.WaitUntilDone, 1.0f, 0.2f, 0.6f))
                    {
                    case TimedEventState.Started:
                        Animate(e, SheepAniKick);
                        break;
                    case TimedEventState.InProgress:
                        if (distToChar < 0.5f)
                        {
                            EndEntityEventInterval(e, EventCode.ActionKick);
                            Vector3 toChar = Character.localPosition - e.localPosition;
                            // Setting y to 0.3 before normalizing adds an upward lift. For
                            // example, toChar (0.4, 0, 0) becomes (0.4, 0.3, 0), normalized to
                            // (0.8, 0.6, 0), then scaled by 200/30 to about (5.33, 4, 0).
                            toChar.y = 0.3f;
                            KickCharacter(toChar.normalized * 200 / 30, 0, true, e);
                            SetCharacterDazed(1.5f);
                        }
                        break;
                    }
                }
            }
            
            // Sheeps has fill states, they will expand forever over the rim and when going over it, cause the level to overturn.
            float theFillState = whiteSheepFillStates[i] += (charDead ? 0 : (UnityEngine.Random.value * WhiteSheepMaxGainPerSec * LevelDeltaTime));

            MarkIfQuestItem(e, 1.5f);
            MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, e.localPosition, true, 1.5f);

            // Above half fill the sheep is marked dangerous with a pulse whose strength grows with
            // the fill.
            if (theFillState > 0.5f)
                MarkAsDangerous(e.localPosition, true, 0.75f, Mathf.Abs(Mathf.Sin(LevelTime * 5) * theFillState));

            // Scale follows the fill directly: fill 0.5 gives 1.5 times the normal size.
            e.localScale = Vector3.one * (1.0f + theFillState);
            // The weight handed to the platform physics rises smoothly from 0 to 0.5 as fill goes
            // from 0 to 1. At fill 0.5 it is 0.25. Sliding is allowed only when the sheep was not
            // just hit.
            bool stillInGame = ApplyPlatformPhysics(e, Mathf.SmoothStep(0, 0.5f, theFillState), !wasHit);
            if(!stillInGame)
            {
                Animate(e, SheepAniFall);
                RegisterDisposal(e, 3f);
            }    
            else
            {                  
                // A sheep still on the platform past fill 1 overturns it once, at the sheep's
                // position. The flag then blocks further spawns.
                if (theFillState > 1 && !platformOverturned)
                    OverturnPlatform(e.localPosition);

                Animate(e, SheepAniIdle);
            }
        }
    }

    private void UpdateBlackSheep()
    {
        for (int i = 0, n = BlackSheep.Length; i < n; ++i)
        {
            // justSpawned lets the thief behaviour reset its target and speed on the spawn frame.
            bool justSpawned = false;
            Transform e = BlackSheep[i];
            if (!IsEntityEnabled(e))
            {
                if(MaxBlackSheep >= 0 && i >= MaxBlackSheep)
                    continue;
                if(!CheckRandomEvent(EventCode.SpawnBlackSheep, SpawnTimeBlackSheep, QuestEntityType.BlackSheep, BlackSheep))
                    continue;
                if(platformOverturned)
                    continue;

                EnableEntity(e);
                e.localPosition = GetRandomPlatformSpawnPosition(SpawnRadiusBlackSheepFrom, SpawnRadiusBlackSheepTo);
                justSpawned = true;
            }
            
            // The shared target array is passed so that each black sheep can see where the others
            // are heading.
            BehaveLikeThiefNPC(e, ref blackSheepSpeeds[i], ref blackSheepTargets[i], blackSheepTargets, ActiveAvailableBonusEntities,
                justSpawned, true, true, false, false,
                true, 0.05f, true,
                BlackSheepSpeedFactor);

            MarkIfQuestItem(e, 1.5f);
            MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, e.localPosition, true, 0.75f);
        }
    }

    private void UpdateGoats()
    {
        for(int i = 0, n = Goats.Length; i < n; ++i)
        {
            bool justSpawned = false;
            Transform e = Goats[i];
            if(!IsEntityEnabled(e))
            {
                if(MaxGoats >= 0 && i >= MaxGoats)
                    continue;
                if(!CheckRandomEvent(EventCode.SpawnGoat, SpawnTimeGoat, QuestEntityType.Goat, Goats))
                    continue;
                if(platformOverturned)
                    continue;

                EnableEntity(e);
                e.localPosition = GetRandomPlatformSpawnPosition(SpawnRadiusGoatFrom, SpawnRadiusGoatTo);
                justSpawned = true;
            }

            // Hunter behaviour keeps the goat's speed between frames in goatSpeeds[i].
            BehaveLikeHunterNPC(e, ref goatSpeeds[i], justSpawned, false, true, false, true, 0.05f, true, GoatSpeedFactor, GoatTargetWaitTime);

            MarkIfQuestItem(e, 1.5f);
            MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, e.localPosition, true, 1.5f);
        }
    }

    private void UpdateFalcons()
    {
        float pathDur = FalconPathTime;
        float waitTime = FalconWaitTime;
        for (int i = 0, n = Falcons.Length; i < n; ++i)
        {
            bool justSpawned = false;
            Transform e = Falcons[i];
            if (!IsEntityEnabled(e))
            {
                if(MaxFalcons >= 0 && i >= MaxFalcons)
                    continue;
                if(!CheckRandomEvent(EventCode.SpawnFalcon, SpawnTimeFalcon, QuestEntityType.Falcon, Falcons))
                    continue;
                
                EnableEntity(e);

                // The falcon flies from a random point over the platform to the rim point opposite
                // it. For a start at (1, 2, 0), the target is (-PlatformSurfaceRadius, surface
                // height, 0).
                Vector3 startPosition =
                falconFrom[i] = GetRandomPlatformPosition(2, 2, 0.75f);

                // Flattening before normalizing keeps the target direction horizontal.
                startPosition.y = 0;
                startPosition = startPosition.normalized * -PlatformSurfaceRadius;
                startPosition.y = GetPlatformSurface(startPosition);
                falconTo[i] = startPosition;
                justSpawned = true;
            }

            BehaveLikeHawkNPC(e, falconFrom[i], falconTo[i], pathDur, waitTime, ref falconSpeed[i], justSpawned, true, false, true, 0.1f, true);

            MarkIfQuestItem(e, 1.5f);
            MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, e.localPosition, true, 1.5f);
        }
    }

    private void UpdateStones()
    {
        for(int i = 0, n = Stones.Length; i < n; ++i)
        {
            Transform e = Stones[i];
            if(!IsEntityEnabled(e))
            {
                if(MaxStones >= 0 && i >= MaxStones)
                    continue;
                if(!CheckRandomEvent(EventCode.SpawnStone, SpawnTimeStone, QuestEntityType.Stone, Stones))
                    continue;
                if(platformOverturned)
                    continue;

                // A stone enters on the side facing away from the current slide and rolls along
                // it. Without any slide it rolls toward Vector3.back.
                stoneDirs[i] = CurrentPlatformSlide.normalized;
                if (stoneDirs[i].sqrMagnitude == 0)
                    stoneDirs[i] = Vector3.back;
                {
                    EnableEntity(e);
                    // The stone is placed at 98% of the radius and twice the drop height above it,
                    // so it falls in before it rolls.
                    e.localPosition = -stoneDirs[i] * (PlatformSurfaceRadius * 0.98f) + new Vector3(0, EntityDropHeight * 2, 0);

                    PlaySound(e, SfxStoneImpact, true, 1f, 1f);
                }
            }
            
            // Rolling starts only once the stone has come down to StoneOffsetHeight, which matches
            // the offset given to ApplyPlatformPhysics.
            if (e.localPosition.y <= StoneOffsetHeight)
            {
                // Rolling speed is 1.6 units per second along the fixed direction. At 30 fps that
                // is about 0.053 per frame.
                Vector3 roll = stoneDirs[i] * 1.6f * LevelDeltaTime;
                Vector3 pos =
                e.localPosition = e.localPosition + roll;
                // The spin axis is the roll direction turned 90 degrees about the platform's up
                // vector, with 100 degrees of spin per unit moved, so the stone appears to roll
                // rather than slide.
                Quaternion rot = Quaternion.AngleAxis(roll.magnitude * 100, Quaternion.AngleAxis(90, Platform.up) * roll);
                e.localRotation *= rot;
                
                // A character carried by this stone is shaken, dazed and given tactile feedback on
                // every rolling frame.
                bool charIsAttached = Character.parent == e;
                if(charIsAttached)
                {
                    SetCharacterDazed(1);
                    cameraShake = Mathf.Max(3, cameraShake);
                    GiveTactileFeedback(stoneDirs[i] * 20);
                }
                foreach (Transform other in GetWorldObjectsAt(e.position, StoneRanges[i] * 1.5f, false, ActiveBodies, true))
                {
                    if(other == e)
                        continue;
                    else if (other == Character)
                    {
                        // Only a living, non-immune character that is not already carried gets
                        // parented to the stone and killed, so this happens once per run-over.
                        if(!charIsAttached && !stats.IsImmune && !charDead)
                        {
                            Character.parent = e;
                            KillCharacter(e, DieReason.Hurt_RolledOverByStone);
                            Animate(Character, CharAniRoll);
                        }
                    }
                    else
                    {
                        Vector3 toOther = other.localPosition - pos;
                        // 30/30 gives a push of length 1, directed away from the stone's new
                        // position.
                        ApplyForce(other, toOther.normalized * 30.0f / 30.0f, 1);
                    }
                }

                if (StoneDust)
                {
                    StoneDust.transform.position = e.position + new Vector3(0, -StoneOffsetHeight, 0) + roll.normalized * 1;
                    StoneDust.emit = true;
                }
                PlaySound(e, SfxStoneRoll, true, 1f, 1f);
            }

            MarkIfQuestItem(e, 1.5f);
            // The shadow is placed at the stone's base, StoneOffsetHeight below its centre, and
            // converted into platform space.
            MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, Platform.InverseTransformPoint(e.position - new Vector3(0, StoneOffsetHeight, 0)), true, StoneRanges[i] * 2);

            bool stillInGame = ApplyPlatformPhysics(e, 0.5f, false, false, false, new Vector3(0, StoneOffsetHeight, 0));
            if(!stillInGame)
            {
                // A stone leaving the game returns the character to the platform, so it is not
                // disposed of along with the stone.
                Character.parent = Platform;
                RegisterDisposal(e, 3f);
            }    
        }
    }

    protected override IEnumerable<Transform> LevelCustomEntities { get {
        // Yields black sheep, white sheep, goats, falcons and stones, in that order.
        foreach (Transform[] arr in new Transform[][]{ BlackSheep, WhiteSheep, Goats, Falcons, Stones })
            foreach(Transform t in arr)
                yield return t;
    }}

    /// <summary>
    /// Every custom entity of this level, stones included, counts as an enemy.
    /// </summary>
    protected override IEnumerable<Transform> LevelCustomEnemyEntities { get { return LevelCustomEntities; } }
    public override QuestEntityType GetQuestEntityType(Transform hit)
    {
        // Arrays are checked in order. A transform found in none of them gives None.
        if (Array.IndexOf(WhiteSheep, hit) != -1)
            return QuestEntityType.WhiteSheep;

        if (Array.IndexOf(BlackSheep, hit) != -1)
            return QuestEntityType.BlackSheep;

        if (Array.IndexOf(Goats, hit) != -1)
            return QuestEntityType.Goat;

        if (Array.IndexOf(Falcons, hit) != -1)
            return QuestEntityType.Falcon;

        if (Array.IndexOf(Stones, hit) != -1)
            return QuestEntityType.Stone;

        return QuestEntityType.None;
    }

    public override void ReviveCharacter()
    {
        if (!charDead)
            return;

        // A character killed by a stone still hangs under it, so it is re-parented to the platform
        // before the base revive runs.
        if (Character.parent != Platform)
            Character.parent = Platform;

        base.ReviveCharacter();
    }

    protected override QuestEntityType NextRandomQuestItem
    {
        get
        {
            // With the integer Range the results are 0 to 24. That gives 9/25 white sheep, 9/25
            // black sheep, 4/25 goats and 3/25 falcons. Stones are never picked here.
            switch (UnityEngine.Random.Range(0, 25))
            {
            case 0:
            case 1:
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
            case 7:
            case 8:
            default:
                return QuestEntityType.WhiteSheep;
            case 9:
            case 10:
            case 11:
            case 12:
            case 13:
            case 14:
            case 15:
            case 16:
            case 17:
                return QuestEntityType.BlackSheep;
            case 18:
            case 19:
            case 20:
            case 21:
                return QuestEntityType.Goat;
            case 22:
            case 23:
            case 24:
                return QuestEntityType.Falcon;
            }
        }
    }
}
