/*
 * Runs a bonus level in which the player steers a sheep whose energy acts as its mass and tips the
 * platform once it passes the turnover limit, which ends the round. Awake fills the base class's
 * energy and animation constants with sheep values before calling base.Awake. It then caches the
 * inspector value of BonusCollectable. Each frame UpdateCharacter scales the sheep and announces
 * its mass, and UpdateAllNPCs drives the black sheep as bonus thieves. A kick near a bonus with
 * presents makes bonuses collectable until the kick ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Controls = LevelControlBase.Controls;
using AnimationDefinition = LevelControlBase.AnimationDefinition;
using SfxFlags = LevelControlBase.SfxFlags;
using KickComboDefinition = LevelControlBase.KickComboDefinition;
using BonusType = LevelControlBase.BonusType;
using BonusState = LevelControlBase.BonusState;
using EventCode = LevelControlBase.EventCode;
using QuestEntityType = LevelControlBase.QuestEntityType;
using DieReason = LevelControlBase.DieReason;

public sealed class SunnyBonusLevelControl : BonusLevelControlBase
{
	// "objects" Transforms
	public Transform[] BlackSheep;

	// level state
	Vector3[] blackSheepTargets;
	Vector3[] blackSheepSpeeds;
	/// <summary>
	/// Copy of BonusCollectable taken after base.Awake; the kick handlers set the base property
	/// temporarily and restore it from this copy.
	/// </summary>
	Boolean bonusCollectable;

	// level properties
	float StartEnergy = 25f;
	/// <summary>
	/// Energy at which the platform tips; half of it (62.5) is where the sheep reaches normal size
	/// and starts being marked dangerous.
	/// </summary>
	float TurnoverEnergy = 125f;
	/// <summary>
	/// Negative means every black sheep slot is kept active.
	/// </summary>
	int MaxBlackSheep = -1;
	float BlackSheepSpeedFactor = 1.8f;

	static readonly AnimationDefinition SheepAniIdle = new AnimationDefinition("sheep_idle_eat", 10, 1);
	static readonly AnimationDefinition SheepAniWalk = new AnimationDefinition("sheep_walk", 10, 2);
	static readonly AnimationDefinition SheepAniRun = new AnimationDefinition("sheep_run", 10, 2);
	static readonly AnimationDefinition SheepAniKick = new AnimationDefinition("sheep_kick", 30, 3, 1f, false, "actor_kick", SfxFlags.RandomPitch, 1f);
	static readonly AnimationDefinition SheepAniHit = new AnimationDefinition("sheep_idle_backmassage", 40, 4, 1f, false, "sheep_bah", SfxFlags.RandomPitch, 1f);
	static readonly AnimationDefinition SheepAniGrab = new AnimationDefinition("sheep_star_junk", 50, 5, 1f, true);
	static readonly AnimationDefinition SheepAniGrab2 = new AnimationDefinition("sheep_star_junk2", 50, 5, 0.5f, true);
	static readonly AnimationDefinition SheepAniFall = new AnimationDefinition("sheep_fall", 100, 9, 1f, false, "sheep_bah", SfxFlags.Loop | SfxFlags.RandomPitch, 1f);

	protected override void Awake()
	{
		if (initialized)
			return;

		// level constants
		CharacterEnergyStart = TurnoverEnergy;
		// With StartEnergy 25 this is max(10, 12.5) = 12.5.
		CharacterEnergyEmergency = Mathf.Max(10f, StartEnergy / 2f);
		CharacterEnergyDisplayPercental = true;
		CharacterEnergyClock = 8f;
		CharacterEnergyHeart = 16f;
		LifeTimeClock = 20f;
		SpawnTimeClock = 1f;
		LifeTimeHeart = 20f;
		SpawnTimeHeart = 10f;
		CharacterFootKickRange = 1.5f;
		WeaponHitStrengthMultiplier = 0.6f;
		BonusCollectable = false;
		ThievesKickDistance = 0.75f;
		ThiefAniIdle = SheepAniIdle;
		ThiefAniWalk = SheepAniWalk;
		ThiefAniRun = SheepAniRun;
		ThiefAniHit = SheepAniHit;
		ThiefAniKick = SheepAniKick;
		ThiefAniGrab = SheepAniGrab;
		ThiefAniGrab2 = SheepAniGrab2;
		ThiefAniFallDown = SheepAniFall;
		CharAniIdle1 = SheepAniIdle;
		CharAniIdle2 = SheepAniIdle;
		CharAniWalkSlow = SheepAniWalk;
		CharAniWalkLoaded = SheepAniWalk;
		CharAniWalk = SheepAniWalk;
		CharAniRun = SheepAniRun;
		CharAniFootKick = SheepAniKick;
		CharAnisKick = new KickComboDefinition[] {
			new KickComboDefinition(SheepAniKick, 0.5f),
		};
		CharAniDaze = SheepAniHit;
		CharAniHit = SheepAniHit;
		CharAniFallAlmost = SheepAniFall;
		CharAniFall = SheepAniFall;
		CharAniDie = SheepAniHit;

		// initialize level state
		blackSheepTargets = new Vector3[BlackSheep.Length]; blackSheepTargets.Initialize();
		blackSheepSpeeds = new Vector3[BlackSheep.Length]; blackSheepSpeeds.Initialize();

		// base call now because it depends on level constants
		base.Awake();

		// level constants depending on base constants or other game constants
		bonusCollectable = BonusCollectable;	// base class inits with value from Unity inspector, thereafter it needs to be handled as constant because it is used as a state variable
	}

	// override level constants
	public override Level Level { get { return Level.Bonus_Sunny; } }
	/// <summary>
	/// Only a round that ended by tipping the platform counts; it is a new best when no best time
	/// exists or the time spent beats it.
	/// </summary>
	public override Boolean IsNewHighscore { get { return platformOverturned && (!PlayerProfile.Current.GetHighscore(Level).LevelHasBestTime || stats.TimeSpentInLevel < PlayerProfile.Current.GetHighscore(Level).LevelBestTime); } }

	protected override void UpdateAllNPCs() {
		UpdateBlackSheep();
	}

	protected override void AnimateBonus(Transform entity, BonusState state, BonusType type, int index) {
		if ((type == BonusType.Clock || type == BonusType.Heart) && state == BonusState.Collectable) {
			Transform obj = entity.GetChild(0);
			obj.Rotate(Vector3.up * LevelDeltaTime * 80f);
			// Collectable clocks and hearts hover 0.5 above the platform surface, bobbing by
			// ±0.125 with a period of about 12.6 seconds (2π / 0.5).
			obj.localPosition = new Vector3(obj.localPosition.x, 0.5f + GetPlatformSurface(obj.localPosition) + Mathf.Sin(LevelTime * 0.5f) * 0.125f, obj.localPosition.z);
		}
		else {
			base.AnimateBonus(entity, state, type, index);
		}
	}

	protected override void UpdateCharacter() {
		// Scale is energy over 62.5, clamped: 25 energy gives 0.4, raised to 0.75; 62.5 gives 1;
		// 93.75 or more gives the 1.5 cap.
		Character.localScale = Vector3.one * Mathf.Clamp(charEnergy / (TurnoverEnergy / 2f), 0.75f, 1.5f);
		// Above 62.5 the danger strength rises linearly from 0 to 1 as energy goes to 125 (93.75
		// gives 0.5), and the announced mass is a smoothstep of energy / 125 into 0..0.5.
		if (charEnergy > TurnoverEnergy / 2f) {
			// mark character mass as dangerous if it is contains enough mass
			MarkAsDangerous(Character.localPosition, true, 1.5f, Mathf.Clamp01((charEnergy - TurnoverEnergy / 2f) / (TurnoverEnergy / 2f)));
			AnnouncePlatformMass(Character.localPosition, Mathf.SmoothStep(0, 0.5f, charEnergy / TurnoverEnergy));
			// The platformOverturned check makes tipping and EndGame happen once even while energy
			// stays above the limit.
			if (charEnergy > TurnoverEnergy && !platformOverturned) {
				OverturnPlatform(Character.localPosition);
				EndGame();
			}
		}
		base.UpdateCharacter();
	}

	protected override Boolean UpdateCharacter_StartKick() {
		Boolean regularKick = base.UpdateCharacter_StartKick();
		// A bonus carrying presents within 0.75 turns the kick into a grab, with either grab clip
		// picked at equal odds; the base kick result is still returned.
		if (!!GetPlatformObjectAt(Character.localPosition, 0.75f, ActiveBonusEntitiesWithPresents)) {
			BonusCollectable = true;
			EndAnimations(Character);
			Animate(Character, UnityEngine.Random.value > 0.5f ? SheepAniGrab : SheepAniGrab2);
		}
		return regularKick;
	}

	protected override void UpdateCharacter_EndKick(Boolean printScore) {
		// Score printing follows the cached inspector value, not the temporary true set when the
		// kick started.
		base.UpdateCharacter_EndKick(!bonusCollectable);
		BonusCollectable = bonusCollectable;
	}

	void UpdateBlackSheep() {

		for (int i = 0, n = BlackSheep.Length; i < n; i++) {

			// enable new black sheep as necessary
			Boolean resetPos = false;
			Transform sheep = BlackSheep[i];
			// Disabled sheep inside the limit are re-enabled at once at a random spawn position,
			// and resetPos tells the thief logic to restart from there.
			if ((MaxBlackSheep < 0 || i < MaxBlackSheep) && !IsEntityEnabled(sheep)) {
				EnableEntity(sheep);
				Vector3 pos = GetRandomPlatformSpawnPosition(0.1f, 1f);
				sheep.localPosition = pos;
				resetPos = true;
			}

			// let black sheep behave as thieves
			BehaveLikeThiefNPC(sheep, ref blackSheepSpeeds[i], ref blackSheepTargets[i], blackSheepTargets, ActiveAvailableBonusEntities, resetPos, true, true, true, false, true, 0.01f, true, BlackSheepSpeedFactor);

			// mark quest items with high priority
			MarkIfQuestItem(sheep, 1.5f);

			// mark as shadow caster
			MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, sheep.localPosition, true, 0.75f);
		}
	}

	protected override IEnumerable<Transform> LevelCustomEntities { get { foreach (Transform t in BlackSheep) { yield return t; }; } }
	protected override IEnumerable<Transform> LevelCustomEnemyEntities { get { return LevelCustomEntities; } }

	public override void ReviveCharacter() {
		// The sheep restarts at energy 25, shown as 25 / 125 = 0.2 on the energy display.
		if (!charDead)
			return;
		base.ReviveCharacter();
		charEnergy = StartEnergy;
		guiEnergy = StartEnergy / TurnoverEnergy;
		lastDieReason = DieReason.GameOver_MissionLost;
	}

}
