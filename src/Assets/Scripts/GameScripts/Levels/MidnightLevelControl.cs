/*
 * Runs the midnight graveyard level: each update, UpdateAllNPCs moves zombies, the witch and her
 * kettle, maggots, thieves, the reaper and the tree, in that order. The witch, reaper and tree
 * each run as an IEnumerator kept in a field and stepped once per update with MoveNext, so each
 * yield in them lasts one frame. The reaper coroutine sets the shared reaping flag and the
 * lastReaping time. Those two values make zombies and thieves shiver or speed up, stop new spawns,
 * shrink the tree's push-out radius, raise the camera and keep the character on the platform. The
 * tree's hand can grab the character (charSecured), which keeps it out of the strike. Awake fills
 * the animation slots, sizes the per-entity arrays and turns off the effects before it calls the
 * base Awake.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public sealed class MidnightLevelControl : LevelControlBase
{
  //
  //
  //
  // External Resorces                                                                             

  public Transform[] GraveSpawnPoints;
  public Transform[] Zombies;
  /// <summary>
  /// Read in step with Zombies by index: 1 selects the big-zombie animations and speeds, and 0 or
  /// any other value selects the slow ones. It must be at least as long as Zombies.
  /// </summary>
  public int[] ZombiClasses;
  public Transform[] Thieves;
  public Transform Reaper;
  /// <summary>
  /// Optional shockwave mesh that grows out from the reaper during the strike; every use is
  /// null-checked.
  /// </summary>
  public Transform ReaperStrike;
  public Transform Tree;
  /// <summary>
  /// The character is parented here while the tree holds it, and its position marks the grab spot
  /// on the ground.
  /// </summary>
  public Transform TreeHand;
  public Transform Witch;
  public Transform WitchKettle;

  /// <summary>
  /// A fixed pool: each kettle spit enables the first disabled entry, so no more than
  /// Maggots.Length maggots are alive at once.
  /// </summary>
  public Transform[] Maggots;
  /// <summary>
  /// Each emitter and particle system is optional and null-checked before use.
  /// </summary>
  public ParticleEmitter WitchPoof;
  public ParticleEmitter WitchKettleMist;
  public ParticleEmitter WitchKettleBoil;
  public ParticleEmitter ReaperAE;
  public ParticleSystem MaggotExplode;
  public ParticleSystem ReaperChannel;


  //
  //
  //
  // Variables                                                                                     

  int MaxZombies = -1;
  /// <summary>
  /// A negative value turns the cap off; otherwise only thieves whose index is below this value can
  /// spawn.
  /// </summary>
  int MaxThieves = -1;
  /// <summary>
  /// Spawn intervals passed to CheckRandomEvent for each kind of creature.
  /// </summary>
  float SpawnTimeZombie = 20f;
  float SpawnTimeWitch = 30f;
  float SpawnTimeThief = 15f;
  float SpawnTimeReaper = 10f;
  /// <summary>
  /// fillState grows by this much per second of collecting, so at 0.25 an empty witch is full after
  /// 4 seconds, inside a single 5-second collect phase.
  /// </summary>
  float WitchCollectPerSec = 0.25f;
  /// <summary>
  /// Lower and upper bounds of the random pause between kettle spits.
  /// </summary>
  float WitchKettleSpitPauseMin = 0.1f;
  float WitchKettleSpitPauseMax = 1f;
  float ReaperFireTime = 90f;
  /// <summary>
  /// Zombies and thieves shiver from the end of the charge until standby plus this time has passed:
  /// with the constants below, from 10 s to 19 s after lastReaping.
  /// </summary>
  float ShiverTime = 5f;
  float ZombiesTargetWaitTime = 3f;
  float ZombiesTargetWaitTimeReaping = 0f;
  float ThievesSpeedFactor = 1.8f;
  float SlowZombieSpeedFactor = 0.5f;
  /// <summary>
  /// While reaping, slow zombies move at 3 instead of 0.5, six times faster, and big zombies at 3
  /// instead of 2.
  /// </summary>
  float SlowZombieSpeedFactorReaping = 3f;
  float BigZombieSpeedFactor = 2f;
  float BigZombieSpeedFactorReaping = 3f;

  // Runtime

  int graveSpawnPoint = -1;
  /// <summary>
  /// Velocity for each zombie, kept between frames and passed by ref to BehaveLikeHunterNPC.
  /// </summary>
  Vector3[] zombieSpeeds;
  AudioClip[] SfxZombiSpawn;

  // objects

  const float SpawnRadiusWitchFrom = .3f;
  const float SpawnRadiusWitchTo = .8f;

  /// <summary>
  /// Awake puts this one definition into the thief idle, walk and run slots.
  /// </summary>
  static readonly AnimationDefinition ThiefAniDef_Walk
    = new AnimationDefinition("sheep_zombie_walk", 10, 1, 2.0f);
  static readonly AnimationDefinition ThiefAniDef_Grab
    = new AnimationDefinition("sheep_zombie_star_gather", 50, 5, 1, true, "zombie_grunt", SfxFlags.RandomPitch);
  static readonly AnimationDefinition ThiefAniDef_Hit
    = new AnimationDefinition("sheep_zombie_fall_down", 60, 4, 1, true, "zombie_impact", SfxFlags.RandomPitch);
  static readonly AnimationDefinition ThiefAniShiver
    = new AnimationDefinition("sheep_zombie_schlottern", 90, 9, 1, false, "zombie_shiver", SfxFlags.Loop);
  static readonly AnimationDefinition ThiefAniDef_Die
    = new AnimationDefinition("sheep_zombie_fall_down", 100, 9, 1, true, "zombie_grunt", SfxFlags.RandomPitch);

  static readonly AnimationDefinition SlowZombieAniStep
    = new AnimationDefinition("zombie_slow_goat_idle_walk", 10, 2);
  static readonly AnimationDefinition SlowZombieAniHunt
    = new AnimationDefinition("zombie_slow_goat_walk", 10, 2);
  static readonly AnimationDefinition SlowZombieAniKick
    = new AnimationDefinition("zombie_slow_goat_attack", 30, 3, 1, false, "zombie_grunt", SfxFlags.RandomPitch);
  static readonly AnimationDefinition SlowZombieAniHit
    = new AnimationDefinition("zombie_slow_goat_defeated", 40, 4, 1, true, "zombie_impact", SfxFlags.RandomPitch);
  static readonly AnimationDefinition SlowZombieAniShiver
    = new AnimationDefinition("zombie_slow_goat_schlottern", 90, 9, 1, false, "zombie_shiver", SfxFlags.Loop);
  static readonly AnimationDefinition SlowZombieAniFall
    = new AnimationDefinition("zombie_slow_goat_defeated", 100, 9, 1, true, "zombie_grunt", SfxFlags.RandomPitch);

  static readonly AnimationDefinition BigZombieAniIdle
    = new AnimationDefinition("zombie_bob_idle", 10, 1, 1, true);
  static readonly AnimationDefinition BigZombieAniRun
    = new AnimationDefinition("zombie_bob_run", 10, 2);
  static readonly AnimationDefinition BigZombieAniKick
    = new AnimationDefinition("zombie_bob_punsh", 30, 3, 1, false, "zombie_grunt", SfxFlags.RandomPitch);
  static readonly AnimationDefinition BigZombieAniHit
    = new AnimationDefinition("zombie_bob_impact", 40, 4, 1, true, "zombie_impact", SfxFlags.RandomPitch);
  static readonly AnimationDefinition BigZombieAniShiver
    = new AnimationDefinition("zombie_bob_schlottern", 90, 9, 1, false, "zombie_shiver", SfxFlags.Loop);
  static readonly AnimationDefinition BigZombieAniFall
    = new AnimationDefinition("zombie_bob_defeated", 100, 9, 1, true, "zombie_grunt", SfxFlags.RandomPitch);

  static readonly AnimationDefinition WitchAniMove
    = new AnimationDefinition("witch_walk", 10);
  static readonly AnimationDefinition WitchAniCollect
    = new AnimationDefinition("witch_gather_incl_inandout", 30, 3);
  static readonly AnimationDefinition WitchAniPut
    = new AnimationDefinition("witch_kesselruehren", 31, 3);
  static readonly AnimationDefinition WitchAniPour
    = new AnimationDefinition("witch_kesselruehren", 32, 3);
  static readonly AnimationDefinition WitchAniHit
    = new AnimationDefinition("witch_defeat_fall_down", 40, 4);
  static readonly AnimationDefinition WitchAniFall
    = new AnimationDefinition("witch_defeat_fall_down", 100, 9);

  static readonly AnimationDefinition WitchKettleAniBoil // loops
    = new AnimationDefinition("kessel_madenshoot", 10, 1, 1, false, "witch_kettle_boil", SfxFlags.Loop | SfxFlags.StopWithAnimation);
  static readonly AnimationDefinition WitchKettleAniReceive
    = new AnimationDefinition("kessel_insert", 20, 2, 1, true);
  static readonly AnimationDefinition WitchKettleAniSpit
    = new AnimationDefinition("kessel_madenshoot", 30, 3, 1, true);

  static readonly AnimationDefinition MaggotAniWalk
    = new AnimationDefinition("unskinned_maggot_walk", 10);
  static readonly AnimationDefinition MaggotAniFall
    = new AnimationDefinition("unskinned_maggot_walk", 100, 9, 2);
  static readonly AnimationDefinition MaggotAniDetonate
    = new AnimationDefinition("unskinned_maggot_explode", 1000, 100, 1, true, "maggot_detonate", SfxFlags.RandomPitch);

  static readonly AnimationDefinition ReaperAniIdle
    = new AnimationDefinition("grimreaper_idle", 10);
  static readonly AnimationDefinition ReaperAniWalk
    = new AnimationDefinition("grimreaper_walk", 10, 2);
  static readonly AnimationDefinition ReaperAniKill
    = new AnimationDefinition("grimreaper_attack", 30, 3, .5f, true, "reaper_kick");
  static readonly AnimationDefinition ReaperAniCanalizeStrike
    = new AnimationDefinition("grimreaper_channel_strike", 50, 5, 1, true, "reaper_channel_strike", SfxFlags.StopWithAnimation, .75f);

  static readonly AnimationDefinition TreeAniFallAsleep
    = new AnimationDefinition("grveyard_plattform_tree_fallasleep", 10, 1, 1, true, "tree_move");
  static readonly AnimationDefinition TreeAniAsleep
    = new AnimationDefinition("grveyard_plattform_tree_asleep_idle", 11, 1, .5f);
  static readonly AnimationDefinition TreeAniWakeUp
    = new AnimationDefinition("grveyard_plattform_tree_awake", 12, 1, .5f, true, "tree_move");
  static readonly AnimationDefinition TreeAniAwake
    = new AnimationDefinition("grveyard_plattform_tree_awake_idle", 20);
  static readonly AnimationDefinition TreeAniLiftUp
    = new AnimationDefinition("grveyard_plattform_tree_grab", 25, 1, .5f, true, "tree_move");
  static readonly AnimationDefinition TreeAniHold
    = new AnimationDefinition("grveyard_plattform_tree_hold", 100, 1, .5f);
  static readonly AnimationDefinition TreeAniPushDown
    = new AnimationDefinition("grveyard_plattform_tree_release_throw", 110, 1, .5f, true, "tree_move");

  /// <summary>
  /// The initialized guard turns repeat calls into no-ops. Level fields are set before base.Awake
  /// runs; the tree is registered and the strike mesh hidden only after it.
  /// </summary>
  protected override void Awake()
  {
    if (initialized)
      return;

    ThiefAniIdle = ThiefAniDef_Walk;
    ThiefAniWalk = ThiefAniDef_Walk;
    ThiefAniRun = ThiefAniDef_Walk;
    ThiefAniHit = ThiefAniDef_Hit;
    ThiefAniGrab = ThiefAniDef_Grab;
    ThiefAniGrab2 = ThiefAniDef_Grab;
    ThiefAniFallDown = ThiefAniDef_Die;

    PlatformSurfaceRadius = 7.85f;

    // Both per-entity arrays match their pools' lengths, because the update loops index them by
    // the same i.
    zombieSpeeds = new Vector3[Zombies.Length];
    zombieSpeeds.Initialize();
    SfxZombiSpawn = AnimationDefinition.LoadAudio("zombie_grunt", Level, "zombie spawn");

    witch = null;
    witchPorting = false;
    if (WitchPoof)
      WitchPoof.emit = false;
    if (WitchKettleMist)
      WitchKettleMist.emit = false;
    if (WitchKettleBoil)
      WitchKettleBoil.emit = false;

    if (ReaperChannel)
      ReaperChannel.enableEmission = false;
    if (ReaperAE)
      ReaperAE.emit = false;

    SfxWitchSpawn = AnimationDefinition.LoadAudio("witch_spawn", Level, "witch spawning");
    SfxWitchPort = AnimationDefinition.LoadAudio("witch_port", Level, "witch porting");
    SfxWitchStartCooking = AnimationDefinition.LoadAudio("witch_start_cooking", Level, "witch starting to cook");

    maggotSpawned = new bool[Maggots.Length];
    maggotSpawned.Initialize();

    if (MaggotExplode)
      MaggotExplode.Stop();

    thiefSpeeds = new Vector3[Thieves.Length];
    thiefSpeeds.Initialize();

    thiefTargets = new Vector3[Thieves.Length];
    thiefTargets.Initialize();

    // With lastReaping at -100, LevelTime - lastReaping starts at 100 or more once level time is
    // non-negative, far past the 19-second shiver window, so nothing shivers at the start.
    reaper = null;
    reaping = false;
    lastReaping = -100f;

    SfxReaperSpawn = AnimationDefinition.LoadAudio("reaper_spawn", Level, "reaper appearing");

    base.Awake();

    RegisterForAnimation(Tree);
    if (ReaperStrike)
      DisableEntity(ReaperStrike);
  }

  public override Level Level { get { return Level.Midnight; } }

  /// <summary>
  /// Zombies and thieves run before UpdateReaper, so they see reaping as the reaper coroutine left
  /// it on the previous update.
  /// </summary>
  protected override void UpdateAllNPCs()
  {
    UpdateZombies();
    UpdateWitch();
    UpdateMaggots();
    UpdateThieves();
    UpdateReaper();
    UpdateTree();
  }

  /// <summary>
  /// While the tree holds the character none of this runs, because the hand's parenting sets its
  /// position.
  /// </summary>
  protected override void UpdateCharacter_HandleAlignment(bool clamp)
  {
    if (!charSecured)
    {
      Vector3 treeShift;
      // Moves the character out of the tree circle by 5% of the overlap each frame, so it eases
      // out rather than snapping.
      if (CheckTreeIntersection(Character.localPosition, out treeShift))
        Character.localPosition += treeShift * .05f;

      if (reaping)
      {
        clamp = true; // can't go off reaping platform
        Vector3 charPos = Character.localPosition;
        charPos.y = 0;
        // At or past the rim, a force of 10 (20 × 0.5) pushes back toward the centre and a red
        // warning appears above the tree.
        if (charPos.magnitude >= PlatformSurfaceRadius)
        {
          ApplyForce(Character, -charPos.normalized * 20f * .5f, 0f);
          PrintScore(Tree.position, Localized.Get(ResItem.NoEscapeFromReaper), 20f, Color.red);
        }
      }

      // A character that is already falling off during reaping also gets platform physics before
      // the base alignment.
      if (reaping && IsFallingFromPlatform(Character.localPosition))
      {
        ApplyPlatformPhysics(Character, 0, true, true, true);
      }

      base.UpdateCharacter_HandleAlignment(clamp);
    }
  }

  protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
  {
    // A kick that lands during the witch's half-second port window gives 20 points and the
    // achievement. Clearing the flag at once keeps a second hit in the same window from scoring
    // again.
    if (hit == Witch && witchPorting)
    {
      GainPoints(20, Witch, false);
      stats.AnnounceAchievement(Achievements.Inquisitor);
      witchPorting = false;
    }

    base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
  }

  protected override void UpdateCamera()
  {
    // Only during the strike standby, 10 to 14 s after lastReaping while reaping, does the camera
    // get 10 extra height (15 in total) and speed 5; the rest of the time it uses 5 and 2.
    float reapingCameraHeight = reaping && LevelTime - lastReaping > ReaperCanalizeTime && LevelTime - lastReaping < ReaperCanalizeTime + ReaperStrikeStandbyTime ? 10f : 0f;
    float reapingCameraSpeed = reaping && LevelTime - lastReaping > ReaperCanalizeTime && LevelTime - lastReaping < ReaperCanalizeTime + ReaperStrikeStandbyTime ? 5f : 2f;
    this.CameraExtraHeight = 5f + reapingCameraHeight;
    this.CameraMoveSpeed = reapingCameraSpeed;
    base.UpdateCamera();
  }

  /// <summary>
  /// Reaper timeline: the charge lasts 10 s, then the strike grows for 4 s.
  /// </summary>
  const float ReaperCanalizeTime = 10f;
  const float ReaperStrikeStandbyTime = 4f;
  /// <summary>
  /// While reaping, the tree pushes entities out from 1.5 units instead of 2.5.
  /// </summary>
  const float TreeDeflectRadius = 2.5f;
  const float TreeDeflectRadiusReaping = 1.5f;

  /// <summary>
  /// Each zombie in turn is either spawned, if it is disabled and allowed to spawn, or driven; a
  /// second pass then gives every enabled zombie its quest marker and shadow.
  /// </summary>
  void UpdateZombies()
  {
    int n = Zombies.Length;
    int i, end, step;
    if (Random.value > 0.5f) { i = 0; end = n; step = +1; }
    else { i = n - 1; end = -1; step = -1; } // randomly switch order in which slow zombies are spawned

    // spawning new zombies
    int zombiesAlive = 0;
    for (; i != end; i += step)
    {
      bool zombieJustSpawned = false;

      Transform zombie = Zombies[i];
      if (!IsEntityEnabled(zombie))
      {
        if (MaxZombies >= 0 && zombiesAlive > MaxZombies)
          continue;
        if (!CheckRandomEvent(EventCode.SpawnZombie, SpawnTimeZombie, QuestEntityType.Zombie, Zombies))
          continue;
        if (platformOverturned)
          continue;
        if (reaping)
          continue;

        zombiesAlive++;
        EnableEntity(zombie);
        // With three graves the counter goes -1→0, then 1, 2, 0, 1… Each thief spawn also advances
        // it.
        zombie.localPosition = GraveSpawnPoints.Length > 0 ? GraveSpawnPoints[(++graveSpawnPoint) % GraveSpawnPoints.Length].localPosition : GetRandomPlatformSpawnPosition();
        zombieJustSpawned = true;
        PlaySound(zombie.position, SfxZombiSpawn, 1f, 1f);
      }
      else
        zombiesAlive++;

      Vector3 treeShift;
      // The tree push-out also applies on the frame a zombie spawns.
      if (CheckTreeIntersection(zombie.localPosition, out treeShift))
        zombie.localPosition += treeShift * .05f;

      // The window is 10 s < elapsed < 19 s. Shivering zombies only get platform physics and do no
      // hunting, so a strike or push can still carry them off.
      if (LevelTime - lastReaping < ReaperCanalizeTime + ReaperStrikeStandbyTime + ShiverTime && LevelTime - lastReaping > ReaperCanalizeTime) // reaping charge => shock
      {
        switch (ZombiClasses[i])
        {
          default: // slow shock
            Animate(zombie, SlowZombieAniShiver);
            break;
          case 1: // big shock
            Animate(zombie, BigZombieAniShiver);
            break;
        }
        ApplyPlatformPhysics(zombie);
      }
      else
      {
        // The base hunter logic reads the shared HunterAni slots, so they are set again for each
        // zombie just before BehaveLikeHunterNPC; otherwise a zombie would play the previous
        // zombie's set.
        float speedFactor; bool allowStop;
        switch (ZombiClasses[i])
        {
          default:
          case 0: // SLOW zombies
            speedFactor = reaping ? SlowZombieSpeedFactorReaping : SlowZombieSpeedFactor;
            // Slow zombies may stop except while reaping; big zombies never stop.
            allowStop = !reaping;
            HunterAniIdle = SlowZombieAniStep;
            HunterAniWalk = SlowZombieAniStep;
            HunterAniRun = SlowZombieAniHunt;
            HunterAniStop = SlowZombieAniStep;
            HunterAniHit = SlowZombieAniHit;
            HunterAniKick = SlowZombieAniKick;
            HunterAniFallDown = SlowZombieAniFall;
            break;
          case 1: // BIG zombies
            speedFactor = reaping ? BigZombieSpeedFactorReaping : BigZombieSpeedFactor;
            allowStop = false;
            HunterAniIdle = BigZombieAniIdle;
            HunterAniWalk = BigZombieAniRun;
            HunterAniRun = BigZombieAniRun;
            HunterAniStop = BigZombieAniIdle;
            HunterAniHit = BigZombieAniHit;
            HunterAniKick = BigZombieAniKick;
            HunterAniFallDown = BigZombieAniFall;
            break;
        }
        
        // The speed factor and the last argument switch to their reaping values while the reaper
        // charges or strikes.
        BehaveLikeHunterNPC(zombie, ref zombieSpeeds[i], zombieJustSpawned,
          allowStop, true, false, true, .05f,
          true, speedFactor, reaping ? ZombiesTargetWaitTimeReaping : ZombiesTargetWaitTime);
      }
    }

    // setting shadows
    int zCount = Zombies.Length;
    for (int j = 0; j < zCount; j++)
    {
      Transform zombie = Zombies[j];
      if (IsEntityEnabled(zombie))
      {
        MarkIfQuestItem(zombie, 1.5f);
        MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, zombie.localPosition, true, .75f);
      }
    }
  }

  // witch && witch kettle
  void UpdateWitch()
  {
    // Marker and shadow are set every frame, before any check that the witch is enabled.
    MarkIfQuestItem(Witch, 1.5f);
    MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, Witch.localPosition, true, 1.5f);

    // A kettle that ApplyPlatformPhysics reports as off the platform loses its mist and boil and
    // is queued for disposal after 0.5 s.
    if (IsEntityEnabled(WitchKettle) && !ApplyPlatformPhysics(WitchKettle, 0.05f))
    {
      if (WitchKettleMist)
        WitchKettleMist.emit = false;
      if (WitchKettleBoil)
        WitchKettleBoil.emit = false;
      RegisterDisposal(WitchKettle, .5f);
    }

    if (IsEntityEnabled(Witch))
    {
      // launched means a force is acting on her; platform physics then runs with its third
      // argument false.
      bool launched = GetForce(Witch) != null;
      // Off the platform: the fall animation plays, disposal follows after 2 s and the coroutine
      // is dropped, so a new witch can be spawned later through CheckRandomEvent.
      if (!ApplyPlatformPhysics(Witch, 0.05f, !launched))
      {
        Animate(Witch, WitchAniFall);
        RegisterDisposal(Witch, 2f);
        witch = null;
        witchPorting = false;
        return;
      }
      else if (launched)
      {
        Animate(Witch, WitchAniHit);
        return;
      }
    }

    // Spawn gate; an empty array is passed where the other spawners pass their pools.
    if (witch == null)
    {
      if (!CheckRandomEvent(EventCode.SpawnWitch, SpawnTimeWitch, QuestEntityType.Witch, new Transform[0]))
        return;
      if (platformOverturned)
        return;
      if (reaping)
        return;
      witch = UpdateWitch_Coroutine();
      witchPorting = false;
    }
    // A finished coroutine resets the witch state and hides her.
    if (!witch.MoveNext())
    {
      witch = null;
      witchPorting = false;
      DisableEntity(Witch);
    }
  }

  /// <summary>
  /// Null when no witch routine runs; UpdateWitch creates it and steps it.
  /// </summary>
  IEnumerator witch; // used for coroutine
  /// <summary>
  /// True only during the half-second turn before the witch vanishes near the character;
  /// UpdateCharacter_HandleKickHit reads it for the kick bonus.
  /// </summary>
  bool witchPorting;
  AudioClip[] SfxWitchSpawn;
  AudioClip[] SfxWitchPort;
  AudioClip[] SfxWitchStartCooking;
  /// <summary>
  /// Repeats forever: she teleports in, wanders and collects until full, walks to the kettle,
  /// empties into it, then stirs while it spits maggots. Whenever the character comes within 3
  /// units with no quest active, control jumps to cancel_porting_cooking, where she turns, vanishes
  /// and starts again. fillState carries over across teleports.
  /// </summary>
  IEnumerator UpdateWitch_Coroutine()
  {
    float WalkDistance = PlatformSurfaceRadius;
    PlaySound(SfxWitchSpawn, 1f, 1f);

    float fillState = 0; // 0 .. 1

    while (true)
    {
      float t;

      witchPorting = false;

      Vector3 pos = GetRandomPlatformSpawnPosition(SpawnRadiusWitchFrom, SpawnRadiusWitchTo);
      pos.y = GetPlatformSurface(pos);
      Witch.localPosition = pos;
      Witch.localRotation = Quaternion.AngleAxis(Random.value * 360f, Vector3.up);
      if (WitchPoof)
      {
        WitchPoof.transform.position = Witch.position;
        WitchPoof.Emit();
      }
      PlaySound(SfxWitchPort, 1f, 1f);
      EnableEntity(Witch);


      // The wander-and-collect cycle repeats while she is not full, or while the character stands
      // within 3 units of an enabled kettle; an active quest ends it at once.
      while (!QuestActive && (fillState < 1 || (IsEntityEnabled(WitchKettle) && (Character.localPosition - WitchKettle.localPosition).magnitude < 3)))
      {
        // 1) walk around a while

        Vector3 target = Witch.localPosition + Random.insideUnitSphere * WalkDistance;
        target.y = 0;
        target = Vector3.ClampMagnitude(target, PlatformSurfaceRadius * 0.9f);

        // Each walk ends on arrival or after 5 s, whichever comes first.
        t = LevelTime + 5f;
        while (LevelTime < t && !StandardBehaviour_MoveTowards(Witch, target, 1.6f, true, true, false))
        {
          Animate(Witch, WitchAniMove);

          yield return null;

          if (!QuestActive && (Character.localPosition - Witch.localPosition).magnitude < 3)
            goto cancel_porting_cooking; // < even if walking around, pick characters up to feed them to maggots
        }

        // 2) get eyes collected
        t = LevelTime + 5f;
        while (LevelTime < t && fillState < 1)
        {
          // wait for hands
          Animate(Witch, WitchAniCollect);
          fillState += LevelDeltaTime * WitchCollectPerSec;

          yield return null;

          if (!QuestActive && (Character.localPosition - Witch.localPosition).magnitude < 3)
            goto cancel_porting_cooking; // < even if collecting eyes, pick characters up to feed them to maggots
        }
      }

      // Cooking is left only through the goto; if the kettle is gone or she drifts more than 1.5
      // units away, she loops back to approaching it.
      while (true)
      {
        while (true)
        {
          // A missing kettle is placed again, poofed in and given mist before the approach.
          if (!IsEntityEnabled(WitchKettle))
          {
            pos = GetRandomPlatformSpawnPosition(0.5f, .6f);
            pos.y = GetPlatformSurface(pos);
            WitchKettle.localPosition = pos;
            WitchKettle.localRotation = Quaternion.identity;
            EnableEntity(WitchKettle);
            if (WitchPoof)
            {
              WitchPoof.transform.position = WitchKettle.position;
              WitchPoof.Emit();
            }
            if (WitchKettleMist)
              WitchKettleMist.emit = true;
            PlaySound(SfxWitchPort, 1f, 1f);
          }
          Animate(WitchKettle, WitchKettleAniBoil);

          // She walks for up to 2 s toward a random point within 0.75 of the kettle; this inner
          // loop repeats until she ends within 1.5 units of an enabled kettle.
          Vector3 target = WitchKettle.localPosition + Random.insideUnitSphere * .75f;
          target.y = GetPlatformSurface(target);
          t = LevelTime + 2f;
          while (LevelTime < t && !StandardBehaviour_MoveTowards(Witch, target, 1.6f, true, true, false))
          {
            Animate(Witch, WitchAniMove);

            yield return null;

            if (!IsEntityEnabled(WitchKettle))
              break; // recall this function
            if (!QuestActive && (Character.localPosition - Witch.localPosition).magnitude < 3)
              goto cancel_porting_cooking; // < may pick characters up to feed them to maggots
          }

          if (IsEntityEnabled(WitchKettle) && (WitchKettle.localPosition - Witch.localPosition).magnitude <= 1.5f)
            break; // next stage
        }

        PlaySound(SfxWitchStartCooking, 1f, 1f);

        // She spends 5 s filling the kettle only when carrying eyes; a later return with fillState
        // 0 goes straight to stirring.
        if (fillState > 0)
        {
          // 3) put eyes in kettle

          t = LevelTime + 5f;
          while (LevelTime < t)
          {
            StandardBehaviour_RotateTowards(Witch, WitchKettle.localPosition - Witch.localPosition);
            Animate(Witch, WitchAniPut);
            Animate(WitchKettle, WitchKettleAniReceive);

            yield return null;
          }
          fillState = 0;
        }

        // 4) stir the kettle while kettle shoots maggots
        if (WitchKettleBoil) // (turn on on last time to not get truncated when new one pops up)
          WitchKettleBoil.emit = true;

        while (true)
        {
          Animate(Witch, WitchAniPour);
          Animate(WitchKettle, WitchKettleAniBoil);

          yield return null;

          if (!IsEntityEnabled(WitchKettle) || (Witch.localPosition - WitchKettle.localPosition).magnitude > 1.5f)
            break; // < go back to the kettle (either kettle is dead or witch is too far away)

          // Each spit comes after a random pause between 0.1 s and 1 s.
          if (CheckRandomEvent(EventCode.SpawnMaggot, WitchKettleSpitPauseMin, WitchKettleSpitPauseMax, QuestEntityType.Maggot, Maggots))
          {
            Animate(WitchKettle, WitchKettleAniSpit);
            // Only the first disabled maggot is launched. Setting maggotSpawned to false marks it
            // as airborne until UpdateMaggots sees it land.
            for (int i = 0, n = Maggots.Length; i < n; i++)
            {
              Transform maggot = Maggots[i];
              if (!IsEntityEnabled(maggot))
              {
                EnableEntity(maggot);
                maggotSpawned[i] = false;
                maggot.localPosition = WitchKettle.localPosition;
                // A random direction with y removed sets the facing, then y = 3 tilts the launch
                // upward: push (0.8, 0, 0) becomes (0.8, 3, 0), normalized to about (0.26, 0.97,
                // 0), scaled by 1.4 × EntityFallPerSec for 1 s.
                Vector3 push = Random.onUnitSphere;
                push.y = 0;
                maggot.localRotation = Quaternion.LookRotation(push.normalized, Vector3.up);
                push.y = 3f;
                ApplyForce(maggot, push.normalized * (EntityFallPerSec * 1.4f), 1f);
                break;
              }
            }
          }
        }
      }

      // Reached only by goto. witchPorting stays true for 0.5 s while she turns toward the
      // character, then she poofs out and waits 0.3 s before teleporting elsewhere with fillState
      // kept.
      cancel_porting_cooking:

      witchPorting = true;
      t = LevelTime + .5f;
      while (LevelTime < t)
      {
        StandardBehaviour_RotateTowards(Witch, Character.localPosition - Witch.localPosition);
        yield return null;
      }
      if (WitchPoof)
      {
        WitchPoof.transform.position = Witch.position;
        WitchPoof.Emit();
      }
      // While she is disabled, UpdateWitch skips her physics block but keeps stepping this
      // coroutine.
      DisableEntity(Witch);
      witchPorting = false;

      t = LevelTime + .3f;
      while (LevelTime < t)
        yield return null;
    }
  }

  /// <summary>
  /// False while a freshly launched maggot still has its launch force; it turns true on the first
  /// frame without a force, and from then on the maggot walks and can detonate.
  /// </summary>
  bool[] maggotSpawned;
  void UpdateMaggots()
  {
    for (int i = 0; i < Maggots.Length; i++)
    {
      Transform maggot = Maggots[i];
      if (!IsEntityEnabled(maggot))
        continue;
      bool launched = GetForce(maggot) != null;

      bool detonate = false;
      if (!maggotSpawned[i])
      {
        if (!launched)
          maggotSpawned[i] = true;
      }
      else
      {
        Vector3 dist = Character.localPosition - maggot.localPosition;
        dist.y = 0;
        float d = dist.magnitude;
        // It detonates within 1.5 units horizontally of the character, when its disposal is
        // already underway, or when a force acts on it again.
        if (d < 1.5f || IsEntityDisposing(maggot) || launched)
        {
          // A maggot falling off the platform does not explode; it falls and is disposed of
          // instead.
          detonate = !IsFallingFromPlatform(maggot.localPosition);
          if (detonate)
          {
            // disintegrate!
            if (!IsEntityDisposing(maggot) && MaggotExplode)
            {
              MaggotExplode.transform.position = maggot.position;
              MaggotExplode.Play();
            }
            Animate(maggot, MaggotAniDetonate);
            if (RegisterDisposal(maggot, launched ? .05f : .5f)) // produces double sound/effect on death,.. enabled only if disposal is registered first
            {
              // kick falls off linearly with distance: at d = 0.75 it is 0.5, giving a horizontal
              // push of 5 along dist and an upward push of 10; at 1.5 or more it is 0.
              float kick = Mathf.Clamp01(1f - d / 1.5f);
              KickCharacter(dist.normalized * (10f * kick) + new Vector3(0, 20 * kick, 0), 0, true, maggot);
            }
          }
        }
        else
        {
          // It walks straight along its facing at 0.8 units per second and does not steer toward
          // the character.
          maggot.localPosition += maggot.forward * (.8f * LevelDeltaTime);
          Animate(maggot, MaggotAniWalk);
        }
      }

      // A detonating maggot skips platform physics and counts as off-platform, so it also gets the
      // fall animation and a 3 s disposal request.
      bool onPlatform = !detonate && ApplyPlatformPhysics(maggot, 0f);
      if (!onPlatform)
      {
        Animate(maggot, MaggotAniFall);
        RegisterDisposal(maggot, 3f);
        continue;
      }
    }
  }

  /// <summary>
  /// Spawns only through CheckRandomEvent and never on an overturned platform; a new routine begins
  /// with reaping cleared and pausing allowed.
  /// </summary>
  void UpdateReaper()
  {
    if (!IsEntityEnabled(Reaper))
    {
      if (!CheckRandomEvent(EventCode.SpawnReaper, SpawnTimeReaper))
        return;
      if (platformOverturned)
        return;
      EnableEntity(Reaper);
      reaper = UpdateReaper_Coroutine();
      reaping = false;
      pausable = true;
      if (ReaperChannel)
        ReaperChannel.enableEmission = false;
      if (ReaperAE)
        ReaperAE.emit = false;
    }
    if (!reaper.MoveNext())
    {
      reaper = null;
      DisableEntity(Reaper);
      return;
    }
    // While reaping, timeBaseScale is set to 1 every frame.
    if (reaping)
      timeBaseScale = 1f;
  }

  IEnumerator reaper; // used for coroutine
  bool reaping;
  /// <summary>
  /// LevelTime when the last charge began; zombies, thieves, the camera and the tree all measure
  /// their timing windows from it.
  /// </summary>
  float lastReaping;
  AudioClip[] SfxReaperSpawn;
  IEnumerator UpdateReaper_Coroutine()
  {
    // spawn billboard and look at char for a while
    Vector3 pos = Vector3.ClampMagnitude(Character.localPosition + Character.forward * 6f, PlatformSurfaceRadius);
    pos.y = GetPlatformSurface(pos) - 2;
    Reaper.localPosition = pos;

    Vector3 dirC = Character.localPosition - Reaper.localPosition; dirC.y = 0;
    Reaper.localRotation = Quaternion.LookRotation(dirC.normalized, Vector3.up);
    PlaySound(SfxReaperSpawn, 1f, 1f);

    float t = LevelTime + 5;
    pos.y += 2f; // rising from the grave
    while (LevelTime < t && !StandardBehaviour_MoveTowards(Reaper, pos, 2f, false, false, false))
    {
      Animate(Reaper, ReaperAniWalk);
      MarkAsDangerous(Reaper.localPosition, true, .75f, 1f);
      yield return null;
    }

    t = LevelTime + 5;
    // Watch phase of up to 5 s. A character within 3 units starts an attack, and the kill follows
    // if it is still within 2.3 after 1.5 s. Because the attack reuses t, the watch ends once its
    // 3 s of attack and recovery are over.
    while (LevelTime < t)
    {
      // keep char in sight and kill him if he gets close to him
      MarkAsDangerous(Reaper.localPosition, true, .75f, 1f);
      StandardBehaviour_RotateTowards(Reaper, Character.localPosition - Reaper.localPosition);
      Vector3 d = Character.localPosition - Reaper.localPosition;
      if (d.magnitude < 3)
      {
        Animate(Reaper, ReaperAniKill);
        t = LevelTime + 1.5f;
        while (LevelTime < t)
        {
          MarkAsDangerous(Reaper.localPosition, true, .75f, 1f);
          yield return null;
        }
        if ((Character.localPosition - Reaper.localPosition).magnitude < 2.3f)
        {
          SetCharacterDazed(1f);
          KillCharacter(Reaper, DieReason.GameOver_KilledByEnemy);
        }
        t = LevelTime + 1.5f;
        while (LevelTime < t)
          yield return null;
      }
      else
        Animate(Reaper, ReaperAniIdle);
      yield return null;
    }

    // A strike happens only if the character is alive and the area-effect event fires; otherwise
    // the reaper goes straight to sinking.
    if (!charDead && CheckRandomEvent(EventCode.SpawnAreaEffect, ReaperFireTime))
    {
      // Pausing stays off for the whole charge and strike; every path out of this block sets it
      // back on.
      reaping = true;
      pausable = false;
      lastReaping = LevelTime;

      t = LevelTime + ReaperCanalizeTime; // loop charging animation ... then strike
      if (ReaperChannel)
      {
        ReaperChannel.enableEmission = true;
        ReaperChannel.Play();
      }
      while (LevelTime < t)
      {
        Animate(Reaper, ReaperAniCanalizeStrike);
        if (charDead) // < abort if the char has died meanwhile
        {
          EndAnimations(Reaper);
          break;
        }
        yield return null;
      }
      if (ReaperChannel)
      {
        ReaperChannel.Stop();
        ReaperChannel.enableEmission = false;
      }

      if (!charDead)
      {
        // Every active entity except the reaper, zombies, thieves and a tree-held character gets a
        // force of 20 pointing away from the reaper for 0.3 s. Only the character's force kills,
        // even off the platform.
        foreach (Transform entity in ActiveEntities)
        {
          if (entity == Reaper)
            continue;
          if (entity == Character && charSecured) // protection through tree
            continue;
          if (!Zombies.Contains(entity) && !Thieves.Contains(entity))
          {
            EntityForce force = ApplyForce(entity, (entity.position - Reaper.position).normalized * 20f, .3f);
            if (force != null)
              if (entity == Character) // only kill if player otherwise the witch could revive herself
              {
                force.KillAfterwards = true;
                force.KillAfterwardsOnlyIfOverPlatform = false;
              }
          }
        }

        // The strike mesh grows from 0.01 toward 100 at 50 per second, so it reaches full size
        // about 2 s into the 4 s standby.
        float scale = .01f;
        pos = Reaper.localPosition;
        pos.y = GetPlatformSurface(pos) - 1.5f;
        if (ReaperStrike)
        {
          ReaperStrike.localScale = new Vector3(scale, 0.1f, scale);
          ReaperStrike.localPosition = pos;
          EnableEntity(ReaperStrike);
        }
        t = LevelTime + ReaperStrikeStandbyTime;

        if (ReaperAE)
          ReaperAE.Emit();
        while (LevelTime < t)
        {
          scale = Mathf.MoveTowards(scale, 100f, 50f * LevelDeltaTime);
          if (ReaperStrike)
            ReaperStrike.localScale = new Vector3(scale, 0.1f, scale);
          // The danger marker grows with the strike only when no MarkerDangerPrototype is set.
          if (!MarkerDangerPrototype)
            MarkAsDangerous(Reaper.localPosition, true, scale, 1f);
          yield return null;
        }
        if (ReaperStrike)
          DisableEntity(ReaperStrike);
        if (ReaperAE)
          ReaperAE.emit = false;
      }
      reaping = false;
      pausable = true;
    }

    // despawn reaper
    t = LevelTime + 5;
    // After a strike, pos is the strike spot at surface −1.5, so the sink target is surface −3.5;
    // without one it is the risen spawn point, and the target is surface −2.
    pos.y -= 2;
    // Sinking ends on arrival or after 5 s; the coroutine then finishes and UpdateReaper disables
    // the reaper.
    while (LevelTime < t && !StandardBehaviour_MoveTowards(Reaper, pos, 2f, false, false, false))
      yield return null;
  }

  Vector3[] thiefSpeeds, thiefTargets;
  /// <summary>
  /// Unlike zombies, thieves are processed in index order, and the markers are drawn in the same
  /// loop for each thief that is enabled or has just spawned.
  /// </summary>
  void UpdateThieves()
  {
    for (int i = 0, n = Thieves.Length; i < n; i++)
    {
      bool thiefJustSpawned = false;

      Transform thief = Thieves[i];
      if (!IsEntityEnabled(thief))
      {
        // The cap works by index: with MaxThieves 2, only Thieves[0] and Thieves[1] can ever
        // spawn.
        if (MaxThieves >= 0 && i >= MaxThieves)
          continue;
        if (!CheckRandomEvent(EventCode.SpawnThief, SpawnTimeThief, QuestEntityType.Thief, Thieves))
          continue;
        if (platformOverturned)
          continue;
        if (reaping)
          continue;
        EnableEntity(thief);
        thief.localPosition = GraveSpawnPoints.Length > 0 ? GraveSpawnPoints[(++graveSpawnPoint) % GraveSpawnPoints.Length].localPosition : GetRandomPlatformSpawnPosition();
        thiefJustSpawned = true;
        PlaySound(thief.position, SfxZombiSpawn, 1f, 1f);
      }

      // Same 10–19 s shiver window as the zombies, during which the thief gets only platform
      // physics.
      if (LevelTime - lastReaping < ReaperCanalizeTime + ReaperStrikeStandbyTime + ShiverTime && LevelTime - lastReaping > ReaperCanalizeTime) // reaping charge => shock
      {
        Animate(thief, ThiefAniShiver);
        ApplyPlatformPhysics(thief);
      }
      else
        BehaveLikeThiefNPC(thief, ref thiefSpeeds[i], ref thiefTargets[i], thiefTargets, ActiveAvailableBonusEntities, thiefJustSpawned, true, true, false, false, true, 0.05f, true, ThievesSpeedFactor);
      MarkIfQuestItem(thief, 1.5f);
      MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, thief.localPosition, true, .75f);
    }
  }

  IEnumerator tree; // coroutine
  /// <summary>
  /// Creates the tree coroutine on first use and steps it every update; it loops forever, so it is
  /// created only once.
  /// </summary>
  void UpdateTree()
  {
    if (tree == null)
      tree = UpdateTree_Coroutine();
    if (!tree.MoveNext())
      tree = null;
  }
  /// <summary>
  /// The cycle: fall asleep for 2 s, sleep until reaping starts, wake for 2 s, then while reaping
  /// mark the grab spot under the hand. A character within 0.75 of it is lifted, held and put back
  /// down.
  /// </summary>
  IEnumerator UpdateTree_Coroutine()
  {
    EndAnimations(Tree);
    while (true)
    {
      float t;

      t = LevelTime + 2f;
      Animate(Tree, TreeAniFallAsleep);
      while (LevelTime < t)
      {
        // falling asleep animation
        yield return null;
      }

      while (!reaping)
      {
        // sleeping
        Animate(Tree, TreeAniAsleep);
        yield return null;
      }


      t = LevelTime + 2f;
      Animate(Tree, TreeAniWakeUp);
      while (LevelTime < t)
      {
        // wake up while beginning reaping
        yield return null;
      }

      while (reaping)
      {
        Animate(Tree, TreeAniAwake);

        // mark beneath treeHand
        Vector3 entry = Tree.localPosition + (TreeHand.position - Tree.position); // should always be constant (even if tree depressed)
        entry.y = 0;
        // critical climbs from 0 to 1 over the 10 s charge; 5 s after lastReaping it is 0.5, and
        // it stays at 1 through the strike.
        float critical = Mathf.Clamp01((LevelTime - lastReaping) / ReaperCanalizeTime);
        MarkSpot(entry, true, .75f, critical);

        Vector3 charDist = Character.localPosition - entry;
        charDist.y = 0;
        if (charDist.magnitude < .75f)
        {
          // square with character
          Character.parent = TreeHand;
          // charSecured stops alignment, protects the character from the strike force and stops
          // the reaping warning.
          charSecured = true;
          t = LevelTime + 2f;
          Animate(Tree, TreeAniLiftUp);
          while (LevelTime < t)
          {
            // lift char up
            Character.localPosition = Vector3.MoveTowards(Character.localPosition, Vector3.zero, EntityFallPerSec * LevelDeltaTime);
            BlockCharacter(.5f);
            yield return null;
          }

          // The hold lasts while reaping goes on, the character is alive and its block time,
          // renewed here each frame, is still ahead of LevelTime.
          while (reaping && charBlockTime > LevelTime && !charDead)
          {
            // hold char there while reaping
            BlockCharacter(.5f);
            Animate(Tree, TreeAniHold);
            yield return null;
          }

          t = LevelTime + 2f;
          BlockCharacter(3f);
          Animate(Tree, TreeAniPushDown);
          while (LevelTime < t)
          {
            // push char off platform
            yield return null;
          }
          // Back under the platform, with charSecured false, so normal alignment and the reaping
          // rules apply again.
          Character.parent = Platform;
          SetCharacterDazed(.2f);
          charSecured = false;
        }
        yield return null;
      }
    }
  }

  /// <summary>
  /// Reaper is listed here but not among the enemy entities below; ReaperStrike is in neither list.
  /// </summary>
  protected override IEnumerable<Transform> LevelCustomEntities
  {
    get
    {
      foreach (Transform[] population in new Transform[][] { Zombies, Thieves, Maggots })
        foreach (Transform t in population)
          yield return t;
      yield return Witch;
      yield return WitchKettle;
      yield return Reaper;
    }
  }
  protected override IEnumerable<Transform> LevelCustomEnemyEntities
  {
    get
    {
      foreach (Transform[] population in new Transform[][] { Zombies, Thieves, Maggots })
        foreach (Transform t in population)
          yield return t;
      yield return Witch;
      yield return WitchKettle;
    }
  }

  /// <summary>
  /// Zombies are matched first; the kettle and the reaper map to None.
  /// </summary>
  public override QuestEntityType GetQuestEntityType(Transform hit)
  {
    if (Zombies.Contains(hit))
      return QuestEntityType.Zombie;
    if (hit == Witch)
      return QuestEntityType.Witch;
    if (Maggots.Contains(hit))
      return QuestEntityType.Maggot;
    if (Thieves.Contains(hit))
      return QuestEntityType.Thief;
    return QuestEntityType.None;
  }

  bool CheckTreeIntersection(Vector3 localPos)
  {
    Vector3 _;
    return CheckTreeIntersection(localPos, out _);
  }

  /// <summary>
  /// With radius 2.5 and an entity 1 unit from the tree, d = 1.5 and the shift is 1.5 units
  /// straight away from the tree, of which callers apply 5% per frame. At exactly the radius, d is
  /// 0: it counts as a hit with a zero shift.
  /// </summary>
  bool CheckTreeIntersection(Vector3 localPos, out Vector3 moveOutOfTree)
  {
    Vector3 treeRelToPos = Tree.localPosition - localPos; treeRelToPos.y = 0;
    float d = (reaping ? TreeDeflectRadiusReaping : TreeDeflectRadius) - treeRelToPos.magnitude;
    if (d < 0)
    {
      moveOutOfTree = Vector3.zero;
      return false;
    }
    moveOutOfTree = treeRelToPos.normalized * -d;
    return true;
  }

  /// <summary>
  /// Acts only on a dead character. It clears the reaper state, sets lastReaping back to -100 so no
  /// shiver window is open, removes the maggots and the kettle, and reparents the character in case
  /// the tree held it, before the base revive.
  /// </summary>
  public override void ReviveCharacter()
  {
    if (!charDead)
      return;

    if (ReaperStrike)
      DisableEntity(ReaperStrike);
    DisableEntity(Reaper);
    reaper = null;
    reaping = false;
    pausable = true;
    if (ReaperChannel)
      ReaperChannel.enableEmission = false;
    if (ReaperAE)
      ReaperAE.emit = false;
    lastReaping = -100f;

    foreach (Transform maggot in Maggots)
      DisableEntity(maggot);
    DisableEntity(WitchKettle);
    if (WitchKettleMist)
      WitchKettleMist.emit = false;
    if (WitchKettleBoil)
      WitchKettleBoil.emit = false;

    Character.parent = Platform;

    base.ReviveCharacter();
  }

  protected override Vector3 CharacterSpawnPoint
  {
    // Spawn ring between the tree deflect radius and 3 units, given as fractions of the platform
    // radius (2.5/7.85 ≈ 0.32 to 3/7.85 ≈ 0.38), raised by EntityDropHeight so the character drops
    // in.
    get { return GetRandomPlatformSpawnPosition(TreeDeflectRadius / PlatformSurfaceRadius, 3f / PlatformSurfaceRadius) + new Vector3(0f, EntityDropHeight, 0f); }
  }

  protected override bool CharacterWarn
  {
    get
    {
      // The warning is always on while reaping unless the tree holds the character.
      return (reaping && !charSecured) || base.CharacterWarn;
    }
  }
  protected override bool CharacterCurrentlyInteractive
  {
    get
    {
      // The character is non-interactive here only when reaping and held by the tree at the same
      // time.
      return (!reaping || !charSecured) && base.CharacterCurrentlyInteractive;
    }
  }

  protected override QuestEntityType NextRandomQuestItem
  {
    get
    {
      // Range(0, 20) gives 0..19: 10 means Witch (1 in 20), the other even values Zombie (9 in
      // 20), odd values Thief (10 in 20).
      int rnd = Random.Range(0, 20);
      if (rnd == 10)
        return QuestEntityType.Witch;
      else if (rnd % 2 == 0)
        return QuestEntityType.Zombie;
      else
        return QuestEntityType.Thief;
    }
  }
  public override void AnnounceQuestItem(QuestEntityType type, Transform entity, bool allowDifferent)
  {
    // The kettle is never announced as a quest item.
    if (entity == WitchKettle)
      return;
    base.AnnounceQuestItem(type, entity, allowDifferent);
  }
}
