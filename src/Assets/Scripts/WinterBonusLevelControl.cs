/*
 * Runs a bonus level where the player rides a baby yeti giraffe that never stops moving and whose
 * energy doubles as its speed. That energy drains every frame and changes when clocks and hearts
 * are gained. Awake sets energy and animation constants and sizes the fairy and pig state arrays
 * before calling base.Awake. Each frame UpdateAllNPCs drains energy, tracks top speed, then drives
 * fairies that freeze bonuses, charging pigs and a chasing yeti whose callback ends the game.
 * Kicks become jumps, bonuses frozen into ice blocks are freed by touching them while airborne,
 * and every counted event re-announces the custom stats.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Controls = LevelControlBase.Controls;
using AnimationDefinition = LevelControlBase.AnimationDefinition;
using BonusType = LevelControlBase.BonusType;
using BonusState = LevelControlBase.BonusState;
using EventCode = LevelControlBase.EventCode;
using QuestEntityType = LevelControlBase.QuestEntityType;
using DieReason = LevelControlBase.DieReason;
using SfxFlags = LevelControlBase.SfxFlags;

public sealed class WinterBonusLevelControl : BonusLevelControlBase
{
	#region animation definitions

	static readonly AnimationDefinition BabyYetiGiraffeAni = new AnimationDefinition("giraffe_yeti_baby_walk", 10, 1, 1f, false, "trike_giraffen_ride", SfxFlags.Loop, 1f);
	static readonly AnimationDefinition FairyAniMove = new AnimationDefinition("icefairy_walk", 10, 2, 2f, false);
	static readonly AnimationDefinition FairyAniFreeze = new AnimationDefinition("icefairy_freeze", 30, 3, 1f, false, "fairy_magic", SfxFlags.None, 1f);
	static readonly AnimationDefinition FairyAniTumble = new AnimationDefinition("icefairy_defeat", 99, 9, 1f, true);
	static readonly AnimationDefinition PigAniIdle = new AnimationDefinition("wildschwein_target_fokus", 10, 1);
	static readonly AnimationDefinition PigAniRun = new AnimationDefinition("wildschwein_charge_idle", 10, 2);
	static readonly AnimationDefinition PigAniStop = new AnimationDefinition("wildschwein_charge_stop", 10, 2, 2f, true, "pig_grunt", SfxFlags.RandomPitch, 1f);
	static readonly AnimationDefinition PigAniKick = new AnimationDefinition("wildschwein_charge_attack", 30, 3, 1f, false, "pig_grunt", SfxFlags.RandomPitch, 1f);
	static readonly AnimationDefinition PigAniDie = new AnimationDefinition("wildschwein_roasted", 100, 9, 1f, true, "pig_grunt", SfxFlags.RandomPitch, 1f);
	static readonly AnimationDefinition YetiAniIdle = new AnimationDefinition("yeti_reloaded_idle", 10, 1, 0.5f);
	static readonly AnimationDefinition YetiAniStop = new AnimationDefinition("yeti_reloaded_push", 10, 2, 1f, true, "yeti_shout", SfxFlags.None, 1f);
	static readonly AnimationDefinition YetiAniWalk = new AnimationDefinition("yeti_reloaded_walk", 10, 2, 2f, false, "yeti_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	static readonly AnimationDefinition YetiAniRun = new AnimationDefinition("yeti_reloaded_charge", 10, 2, 1f, false, "yeti_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation, 1f);
	static readonly AnimationDefinition YetiAniPickup = new AnimationDefinition("yeti_reloaded_charge_bodycheck", 35, 3, 2f, true, "actor_kick", SfxFlags.None, 1f);

	#endregion

	// objects Transforms
	public Boolean[] ClockIsNegative;
	public Transform[] Fairies;
	public Transform[] Pigs;
	public Transform Yeti;

	// level constants
	int MaxFairies = -1;
	/// <summary>
	/// Negative limits let every fairy or pig slot spawn.
	/// </summary>
	int MaxPigs = -1;
	float SpawnTimeFairy = 15f;
	float SpawnTimePig = 40f;
	/// <summary>
	/// From and to are equal, so the spawn radius range collapses to the single value 0.8.
	/// </summary>
	const float SpawnRadiusFairyFrom = 0.8f;
	const float SpawnRadiusFairyTo = 0.8f;
	const float SpawnRadiusPigFrom = 0.8f;
	const float SpawnRadiusPigTo = 0.8f;
	float YetiFollowSpeedFactor = 1.5f;
	float PigSpeedFactor = 1.8f;
	float IceblockHitRange = 1.2f;

	// level state
	Vector3[] fairyTargets;
	Vector3[] fairySpeeds;
	Vector3[] pigTargets;
	Vector3[] pigSpeeds;
	Vector3 yetiSpeed;
	int cntFlagInc, cntFlagDec, cntFlagFull;
	int cntPigs;
	int cntBlocks;
	/// <summary>
	/// Highest energy reached so far, reported as the max speed stat.
	/// </summary>
	float maxSpeed;

	protected override void Awake()
	{
		if (initialized)
			return;

		// level properties
		SpawnRadiusClockFrom = SpawnRadiusHeartFrom = 0.1f;
		SpawnRadiusClockTo = SpawnRadiusHeartTo = 0.7f;
		LifeTimeClock = LifeTimeHeart = 40f;
		CharacterEnergyDisplayPercental = true;
		CharacterEnergyStart = 100f;
		CharacterEnergyEmergency = 10f;
		// Base energy loss is off because UpdateAllNPCs applies its own drain.
		CharacterEnergyLossPerSec = 0f;
		CharacterEnergyClock = 50f;
		CharacterEnergyHeart = 200f;
		CameraAdjustmentTresholdDeg = 20f;

		// level constants
		CharAniIdle1 = CharAniIdle2 = null;
		// Idle, fall and hit clips are cleared, and all walk and run clips use the ride clip,
		// since the character always moves.
		CharAniAchievement = CharAniDaze = CharAniDie = CharAniFall = CharAniFallAlmost = CharAniFootKick = CharAniHit = CharAniParry = CharAniRoll = CharAniShoot = null;
		CharAniWalk = CharAniWalkLoaded = CharAniWalkSlow = CharAniRun = BabyYetiGiraffeAni;
		HunterAniIdle = YetiAniIdle;
		HunterAniWalk = YetiAniWalk;
		HunterAniRun = YetiAniRun;
		HunterAniStop = YetiAniStop;
		HunterAniKick = YetiAniPickup;
		HunterAniFallDown = YetiAniWalk;
		HunterKickDelayBefore = 0.5f;

		// initialize level state
		fairySpeeds = new Vector3[Fairies.Length]; fairySpeeds.Initialize();
		fairyTargets = new Vector3[Fairies.Length]; fairyTargets.Initialize();
		pigTargets = new Vector3[Pigs.Length]; pigTargets.Initialize();
		pigSpeeds = new Vector3[Pigs.Length]; pigSpeeds.Initialize();
		yetiSpeed = Vector3.zero;

		// base call now because it depends on level constants
		base.Awake();
	}

	// override level constants
	public override Level Level { get { return Level.Bonus_Winter; } }
	
	// custom stats
	void UpdateCustomStats() {
		// All six counters are announced together with a Max merge, so each stat keeps its highest
		// value.
		stats.AnnounceCustom("escapeMaxSpeed", maxSpeed, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsMaxSpeed));
		stats.AnnounceCustom("escapeFlagsInc", cntFlagInc, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsCollectedIncFlags));
		stats.AnnounceCustom("escapeFlagsDec", cntFlagDec, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsCollectedDecFlags));
		stats.AnnounceCustom("escapeFlagsFull", cntFlagFull, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsCollectedFullFlags));
		stats.AnnounceCustom("escapePigs", cntPigs, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsPigs));
		stats.AnnounceCustom("escapeBlocks", cntBlocks, Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsIceBlocks));
	}

	// impose level constraints
	protected override Boolean GetCharacterControllerInput(out Vector3 acceleration, out Boolean action, Boolean actionUnblocks, Boolean actionUnImmunes) {
		Boolean actioned = base.GetCharacterControllerInput(out acceleration, out action, actionUnblocks, actionUnImmunes);
		// Without input the character keeps its current direction, or picks a random one with
		// non-negative x and z when standing still.
		if (acceleration.sqrMagnitude == 0f) {
			acceleration = charSpeed;
			if (acceleration.sqrMagnitude == 0f)
				acceleration = new Vector3(UnityEngine.Random.value, 0f, UnityEngine.Random.value).normalized;
		}
		// Step is 3.2 × speed factor × frame time × energy / 100; energy 50, factor 1 and 0.02 s
		// frames give 0.032 units, half the full-energy pace.
		acceleration = acceleration.normalized * 3.2f * charSpeedFactor * LevelDeltaTime * (charEnergy / CharacterEnergyStart);
		return actioned;
	}

	// handle alignment
	protected override void UpdateCharacter_HandleAlignment(Boolean clamp) {
		base.UpdateCharacter_HandleAlignment(clamp);
		// block pigs
		Transform obj = GetWorldObjectAt(Character.position, 0.75f, false, Pigs, true);
		if (obj) {
			ApplyForce(obj, (obj.localPosition - Character.localPosition).normalized * 10f + new Vector3(0f, 1.5f, 0f), 0f);
			cntPigs++;
			UpdateCustomStats();
		}
		// stamp iceblock out of ground
		obj = GetWorldObjectAt(Character.position, IceblockHitRange, false, ActiveFrozenBonusEntities, true);
		if (obj) {
			// A frozen bonus within 1.2 is freed only while the character is more than 0.1 above
			// the surface; on the ground the character bounces back with strength 10.
			if (Character.localPosition.y > GetPlatformSurface(Character.localPosition) + 0.1f) {
				Unfreeze(obj);
				cntBlocks++;
				UpdateCustomStats();
			}
			else {
				KickCharacter((Character.localPosition - obj.localPosition).normalized * 10f, 0f, true);
			}
		}
	}
	
	protected override Boolean UpdateCharacter_StartKick() {
		// Kicks become jumps, started only with no active force and within 0.1 of the surface, so
		// jumps can't chain mid-air. The direction is mostly up with a slight lean along the
		// current speed, and the strength is 1.5 × the fall speed for 0.334.
		if (GetForce(Character) == null) {
			if (Character.localPosition.y - GetPlatformSurface(Character.localPosition) < 0.1f) {
				ApplyForce(Character, (Vector3.up * 4f + charSpeed.normalized).normalized * (EntityFallPerSec * 1.5f), 0.334f);
			}
		}
		// Always reports that no regular kick started.
		return false;
	}

	protected override void AnimateBonus(Transform entity, BonusState state, BonusType type, int index) {
		if ((type == BonusType.Clock || type == BonusType.Heart) && state == BonusState.Collectable) {
			Transform obj = entity.GetChild(0);
			obj.Rotate(Vector3.up * LevelDeltaTime * 80f);
			obj.localPosition = new Vector3(obj.localPosition.x, 0.5f + GetPlatformSurface(obj.localPosition) + Mathf.Sin(LevelTime * 0.5f) * 0.125f, obj.localPosition.z);
		}
		else {
			base.AnimateBonus(entity, state, type, index);
		}
	}

	public override void GainEnergy(float time, Transform origin) {
		int idx = Array.IndexOf<Transform>(Clocks, origin);
		// The clock's index in Clocks selects its flag; a negative clock removes 30% of current
		// energy, so 80 drops to 56.
		if (idx >= 0 && idx < ClockIsNegative.Length && ClockIsNegative[idx]) {
			cntFlagDec++;
			UpdateCustomStats();
			base.GainEnergy(charEnergy * -0.3f, origin);
		}
		else if (Array.IndexOf<Transform>(Hearts, origin) != -1) {
			// Hearts count as full flags, every other origin as increasing flags; both pass time
			// through unchanged.
			cntFlagFull++;
			UpdateCustomStats();
			base.GainEnergy(time, origin);
		}
		else {
			cntFlagInc++;
			UpdateCustomStats();
			base.GainEnergy(time, origin);
		}
	}

	protected override void UpdateAllNPCs() {
		// Drain per second is the larger of 1 and (energy/100 clamped to 0.1..1)² × energy / 4,
		// with energy floored at 0.01. At 100 that is 25 per second; at 20 it is 0.04 × 20 / 4 =
		// 0.2, so the minimum of 1 wins.
		charEnergy = Mathf.Max(charEnergy - Mathf.Max(1f * LevelDeltaTime, Mathf.Pow(Mathf.Clamp(charEnergy / CharacterEnergyStart, 0.1f, 1f), 2f) * charEnergy * (LevelDeltaTime / 4f)), 0.01f);
		if (charEnergy > maxSpeed) {
			maxSpeed = charEnergy;
			UpdateCustomStats();
		}
		UpdateFairies();
		UpdatePigs();
		UpdateYeti();
	}

	void UpdateFairies() {

		for (int i = 0, n = Fairies.Length; i < n; i++) {

			// enable new fairies as necessary
			Boolean resetPos = false;
			Transform fairy = Fairies[i];
			if (!IsEntityEnabled(fairy)) {
				// Spawning is skipped beyond MaxFairies, when CheckRandomEvent declines, or once
				// the platform has overturned.
				if ((MaxFairies >= 0 && i >= MaxFairies) || !CheckRandomEvent(EventCode.SpawnFairy, SpawnTimeFairy, QuestEntityType.Fairy, Fairies) || platformOverturned)
					continue;
				EnableEntity(fairy);
				fairy.localPosition = GetRandomPlatformSpawnPosition(SpawnRadiusFairyFrom, SpawnRadiusFairyTo);
				resetPos = true;
			}

			// let fairy behave as thief
			ThiefAniIdle = FairyAniMove;
			ThiefAniWalk = FairyAniMove;
			ThiefAniRun = FairyAniMove;
			ThiefAniHit = FairyAniTumble;
			ThiefAniKick = FairyAniFreeze;
			ThiefAniGrab = FairyAniFreeze;
			ThiefAniGrab2 = FairyAniFreeze;
			ThiefAniFallDown = ThiefAniDieAtPlace = FairyAniTumble;
			// The grab callback calls Freeze on the targeted bonus with 10 and returns true.
			BehaveLikeThiefNPC(fairy, ref fairySpeeds[i], ref fairyTargets[i], fairyTargets, ActiveAvailableBonusEntities, resetPos, true, true, false, false, true, 0f, true, 1.8f, delegate(Transform thief, Transform bonus) { Freeze(bonus, 10f); return true; });

			// mark quest items with high priority
			MarkIfQuestItem(fairy, 1.5f);

			// mark as shadow caster
			MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, fairy.localPosition, true, 0.75f);
		}
	}

	void UpdatePigs() {

		for (int i = 0, n = Pigs.Length; i < n; i++) {

			// enable new pigs as necessary
			Boolean resetPos = false;
			Transform pig = Pigs[i];
			if (!IsEntityEnabled(pig)) {
				if ((MaxPigs >= 0 && i >= MaxPigs) || !CheckRandomEvent(EventCode.SpawnPig, SpawnTimePig, QuestEntityType.Pig, Pigs) || platformOverturned)
					continue;
				EnableEntity(pig);
				pig.localPosition = GetRandomPlatformSpawnPosition(SpawnRadiusPigFrom, SpawnRadiusPigTo);
				resetPos = true;
			}

			// let pig behave as thief
			ThiefAniIdle = PigAniIdle;
			ThiefAniWalk = PigAniRun;
			ThiefAniRun = PigAniRun;
			ThiefAniHit = PigAniStop;
			ThiefAniKick = PigAniKick;
			ThiefAniGrab = PigAniKick;
			ThiefAniGrab2 = PigAniKick;
			ThiefAniFallDown = ThiefAniDieAtPlace = PigAniDie;
			// Pigs get an empty bonus list, so they have no bonus to target.
			BehaveLikeThiefNPC(pig, ref pigSpeeds[i], ref pigTargets[i], pigTargets, new Transform[0], resetPos, true, true, false, true, true, 0.05f, true, PigSpeedFactor);

			// mark quest items with high priority
			MarkIfQuestItem(pig, 1.5f);

			// mark as shadow caster
			MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, pig.localPosition, true, 0.75f);

		}
	}

	void UpdateYeti() {
		
		// A newly enabled yeti is placed at z = PlatformSurfaceRadius and lifted to the surface
		// height there.
		bool resetPos = !IsEntityEnabled(Yeti);
		if (resetPos) {
			Yeti.localPosition = new Vector3(0f, 0f, PlatformSurfaceRadius);
			Yeti.localPosition += new Vector3(0f, GetPlatformSurface(Yeti.localPosition), 0f);
			EnableEntity(Yeti);
		}
		// The callback given to the hunter logic replaces the yeti's animations with the pickup
		// clip and ends the game.
		BehaveLikeHunterNPC(Yeti, ref yetiSpeed, resetPos, false, true, false, false, 0.1f, false, YetiFollowSpeedFactor, 0f, delegate(Transform hunter, Vector3 force) {
			EndAnimations(Yeti, true);
			Animate(Yeti, YetiAniPickup);
			EndGame();
		});
		// always clamp pos
		ApplyPlatformPhysics(Yeti, 0.1f, true, true, true);

		// mark as shadow caster
		MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, Yeti.localPosition, true, 1.5f);
	}

	/// <summary>
	/// The yeti is a custom entity but, unlike fairies and pigs, not an enemy.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEntities { get { foreach (Transform[] set in new Transform[][] { Fairies, Pigs, new Transform[] { Yeti } }) foreach (Transform t in set) { yield return t; }; } }
	protected override IEnumerable<Transform> LevelCustomEnemyEntities { get { foreach (Transform[] set in new Transform[][] { Fairies, Pigs }) foreach (Transform t in set) { yield return t; }; } }

	// no block at spawn point
	protected override Vector3 CharacterSpawnPoint { get { return Vector3.zero; } }
}
