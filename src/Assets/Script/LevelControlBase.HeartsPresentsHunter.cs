/*
 * Runs the per-frame update for three pools of bonus items (hearts, presents, essentials) and the
 * steering of hunter and thief NPCs. Each pool keeps a fixed array of transforms plus state and
 * time arrays under the same index. A disabled slot may respawn through a random event; an enabled
 * slot moves through Spawning, Collectable, Collected or Stolen, and Frozen keeps its lifetime
 * from running. The thief grab callback marks a Collectable bonus as Stolen and, for stars, clocks
 * and hearts, stores the thief in the matching owner array. UpdateHearts later reads those owner
 * arrays to place every item a thief holds on one ring around it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class LevelControlBase : MonoBehaviour {
#region base methods
	/// <summary>
	/// Each heart slot i is first respawned if it is disabled and allowed to spawn, then stepped
	/// through its state machine, then animated; Hearts, heartStates, heartOwners and heartTimes
	/// must all hold slot i.
	/// </summary>
	void UpdateHearts() {
		for (int i = 0, l = Hearts.Length; i < l; i++) {
			Transform bonus = Hearts[i];
			if (!IsEntityEnabled(bonus)) {
				// A negative MaxHearts means no cap; with MaxHearts 2 only slots 0 and 1 can
				// respawn. This check only guards respawning, so an enabled slot beyond the cap
				// still updates.
				if (MaxHearts >= 0 && i >= MaxHearts) {
					continue;
				}
				if (!CanSpawnBonus) {
					continue;
				}
				if (!CheckRandomEvent(EventCode.SpawnHeart, SpawnTimeHeart)) {
					continue;
				}
				// Items that must fall begin in Spawning and become collectable only once they
				// settle. The owner is cleared so a thief from an earlier life is not reused.
				heartStates[i] = BonusFallToPlatform ? BonusState.Spawning : BonusState.Collectable;
				heartOwners[i] = null;
				// The lifetime start is set again when Spawning ends, so an item that falls ages
				// only from the moment it lands.
				heartTimes[i] = LevelTime;
				EnableEntity(bonus);
				bonus.localPosition = GetBonusSpawnPosition(SpawnRadiusHeartFrom, SpawnRadiusHeartTo);
				bonus.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360.0f, Vector3.up);
				bonus.localScale = Vector3.one;
			}
			switch (heartStates[i]) {
			case BonusState.Collectable:
				if (BonusFallToPlatform) {
					// While rainTime lies in the future, the item slides away from the local
					// origin along the direction of its own position.
					if (rainTime > LevelTime) {
						bonus.localPosition += bonus.localPosition.normalized * (RainSlidePerSec * LevelDeltaTime);
					}
					// A false result from the platform physics is treated as the item leaving the
					// platform, so it is queued for disposal.
					if (!ApplyPlatformPhysics(bonus, 0.0f, false, true)) {
						RegisterDisposal(bonus, 3.0f);
					}
				}
				// This is the fraction of the lifetime used up: with LifeTimeHeart 10 and 7.5
				// elapsed it is 0.75. The test is strict, so the item is disabled only after the
				// ratio passes 1.0.
				float timeRatio0 = (LevelTime - heartTimes[i]) / LifeTimeHeart; // >= 1.0f == dead
				if (timeRatio0 > 1.0f) {
					DisableEntity(bonus);
				} else if (!charDead) {
					float iconScale0;
					switch (qualityLevel) {
					default:
						// Shrinks in quarter steps: ratio 0.3 gives round(1.2)/4 = 0.25, so the
						// scale is 0.75; ratio 0.9 gives round(3.6)/4 = 1.0, so the scale is 0,
						// clamped to 0.1.
						iconScale0 = Mathf.Clamp((1.0f - (Mathf.Round(timeRatio0 * 4.0f) / 4.0f)), 0.1f, 1.0f);
						break;
					case 0: // medium
						iconScale0 = 1.0f;
						break;
					case 2: // high
						// Continuous shrink: ratio 0.3 gives 0.7, and the scale never drops below
						// 0.1.
						iconScale0 = Mathf.Clamp((1.0f - timeRatio0), 0.1f, 1.0f);
						break;
					}
					Vector3 iconScale0Vec = new Vector3(iconScale0, iconScale0, iconScale0);
					// Writes the transform only when the scale actually changes.
					if (bonus.localScale != iconScale0Vec) {
						bonus.localScale = iconScale0Vec;
					}
					Vector3 dir0 = Character.localPosition - bonus.localPosition;
					// A heart is collected only when it is within reach, has no force acting on
					// it, and BonusCollectable allows it.
					if ((dir0.magnitude < CharacterCollectDistance) && (GetForce(bonus) == null) && BonusCollectable) { // collect
						heartStates[i] = BonusState.Collected;
						// The energy gained falls as the item ages: at ratio 0.75 the character
						// gets 25% of CharacterEnergyHeart.
						GainEnergy(CharacterEnergyHeart * Mathf.Max(0.0f, 1.0f - timeRatio0), bonus);
					}
				}
				break;
			case BonusState.Collected:
				Camera cam0 = Camera.camera;
				// The target is the screen point (0, pixelHeight), the top-left corner, projected
				// 10 units in front of the camera.
				Vector3 screenPos0 = cam0.ScreenToWorldPoint(new Vector3(0, cam0.pixelHeight, 10));	// location of the dust cloud
				// The state stays Collected, so the heart moves toward that point each frame until
				// it is disabled or disposed.
				bonus.position = Vector3.MoveTowards(bonus.position, screenPos0, BonusScreenMovePerSec * LevelDeltaTime);
				// With ClockDust set, the heart is disabled in the same frame it first moves.
				// Otherwise disposal is registered again on every frame while the state is
				// Collected.
				if (ClockDust) {
					DisableEntity(bonus);
				} else {
					RegisterDisposal(bonus, 2.0f);
				}
				break;
			case BonusState.Stolen:
				Transform owner0 = heartOwners[i];
				if (owner0 != null) {
					if (IsEntityEnabled(owner0) && !IsEntityDisposing(owner0)) {	// if owner hasn't been disposed of
						// Counts every bonus this owner holds across clocks, stars and hearts, and
						// finds this heart's place in that set. Example: the owner holds one clock
						// and hearts in slots 2 and 5, and i is 5. After the clock loop the count
						// is 1; slot 2 raises it to 2; slot 5 takes place 2 and the count becomes
						// 3.
						int bonusCount = 0;
						for (int j = 0, cl = clockOwners.Length; j < cl; j++) {
							if (clockOwners[j] == owner0) {
								bonusCount += 1;
							}
						}
						for (int j = 0, sl = starOwners.Length; j < sl; j++) {
							if (starOwners[j] == owner0) {
								bonusCount += 1;
							}
						}
						int bonusNum0 = 0;
						for (int j = 0, hl = heartOwners.Length; j < hl; j++) {
							if (j == i) {
								// The post-increment hands out this heart's place before it counts
								// itself, so bonusCount is at least 1 and the division below is
								// safe.
								bonusNum0 = bonusCount++;
							} else if (heartOwners[j] == owner0) {
								bonusCount += 1;
							}
						}
						// The ring turns at 2 rad per second with its items spread evenly: with
						// three items the offsets are 0, about 2.09 and about 4.19 rad.
						float angle0 = LevelTime * 2 + PI2 / bonusCount * bonusNum0;
						// The ring sits 0.5 above the owner, and its radius grows by 0.03 for each
						// item the owner holds.
						Vector3 offset0 = new Vector3(Mathf.Sin(angle0) * (0.03f * bonusCount), 0.5f, Mathf.Cos(angle0) * (0.03f * bonusCount));
						bonus.localPosition = Vector3.MoveTowards(bonus.localPosition, owner0.localPosition + offset0, BonusDragSpeedPerSec * LevelDeltaTime);
						// The heart faces outward from the owner along the horizontal part of its
						// offset.
						bonus.localRotation = Quaternion.LookRotation(new Vector3(offset0.x, 0.0f, offset0.z), Vector3.up);
						// Shrinks toward a scale of 0.334 at 0.5 per second while it is being
						// carried.
						bonus.localScale = Vector3.MoveTowards(bonus.localScale, new Vector3(0.334f, 0.334f, 0.334f), 0.5f * LevelDeltaTime); // 0.334f == 50.1 / 150.3
					} else { // drop item
						// The owner is gone or being disposed, so the heart is released and thrown
						// back onto the platform.
						heartOwners[i] = null;
						ApplyPlatformPhysics(bonus, 0.0f, true, true, true); // re-align on platform
						// The push points back toward the origin at twice the position, plus a
						// random offset on a circle; its vertical part is then replaced by an
						// upward lift.
						Vector3 force0 = -bonus.localPosition * 2 + GetRandomCirclePosition(0.0f, PlatformSurfaceRadius * 1.5f, UnityEngine.Random.value * EntityFallPerSec * 2.0f);
						force0.y = EntityFallPerSec * 2.0f;
						ApplyForce(bonus, force0, 0.0f);
						// Example: LifeTimeHeart 10, heartTimes 2 and LevelTime 20 give max(2, 15)
						// = 15. The ratio becomes 0.5, leaving 5 of lifetime.
						heartTimes[i] = Mathf.Max(heartTimes[i], LevelTime - LifeTimeHeart * 0.5f);	// means that a dropped bonus item will "live" for at least the next half of LifeTime
						heartStates[i] = BonusState.Collectable;
					}
				} else { // fly away (fall)
					if (!charDead) {
						Vector3 dir0 = Character.localPosition - bonus.localPosition;
						if ((dir0.magnitude < CharacterCollectDistance) && BonusCollectable) { // collect
							heartStates[i] = BonusState.Collected;
							GainEnergy(CharacterEnergyHeart * 0.5f, bonus);
						}
					}
					bonus.localPosition += bonus.localPosition.normalized * (3 * LevelDeltaTime);
					if (!ApplyPlatformPhysics(bonus, 0.0f, false, true)) {
						RegisterDisposal(bonus, 1.0f);
					}
				}
				break;
			case BonusState.Spawning: // NOTE: default == BonusState.Spawning
			default:
				ApplyPlatformPhysics(bonus, 0.0f, true, true);
				// The item becomes Collectable when no fall is required or once it reaches y <= 0.
				// Its lifetime restarts at that moment.
				if (!BonusMustFallToPlatform || (bonus.localPosition.y <= 0)) {
					heartStates[i] = BonusState.Collectable;
					heartTimes[i] = LevelTime;
				}
				break;
			case BonusState.Frozen:
				// Keeps pinning the lifetime start to now, so a frozen item does not age.
				heartTimes[i] = LevelTime;
				break;
			}

			// Animates with the state as it stands after this frame's transition, including a slot
			// disabled earlier in this pass; slots skipped by continue are not animated.
			AnimateBonus(bonus, heartStates[i], BonusType.Heart, i);
		}
	}

	/// <summary>
	/// Follows the same slot pattern as UpdateHearts, with three differences: there is no owner
	/// array, nothing spawns while QuestActive, and collecting a present calls OpenPresent instead
	/// of granting energy.
	/// </summary>
	void UpdatePresents() {
		for (int i = 0, l = Presents.Length; i < l; i++) {
			Transform bonus = Presents[i];
			if (!IsEntityEnabled(bonus)) {
				if (MaxPresents >= 0 && i >= MaxPresents) {
					continue;
				}
				if (QuestActive) {
					continue;
				}
				if (!CanSpawnBonus) {
					continue;
				}
				if (!CheckRandomEvent(EventCode.SpawnPresent, SpawnTimePresent)) {
					continue;
				}
				presentStates[i] = BonusFallToPlatform ? BonusState.Spawning : BonusState.Collectable;
				presentTimes[i] = LevelTime;
				EnableEntity(bonus);
				bonus.localPosition = GetBonusSpawnPosition(SpawnRadiusPresentFrom, SpawnRadiusPresentTo);
				bonus.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360.0f, Vector3.up);
				bonus.localScale = Vector3.one;
			}
			switch (presentStates[i]) {
			case BonusState.Collectable:
				if (BonusFallToPlatform) {
					if (rainTime > LevelTime) {
						bonus.localPosition += bonus.localPosition.normalized * (RainSlidePerSec * LevelDeltaTime);
					}
					if (!ApplyPlatformPhysics(bonus, 0.0f, false, true)) {
						RegisterDisposal(bonus, 3.0f);
					}
				}
				if (!charDead) {
					Vector3 dir0 = Character.localPosition - bonus.localPosition;
					// Collection is tested before expiry and does not depend on the lifetime, so a
					// present can be picked up in the frame it would expire.
					if ((dir0.magnitude < CharacterCollectDistance) && (GetForce(bonus) == null) && BonusCollectable) { // collect
						presentStates[i] = BonusState.Collected;
						// A virtual hook: the base version starts a quest and ignores the origin
						// transform.
						OpenPresent(bonus);
					}
				}
				float timeRatio0 = (LevelTime - presentTimes[i]) / LifeTimePresent; // >= 1.0f == dead
				if (timeRatio0 > 1.0f) {
					DisableEntity(bonus);
				} else {
					float iconScale0;
					switch (qualityLevel) {
					default:
						iconScale0 = Mathf.Clamp((1.0f - (Mathf.Round(timeRatio0 * 4.0f) / 4.0f)), 0.1f, 1.0f);
						break;
					case 0: // medium
						iconScale0 = 1.0f;
						break;
					case 2: // high
						iconScale0 = Mathf.Clamp((1.0f - timeRatio0), 0.1f, 1.0f);
						break;
					}
					Vector3 iconScale0Vec = new Vector3(iconScale0, iconScale0, iconScale0);
					if (bonus.localScale != iconScale0Vec) {
						bonus.localScale = iconScale0Vec;
					}
				}
				break;
			case BonusState.Collected:
			// A stolen present is not carried by its thief; it flies off screen exactly like a
			// collected one.
			case BonusState.Stolen:
				Camera cam0 = Camera.camera;
				// The target is the top centre of the screen, 10 units in front of the camera.
				Vector3 screenPos0 = cam0.ScreenToWorldPoint(new Vector3(cam0.pixelWidth / 2.0f, cam0.pixelHeight, 10));	// top center of the screen
				bonus.position = Vector3.MoveTowards(bonus.position, screenPos0, BonusScreenMovePerSec * LevelDeltaTime);
				RegisterDisposal(bonus, 2.0f);
				break;
			case BonusState.Spawning: // NOTE: default == BonusState.Spawning
			default:
				ApplyPlatformPhysics(bonus, 0.0f, true, true);
				if (!BonusMustFallToPlatform || (bonus.localPosition.y <= 0)) {
					presentStates[i] = BonusState.Collectable;
					presentTimes[i] = LevelTime;
				}
				break;
			case BonusState.Frozen:
				presentTimes[i] = LevelTime;
				break;
			}

			AnimateBonus(bonus, presentStates[i], BonusType.Present, i);
		}
	}

	protected virtual void OpenPresent(Transform origin) {
		StartQuest();
	}

	/// <summary>
	/// Works like UpdateHearts with these differences: spawning ignores CanSpawnBonus, rain sliding
	/// uses a fixed 3 units per second, collecting adds to charEssentials, and a stolen essential
	/// is disabled at once.
	/// </summary>
	void UpdateEssentials() {
		for (int i = 0, l = Essentials.Length; i < l; i++) {
			Transform bonus = Essentials[i];
			if (!IsEntityEnabled(bonus)) {
				if (MaxEssentials >= 0 && i >= MaxEssentials) {
					continue;
				}
				if (!CheckRandomEvent(EventCode.SpawnEssential, SpawnTimeEssential)) {
					continue;
				}
				essentialStates[i] = BonusFallToPlatform ? BonusState.Spawning : BonusState.Collectable;
				essentialTimes[i] = LevelTime;
				EnableEntity(bonus);
				bonus.localPosition = GetBonusSpawnPosition(SpawnRadiusEssentialFrom, SpawnRadiusEssentialTo);
				bonus.localRotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360.0f, Vector3.up);
				bonus.localScale = Vector3.one;
			}
			switch (essentialStates[i]) {
			case BonusState.Collectable:
				if (BonusFallToPlatform) {
					if (rainTime > LevelTime) {
						bonus.localPosition += bonus.localPosition.normalized * (3 * LevelDeltaTime);
					}
					if (!ApplyPlatformPhysics(bonus, 0.0f, false, true)) {
						RegisterDisposal(bonus, 3.0f);
					}
				}
				float timeRatio0 = (LevelTime - essentialTimes[i]) / LifeTimeEssential; // >= 1.0f == dead
				if (timeRatio0 > 1.0f) {
					DisableEntity(bonus);
				} else {
					float iconScale0;
					switch (qualityLevel) {
					default:
						iconScale0 = Mathf.Clamp((1.0f - (Mathf.Round(timeRatio0 * 4.0f) / 4.0f)), 0.1f, 1.0f);
						break;
					case 0: // medium
						iconScale0 = 1.0f;
						break;
					case 2: // high
						iconScale0 = Mathf.Clamp((1.0f - timeRatio0), 0.1f, 1.0f);
						break;
					}
					Vector3 iconScale0Vec = new Vector3(iconScale0, iconScale0, iconScale0);
					if (bonus.localScale != iconScale0Vec) {
						bonus.localScale = iconScale0Vec;
					}
					if (!charDead) {
						Vector3 dir0 = Character.localPosition - bonus.localPosition;
						if ((dir0.magnitude < CharacterCollectDistance) && (GetForce(bonus) == null) && BonusCollectable) { // collect
							essentialStates[i] = BonusState.Collected;
							// The supply falls as the item ages: with
							// CharacterEssentialSupplyPerItem 10 and ratio 0.4 the character gains
							// 6.
							charEssentials += CharacterEssentialSupplyPerItem * Mathf.Max(0.0f, 1.0f - timeRatio0);
						}
					}
				}
				break;
			case BonusState.Collected:
				Camera cam0 = Camera.camera;
				// The target is the top-right corner of the screen, 10 units in front of the
				// camera.
				Vector3 screenPos0 = cam0.ScreenToWorldPoint(new Vector3(cam0.pixelWidth, cam0.pixelHeight, 10));	// location of the dust cloud
				bonus.position = Vector3.MoveTowards(bonus.position, screenPos0, BonusScreenMovePerSec * LevelDeltaTime);
				RegisterDisposal(bonus, 2.0f);
				break;
			case BonusState.Stolen:
				DisableEntity(bonus);
				break;
			case BonusState.Spawning: // NOTE: default == BonusState.Spawning
			default:
				ApplyPlatformPhysics(bonus, 0.0f, true, true);
				if (!BonusMustFallToPlatform || (bonus.localPosition.y <= 0)) {
					essentialStates[i] = BonusState.Collectable;
					essentialTimes[i] = LevelTime;
				}
				break;
			case BonusState.Frozen:
				essentialTimes[i] = LevelTime;
				break;
			}

			AnimateBonus(bonus, essentialStates[i], BonusType.Essential, i);
		}
	}

	// moves the hunter towards the character and tries to kick it. returns false if the hunter is disabled or falling from the platform
	protected bool BehaveLikeHunterNPC(Transform hunter, ref Vector3 currentSpeed, bool initJustSpawned, bool doCharge, bool ignoreHeight, bool dieAtPlace, bool handleAlignment, float mass, bool handleDisposal, float speedFactor, float targetWaitTime) {
		// The default kick action applies the computed force to the character through
		// KickCharacter, passing the hunter as the source.
		return BehaveLikeHunterNPC(hunter, ref currentSpeed, initJustSpawned, doCharge, ignoreHeight, dieAtPlace, handleAlignment, mass, handleDisposal, speedFactor, targetWaitTime, (hunter2, force) => {
			KickCharacter(force, 0.0f, true, hunter2);
		});
	}
	/// <summary>
	/// currentSpeed holds a per-frame displacement, not a velocity; it is capped at a speed times
	/// LevelDeltaTime and added straight to the position. The kickAction callback receives the
	/// hunter and the kick force vector.
	/// </summary>
	protected bool BehaveLikeHunterNPC(Transform hunter, ref Vector3 currentSpeed, bool initJustSpawned, bool doCharge, bool ignoreHeight, bool dieAtPlace, bool handleAlignment, float mass, bool handleDisposal, float speedFactor, float targetWaitTime, Action<Transform, Vector3> kickAction) {
		Vector3 hunterPos = hunter.localPosition;
		// scale speed
		float runSpeedPerSec = 1.6f * speedFactor;
		float runningSpeedPerSec = runSpeedPerSec * HunterRunningSpeedCoFactor;
		float chargingSpeedPerSec = runSpeedPerSec * HunterChargeSpeedCoFactor;
		float walkingSpeedPerSec = runSpeedPerSec * HunterStepSpeedCoFactor;
		float accelerationSpeedPerSec = runSpeedPerSec / 10.0f;
		float decelerationSpeedPerSec = (accelerationSpeedPerSec * 0.1f);
		float giveUpTime = HunterGiveUpTime;
		float escapeTime = HunterEscapeTime;
		float escapeDistance = HunterEscapeDistance;
		float kickStrength = HunterKickStrength;
		// With EntityFallPerSec 10 this is 1.5; it becomes the upward part of the kick direction
		// before normalisation.
		float kickGetUpOffset = 1.5f * (EntityFallPerSec / 10);
		float kickStandingStrength = HunterKickFactorStanding;

		// sanity check
		if (!IsEntityEnabled(hunter)) {
			return false;
		}

		// On spawn the hunter stands still and turns to face the character on the horizontal
		// plane.
		if (initJustSpawned) {
			currentSpeed = Vector3.zero;
			Vector3 dir00 = Character.localPosition - hunter.localPosition;
			dir00.y = 0.0f;
			hunter.localRotation = Quaternion.LookRotation(dir00, Vector3.up);
		}

		EntityForce hunterForce0 = GetForce(hunter);
		// The hunter counts as hit while a force acts on it or while it is burning. This flag is
		// fixed for the whole frame.
		bool isHit0 = (hunterForce0 != null) || IsBurning(hunter);

		// A frozen hunter skips movement, facing and animation, but the platform alignment and
		// fall handling below still run.
		if (!IsFrozen(hunter)) { // make sure hunter isn't "paused"
			// get target position
			Vector3 targetPos0 = Character.localPosition + (charSpeed * 10);
			// A non-charging hunter that is pushed while moving, outside a quest, turns to escape.
			// A force stronger than 5 is zeroed and held for escapeTime, and the target becomes a
			// point escapeDistance from the local origin, on the side of the hunter away from the
			// character.
			if (!doCharge && (hunterForce0 != null) && ((currentSpeed.magnitude > 0.01f) && !QuestActive)) {
				if (hunterForce0.CurrentForce.magnitude > 5.0f) {
					hunterForce0.CurrentForce = Vector3.zero;
					hunterForce0.ConstantEndTime = LevelTime + escapeTime;
				}
				hunterForce0 = null;
				EndEntityEvent(hunter, EventCode.ActionWhile);
				targetPos0 = (hunter.localPosition - Character.localPosition).normalized * escapeDistance; // set target away from the player
			}
			// Close and face to face with the character while the weapon is showing: the target
			// shifts sideways by EntitySizeTriple, switching side with each whole second of
			// LevelTime.
			if (!WeaponAlwaysVisible && IsEntityEnabled(Weapon)) {
				if ((Character.localPosition - hunter.localPosition).magnitude < 3 && Vector3.Dot(hunter.forward, Character.forward) < 0) {
					targetPos0 -= Character.TransformDirection(((int)LevelTime % 2) == 0 ? Vector3.right : Vector3.left) * EntitySizeTriple;
				}
			}
			Vector3 characterPos0 = Character.localPosition;
			if (ignoreHeight) {
				targetPos0.y = hunterPos.y;
				characterPos0.y = hunterPos.y;
			}
			Vector3 dir0 = characterPos0 - hunterPos;
			Vector3 dir100 = targetPos0 - hunterPos;
			float distanceArriveHunter0 = dir100.magnitude;
			float distanceArriveCharacter0 = dir0.magnitude;

			// get running direction and move hunter towards target
			bool shouldRest0 = false;
			// Chasing is considered only while the hunter is not hit, the character is alive and
			// not immune, and the hunter is not being disposed.
			if (!isHit0 && !charDead && !stats.IsImmune && !IsEntityDisposing(hunter)) {
				// decide whether the hunter shall charge or wait
				float giveUpTimeSpan0 = UnityEngine.Random.Range(giveUpTime * 0.75f, giveUpTime * 1.5f);
				float currentTargetWaitTime0 = UnityEngine.Random.Range(targetWaitTime * 0.75f, targetWaitTime * 1.5f);
				TimedEventState charState0 = CheckEntityEvent(hunter, EventCode.ActionWhile, TimedEventFlags.Restart | TimedEventFlags.Start, currentTargetWaitTime0 + giveUpTimeSpan0, currentTargetWaitTime0, giveUpTimeSpan0);
				switch (charState0) {
				case TimedEventState.Started:
				case TimedEventState.BeforeInterval:
				case TimedEventState.AfterInterval:
					// hunter must either charge for a certain time or pause for a given time
					shouldRest0 = !doCharge || (distanceArriveCharacter0 < EntitySizeTriple);
					break;
				}
			} else { // don't run if character is dead or being immune
				shouldRest0 = true;
			}
			if (shouldRest0) { // stop
				// Slows down without changing direction, losing decelerationSpeedPerSec ×
				// LevelDeltaTime of length each frame, and stops at zero.
				float speed0 = currentSpeed.magnitude - (decelerationSpeedPerSec * LevelDeltaTime);
				currentSpeed = speed0 > 0.0f ? Vector3.ClampMagnitude(currentSpeed, speed0) : Vector3.zero;
			} else { // run
				// A charging hunter uses charge speed when it is near its target and walking speed
				// otherwise. A non-charging hunter always uses the base run speed.
				float realRunningSpeedPerSec = doCharge ? (distanceArriveHunter0 < EntitySizeTriple) ? chargingSpeedPerSec : walkingSpeedPerSec : runSpeedPerSec;
				currentSpeed = Vector3.ClampMagnitude(currentSpeed + (dir100.normalized * (accelerationSpeedPerSec * LevelDeltaTime)), realRunningSpeedPerSec * LevelDeltaTime);
			}
			hunter.localPosition = hunter.localPosition + currentSpeed;
			// rotate hunter to face the player
			if (!isHit0 && (distanceArriveHunter0 > 0.0f)) {
				Quaternion ha = hunter.localRotation;
				Quaternion hb = Quaternion.LookRotation(dir100, Vector3.up);
				// The hunter only turns when it is more than 10 degrees off, which keeps it from
				// jittering around small angles.
				if (Mathf.Abs(Quaternion.Angle(ha, hb)) > 10.0f) {
					hunter.localRotation = Quaternion.RotateTowards(ha,
					                                                hb,
					                                                CharacterRotationDegPerSec * LevelDeltaTime);
				}
			}
			// kick
			if (!isHit0 && (distanceArriveCharacter0 < 0.75f + 0.3f) && (Vector3.Dot(hunter.forward, (Character.position - hunter.position).normalized) > 0.0f)) {
				// The kick event runs a delay before, then the kick time, then a delay after. Only
				// the middle interval plays the kick.
				TimedEventState charState0 = CheckEntityEvent(hunter, EventCode.ActionKick, TimedEventFlags.Restart | TimedEventFlags.Start, HunterKickDelayBefore + HunterKickTime + HunterKickDelayAfter, HunterKickDelayBefore, HunterKickTime);
				switch (charState0) {
				case TimedEventState.InInterval:
					Animate(hunter, HunterAniKick);
					// Between 0.75 and 1.05 only the kick animation plays; the force is applied
					// only inside 0.75.
					if (distanceArriveCharacter0 < 0.75f) {
						Vector3 kickOffsetDir = dir0;
						kickOffsetDir.y = kickGetUpOffset;
						EndEntityEvent(hunter, EventCode.ActionWhile); // reset walking animation when kicking in standing position, so we'll start running or walking again before the next charge or pause event
						currentSpeed = Vector3.zero;
						// The kick points horizontally toward the character with its upward part
						// set to kickGetUpOffset. It is normalised and scaled by kickStrength, and
						// further by kickStandingStrength when the hunter is resting.
						kickAction(hunter, kickOffsetDir.normalized * kickStrength * (shouldRest0 ? kickStandingStrength : 1.0f));
					}
					break;
				}
			} else {
				// update animations
				float distanceToMove = currentSpeed.magnitude;
				if (isHit0) {
					// A hunter that dies in place has its force stopped. When handleDisposal is
					// set, the force is held for 1 more second and disposal is queued.
					if (dieAtPlace) {
						Animate(hunter, ThiefAniDieAtPlace);
						if (hunterForce0 != null) {
							hunterForce0.CurrentForce = Vector3.zero;
							if (handleDisposal) {
								hunterForce0.ConstantEndTime = LevelTime + 1.0f;
								RegisterDisposal(hunter, 5.0f);
							}
						}
					} else {
						Animate(hunter, HunterAniHit);
					}
				} else if (shouldRest0) {
					Animate(hunter, HunterAniStop);
				} else if (distanceToMove > 0.0001f) {
					// A charging hunter shows the run animation only within EntitySizeTriple of
					// the character. Otherwise the animation switches to run above the
					// running-speed threshold, and the walk speed scales with 0.5 plus the share
					// of run speed.
					bool runningAni0 = doCharge ? distanceArriveCharacter0 < EntitySizeTriple : (distanceToMove > (runningSpeedPerSec * LevelDeltaTime));
					Animate(hunter, runningAni0 ? HunterAniRun : HunterAniWalk, runningAni0 ? 1.0f : 0.5f + (distanceToMove / (runSpeedPerSec * LevelDeltaTime)));
					if (runningAni0 && (mass > 0.0f)) {
						// While running, the hunter announces a mass that swings with
						// sin(LevelTime × 10), giving the platform a stomping rhythm.
						AnnouncePlatformMass(hunter.localPosition, Mathf.Sin(LevelTime * 10) * mass);
					}
				} else {
					Animate(hunter, HunterAniIdle);
				}
			}
		}

		if (handleAlignment) {
			bool alignOnPlatform0 = ApplyPlatformPhysics(hunter, mass, !isHit0);
			if (!alignOnPlatform0) { // fall
				if (isHit0 && dieAtPlace) {
					// it's not necessary to "fall" anymore ...
					// adjust y position so the dead hunter will still be visible when falling
					if (disposingEntities.ContainsKey(hunter.GetInstanceID()) && (disposingEntities[hunter.GetInstanceID()] - LevelTime > 1.0f)) {
						Vector3 currentPos0 = hunter.localPosition;
						currentPos0.y = Mathf.Max(currentPos0.y, GetPlatformSurface(currentPos0));
						hunter.localPosition = currentPos0;
					}
				} else {
					Animate(hunter, HunterAniFallDown);
					if (handleDisposal) {
						RegisterDisposal(hunter, 3.0f);
					}
				}
				// Losing alignment with the platform makes the method return false, whichever
				// branch ran.
				return false;
			}
		} else {
			// Without alignment the hunter is only tested for falling off; otherwise it announces
			// its full mass.
			if (IsFallingFromPlatform(hunter.localPosition)) { // fall
				Animate(hunter, HunterAniFallDown);
				if (handleDisposal) {
					RegisterDisposal(hunter, 3.0f);
				}
				return false;
			} else if (mass > 0.0f) {
				AnnouncePlatformMass(hunter.localPosition, mass);
			}
		}

		return true;
	}

	protected bool BehaveLikeThiefNPC(Transform thief, ref Vector3 currentSpeed, ref Vector3 currentTarget,
									  Vector3[] otherThievesTargets, IEnumerable<Transform> targetObjects,
									  bool initJustSpawned,
									  bool walkAround,
									  bool avoidCollisions,
									  bool defend,
									  bool dieAtPlace,
									  bool handleAlignment,
									  float mass,
									  bool handleDisposal,
									  float speedFactor) {
		// Wraps the full thief routine with a grab callback that turns the target bonus into a
		// stolen one.
		return BehaveLikeThiefNPC(thief, ref currentSpeed, ref currentTarget,
		                          otherThievesTargets, targetObjects,
		                          initJustSpawned, walkAround, avoidCollisions, defend, dieAtPlace,
		                          handleAlignment, mass, handleDisposal, speedFactor,
		                          (thief2, bonus) => {
			var success = false;
			int i0;
			// The pools are searched by reference in this order: stars, clocks, hearts, presents,
			// essentials. The first match decides, and only a Collectable item can be stolen.
			if ((i0 = Array.IndexOf(Stars, bonus)) != -1) {
				if (starStates[i0] == BonusState.Collectable) {
					starStates[i0] = BonusState.Stolen;
					// The owner stored is the thief passed to this wrapper, and it is this owner
					// array that UpdateHearts reads when arranging the ring.
					starOwners[i0] = thief;
					success = true;
				}
			} else if ((i0 = Array.IndexOf(Clocks, bonus)) != -1) {
				if (clockStates[i0] == BonusState.Collectable) {
					clockStates[i0] = BonusState.Stolen;
					clockOwners[i0] = thief;
					success = true;
				}
			} else if ((i0 = Array.IndexOf(Hearts, bonus)) != -1) {
				if (heartStates[i0] == BonusState.Collectable) {
					heartStates[i0] = BonusState.Stolen;
					heartOwners[i0] = thief;
					success = true;
				}
			} else if ((i0 = Array.IndexOf(Presents, bonus)) != -1) {
				if (presentStates[i0] == BonusState.Collectable) {
					// Presents and essentials have no owner array, so a thief never carries them
					// in a ring.
					presentStates[i0] = BonusState.Stolen;
					success = true;
				}
			} else if ((i0 = Array.IndexOf(Essentials, bonus)) != -1) {
				if (essentialStates[i0] == BonusState.Collectable) {
					essentialStates[i0] = BonusState.Stolen;
					success = true;
				}
			} else if (ThievesDisposingNonBonusTargetObject) {
				DisableEntity(bonus);
				success = true;
			} else {
				// thief can only walk around if the targetObject is NOT a bonus item
				walkAround = false;
			}
			if (success) {
				// Range(0, 2) returns 0 or 1, so the two grab animations are picked with equal
				// chance.
				Animate(thief, (UnityEngine.Random.Range(0, 2) == 0) ? ThiefAniGrab : ThiefAniGrab2);
			}
			// The callback returns true whether or not the grab succeeded.
			return true; // continue
		});
	}
#endregion
}
