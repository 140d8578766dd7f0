/*
 * Runs the per-frame update for the player character and for two kinds of collectable bonus, stars
 * and clocks. UpdateCharacter moves, turns and animates the character from input, then starts a
 * kick or shot through UpdateCharacter_StartKick. While the kick's timed interval is open, it
 * finds enemies with UpdateCharacter_CheckKickHit and strikes them through
 * UpdateCharacter_DetermineKickStrength and UpdateCharacter_HandleKickHit; UpdateCharacter_EndKick
 * closes the kick and prints a rating. These methods share charCombo (-1 when no combo runs),
 * charComboStep, charLastAction, charBestHit and lastHitTimes. Stars and clocks each keep parallel
 * state, owner and time arrays per slot, and each frame move every slot through Spawning,
 * Collectable, Collected, Stolen or Frozen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public abstract partial class LevelControlBase : MonoBehaviour
{
	/// <summary>
	/// Called once per frame. Movement and animation happen only while input is accepted; kick
	/// handling reads the attack flag from that same input call, so its order here matters.
	/// </summary>
	protected virtual void UpdateCharacter ()
	{
		Vector3 motion;
		bool attack;
		// The assignment stores whether input was accepted, and kick handling further down reads
		// it. When input is refused, only the daze animation is shown, and only while charDazeTime
		// lies in the future.
		if (charCanInteract = GetCharacterControllerInput(out motion, out attack, CharacterActionUnblocks, CharacterActionUnimmunes)) {
			// handle character motion
			charSpeed = motion;
			// The speed is measured before the load and essentials scaling below. Tilt, travel
			// stats and animation choice therefore see the raw input speed, not the distance
			// actually moved.
			float movedSpeed = motion.magnitude;
			if (movedSpeed > 0.001f) {
				// Carrying a load, or showing a heavy weapon, halves the step.
				if (charLoaded || (WeaponIsHeavy && IsEntityEnabled(Weapon)))
					motion *= 0.5f;
				if (CharacterEssentialsAsMotionSpeed)
					motion *= Mathf.Max(0.25f, charEssentials);
				Character.localPosition += motion;

				// This is the ratio of this frame's speed to full speed. For example, moving 0.05
				// units in a frame where full speed gives 0.05 yields 1.0.
				float charTilt = movedSpeed / (CharacterMoveSpeedPerSec * LevelDeltaTime) /* theoretical max speed */;
				stats.AnnounceTravel(movedSpeed);

				// orient character
				Quaternion charRotCur = Character.localRotation;
				// motion is nonzero here because movedSpeed passed the 0.001 check and the scale
				// factors are positive, so LookRotation gets a valid direction.
				Quaternion charRotDiff = Quaternion.LookRotation(motion, Vector3.up);
				// The character only turns when it is more than 10 degrees off its heading, which
				// avoids jitter. The turn rate grows with tilt, so faster movement turns faster.
				if (Mathf.Abs(Quaternion.Angle(charRotCur, charRotDiff)) > 10.0f)
					Character.localRotation = Quaternion.RotateTowards(charRotCur, charRotDiff, charTilt * CharacterRotationDegPerSec * LevelDeltaTime);

				// Above 1.9 times the theoretical max the run animation is used. Load takes
				// precedence over slowness, and slowness over running.
				bool isFast = charTilt > 1.9f;
				bool isSlow = CharacterEssentialsAsMotionSpeed && charEssentials < 0.5f;
				if (charLoaded)
					Animate(Character, CharAniWalkLoaded);
				else
					if (isSlow)
						Animate(Character, CharAniWalkSlow);
					else
						if (isFast) {
							Animate(Character, CharAniRun);
							// A running heavy character rocks the platform. The mass term follows
							// a sine of level time, so its sign alternates at about 1.6 Hz.
							if (CharacterMass > 0.0f)
								AnnouncePlatformMass(Character.localPosition, Mathf.Sin(LevelTime * 10.0f) * CharacterMass * 0.5f);
						} else
							Animate(Character, CharAniWalk, charTilt);
			}
			else
				Animate(Character, Random.Range(1, 10) == 1 ? CharAniIdle2 : CharAniIdle1);
		}
		else
			if (charDazeTime > LevelTime)
				Animate(Character, CharAniDaze);

		// charachter hit
		bool push = GetForce(Character) != null;
		// Any force on the character counts as being hit. The running kick event is ended so the
		// kick is interrupted.
		if (push) {
			Animate(Character, CharAniHit);
			EndEntityEvent(Character, EventCode.ActionKick);
		}

		if (charCanInteract) {
			if (attack) {
				// This is refreshed on every frame the attack is held. The combo logic below
				// compares against it to detect a released button (more than 0.25 s old).
				charLastActionContinue = LevelTime;

				// A new kick is only started when no kick event exists yet or the last one has
				// expired, so holding attack does not restart a kick that is in progress.
				switch (CheckEntityEvent(Character, EventCode.ActionKick, TimedEventFlags.None)) {
					case TimedEventState.NotStarted:
					case TimedEventState.Expired:
						// StartKick returns false for a shot. In that case no kick event is opened
						// and the per-kick trackers are left alone.
						if (UpdateCharacter_StartKick()) {
							KickComboDefinition combo = charCombo != -1 ? CharAnisKick[charCombo] : StandardKick_Foot;
							// The timed event is set to the combo's total time and hit interval.
							// Later frames query only its state.
							CheckEntityEvent(Character, EventCode.ActionKick, TimedEventFlags.SetTotalTime | TimedEventFlags.SetIntervalStartOrTime | TimedEventFlags.SetIntervalLength, combo.TotalTime, combo.KickIntervalStart, combo.KickIntervalLength);
							charLastAction = LevelTime;
							charLastStrongKick = false;
							charBestHit = 0.0f;
							charLastHit = null;
							charLastHitStrengthNormalized = 0.0f;
						}
						break;
				}
			}

			// Hits are only tested while armed. EndIfExpired lets the event report Expired once,
			// so EndKick runs when the kick finishes.
			if (charArmed)
				switch (CheckEntityEvent(Character, EventCode.ActionKick, TimedEventFlags.EndIfExpired)) {
					case TimedEventState.InInterval:
						if (WeaponHitPoints.Length > 0) {
							for (int i = 0; i < WeaponHitPoints.Length; i++) {
								float hitStrength = -1.0f;

								if (WeaponHitPoints[i]) {
									// charWeaponPos trails each hit point by at most
									// LevelDeltaTime units per frame. The gap therefore measures
									// how fast the weapon is swinging, and it sets the strength.
									Vector3 weaponDiff = WeaponHitPoints[i].position - charWeaponPos[i];
									Vector3 weaponDir = weaponDiff.normalized;
									charWeaponPos[i] = Vector3.MoveTowards(charWeaponPos[i], WeaponHitPoints[i].position, LevelDeltaTime);

									foreach (Transform hit in UpdateCharacter_CheckKickHit(WeaponHitPoints[i], WeaponHitPointRadii[i])) {
										// The swing length is clamped to 0.001..1. A gap of 0.4
										// units yields 40% of the base strength before the timed
										// factor.
										float strengthMultiplier = Mathf.Clamp(weaponDiff.magnitude, 0.001f, 1.0f);

										// The value -1 marks strength as not computed yet, so the
										// combo timing lookup runs at most once per hit point per
										// frame, and only if something was hit.
										if (hitStrength == -1.0f)
											hitStrength = UpdateCharacter_DetermineKickStrength();
										UpdateCharacter_HandleKickHit(
											hit,
											weaponDir,
											strengthMultiplier * EntityBaseKickStrength * WeaponHitStrengthMultiplier * hitStrength,
											0.0f);
									}
								}
							}

							if (charCombo != -1) {
								float time = LevelTime - charLastAction;
								float timeFromReset = LevelTime - charLastActionContinue;
								KickComboDefinition comboDef = CharAnisKick[charCombo];

								// check for special strong kick timing based on combo
								if (!charLastStrongKick && comboDef.StrongKickTime > 0.0f && time >= comboDef.StrongKickTime && time <= comboDef.TotalTime) {
									charLastStrongKick = true;
									AnnounceStrongKick();
								}

								// PrematureOuts are time keys per combo step. Each step whose key
								// is less than 0.1 s ahead is passed if attack was pressed within
								// the last 0.25 s. Otherwise the kick ends there and EndKick plays
								// that step's exit animation. Example: keys 0.3 and 0.6, time
								// 0.25, button held: step 0 is passed.
								while (charComboStep < comboDef.PrematureOuts.Length
								&& comboDef.PrematureOuts[charComboStep].Key - time < 0.1f) {
									if (timeFromReset > 0.25f) {
										EndEntityEvent(Character, EventCode.ActionKick);
										UpdateCharacter_EndKick(!PrintIndividualHitScores);
										break;
									} else {
										charComboStep++;
									}
								}
							}
						} else {
							// Without weapon hit points, a foot kick checks a range around the
							// character. It pushes away from the character at full strength and
							// records each target as the last hit.
							foreach (Transform hit in UpdateCharacter_CheckKickHit(Character, CharacterFootKickRange)) {
								UpdateCharacter_HandleKickHit(hit, hit.position - Character.position, EntityBaseKickStrength * WeaponHitStrengthMultiplier, 0.0f);
								charLastHit = hit;
								charLastHitStrengthNormalized = 1.0f;
							}
						}
						break;

					// The kick's time ran out without an early exit, so weapons are put away and
					// the rating is printed.
					case TimedEventState.Expired:
						UpdateCharacter_EndKick(!PrintIndividualHitScores);
						break;
				}
		}

		// handle platform alignment
		UpdateCharacter_HandleAlignment(false);

		// handle target indicator
		if (WeaponCanShoot) {
			// The indicator follows the current target and is cleared when none exists.
			Transform currentTarget = GetCurrentTarget();
			if (currentTarget)
				SetTargetIndicator(currentTarget.position);
			else
				ResetTargetIndicator();
		}

		// handle immunity
		Material charNextMat = (!charDead && stats.IsImmune) ? CharBlinkMat : CharNormalMat;
		// The character blinks while immune and alive. The material is only assigned when it
		// changes, and only if one is set.
		if (charNextMat && charRenderer.sharedMaterial != charNextMat)
			charRenderer.sharedMaterial = charNextMat;
	}

	/// <summary>
	/// Returns true when a melee kick was started and the caller should open a kick event. Returns
	/// false after firing a shot, which costs energy and needs no event.
	/// </summary>
	protected virtual bool UpdateCharacter_StartKick ()
	{
		if (WeaponCanShoot) {
			// shoot
			LoseEnergy(CharacterEnergyShoot);
			Animate(Character, CharAniShoot);
			stats.AnnounceShotFired();

			// The bullet spawns at an offset to the character's left, up and forward. A random
			// upward tilt of 0 to 0.375 is added to the facing before normalizing.
			Vector3 bulletPos = Character.position + Character.TransformDirection(new Vector3(-0.5f, 0.5f, 0.2f));
			Vector3 bulletRot = Character.forward;
			bulletRot.y = Random.Range(0.0f, 0.375f);
			bulletRot.Normalize();
			GameObject bullet = (GameObject)Instantiate(BulletPrototype, bulletPos, Quaternion.LookRotation(bulletRot, Vector3.up));
			Transform currentTarget = GetCurrentTarget();
			// Each bullet is stored with the target chosen at fire time, which may be null.
			bullets.Add(new KeyValuePair<GameObject, Transform>(bullet, currentTarget));

			return false;
		} else {
			charArmed = true;
			bool weaponShown = false;

			if (Weapon) {
				EnableEntity(Weapon);
				weaponShown = true;
			}
			if (Weapon2) {
				EnableEntity(Weapon2);
				weaponShown = true;
			}

			// Tracked positions are reset to the hit points, so the first swing frame measures
			// motion from the kick's start and not from the last kick.
			for (int i = 0; i < WeaponHitPoints.Length; i++)
				if (WeaponHitPoints[i])
					charWeaponPos[i] = WeaponHitPoints[i].position;

			// A random combo is chosen only when a weapon is actually shown and combos exist.
			// Otherwise the plain foot-kick animation plays and charCombo is not set here.
			if (weaponShown && CharAnisKick.Length > 0) {
				charCombo = Random.Range(0, CharAnisKick.Length);
				charComboStep = 0;
				EndAnimations(Character);
				Animate(Character, CharAnisKick[charCombo].ComboAni);
			}
			else
				Animate(Character, CharAniFootKick);

			stats.AnnounceKick();

			return true;
		}
	}

	protected IEnumerable<Transform> UpdateCharacter_CheckKickHit (Transform weaponHitPoint, float weaponHitRadius)
	{
		// By default the allowed height difference is the hit radius plus 0.75.
		return UpdateCharacter_CheckKickHit(weaponHitPoint, weaponHitRadius, weaponHitRadius + 0.75f);
	}

	/// <summary>
	/// Lazy iterator: it is evaluated during the caller's foreach. It yields enemies near the point
	/// whose local height is within maxYDiff, skipping any still being pushed by a force unless
	/// that force is waiting.
	/// </summary>
	protected virtual IEnumerable<Transform> UpdateCharacter_CheckKickHit (Transform weaponHitPoint, float weaponHitRadius, float maxYDiff)
	{
		foreach (Transform hit in GetWorldObjectsAt(weaponHitPoint.position, weaponHitRadius, true, ActiveEnemyEntities, false)) {
			if (Mathf.Abs(hit.localPosition.y - weaponHitPoint.localPosition.y) > maxYDiff)
				continue;
			EntityForce hitForce = GetForce(hit);
			if (hitForce == null || hitForce.IsInWait)
				yield return hit;
		}
	}

	/// <summary>
	/// Returns the combo's timed strength for the elapsed kick time, or 1.0 without a combo, past
	/// TotalTime, or without entries. It scans from the last entry back and takes the first key not
	/// later than the elapsed time: with keys 0→0.5 and 0.4→1.0, time 0.5 gives 1.0 and time 0.2
	/// gives 0.5.
	/// </summary>
	protected virtual float UpdateCharacter_DetermineKickStrength ()
	{
		float hitStrength = 1.0f;

		if (charCombo != -1) {
			float time = LevelTime - charLastAction;
			KickComboDefinition comboDef = CharAnisKick[charCombo];
			if (time <= comboDef.TotalTime && comboDef.TimedStrengths != null && comboDef.TimedStrengths.Length > 0)
				for (int i = comboDef.TimedStrengths.Length - 1; i >= 0; i--)
					if (time >= comboDef.TimedStrengths[i].Key) {
							hitStrength = comboDef.TimedStrengths[i].Value;
							break;
					}
		}

		return hitStrength;
	}

	protected virtual void UpdateCharacter_HandleKickHit (Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
	{
		int hitId = hit.GetInstanceID();
		// A target struck within the last 0.1 s is ignored. This stops several hit points or
		// consecutive frames from striking it repeatedly; the time is recorded only for hits that
		// get through.
		if (lastHitTimes.ContainsKey(hitId) && LevelTime - lastHitTimes[hitId] < 0.1f)
			return;

		// Strength is expressed as a fraction of base strength times weapon multiplier. For
		// example, a swing of 0.6 at timed strength 1.0 gives 0.6, which also drives sound volume
		// and the best-hit rating.
		float strengthNormalized = Mathf.Abs(strength) / (EntityBaseKickStrength * WeaponHitStrengthMultiplier);
		charLastHitStrengthNormalized = strengthNormalized;
		charBestHit = Mathf.Max(charBestHit, strengthNormalized);
		hitDir.Normalize();

		ApplyForce(hit, hitDir * Mathf.Abs(strength), pseudoForceTimeOrZero);
		PlaySound(hit.position, SfxWeaponHit, strengthNormalized);
		if (Blood) {
			// Blood appears at the first weapon hit point, or 0.75 above the target for foot
			// kicks.
			Vector3 hitPoint = WeaponHitPoints.Length > 0 ? WeaponHitPoints[0].position : hit.position + new Vector3(0.0f, 0.75f, 0.0f);
			Sparkle(Blood, hitPoint);
		}

		// Only hits above about a third of full strength count toward the scored-hit combo. Bonus
		// points start at the second consecutive scored hit: a combo of 3 grants 2.
		if (strengthNormalized > 0.334f) {
			stats.ScoreHit();
			if (stats.HitsScoredCombo > 1)
				GainPoints(stats.HitsScoredCombo - 1, hit, false);
		}

		if (PrintIndividualHitScores)
			PrintScore(hit.position + new Vector3(0.0f, 1.5f, 0.0f), Mathf.RoundToInt(strengthNormalized * 100.0f) + "%", strengthNormalized * 20.0f, Color.white);

		if (QuestActive)
			AnnounceQuestItem(GetQuestEntityType(hit), hit, false);

		lastHitTimes[hitId] = LevelTime;
	}

	/// <summary>
	/// Puts weapons away unless they always stay visible. It plays the exit animation of the combo
	/// step reached, if steps remain, and resets the combo to -1. When asked, it prints a rating
	/// from the best normalized hit of the kick.
	/// </summary>
	protected virtual void UpdateCharacter_EndKick (bool printScore)
	{
		if (!WeaponAlwaysVisible) {
			charArmed = false;

			if (Weapon)
				DisableEntity(Weapon);
			if (Weapon2)
				DisableEntity(Weapon2);
		}

		if (charCombo != -1) {
			KickComboDefinition comboDef = CharAnisKick[charCombo];
			if (charComboStep < comboDef.PrematureOuts.Length) {
				EndAnimations(Character);
				Animate(Character, comboDef.PrematureOuts[charComboStep].Value);
			}

			charCombo = -1;
			charComboStep = 0;
		}

		if (printScore) {
			if (charBestHit > 0.0f) {
				// The rating picks the first bracket the best hit exceeds. For example, 0.75
				// prints Hit70 at size 7, and 1.0 or more prints Hit100.
				if (charBestHit >= 1.0f)
					PrintScore(Character.position, Localized.Get(ResItem.Hit100), 10.0f, Color.white);
				else
					if (charBestHit > 0.9f)
						PrintScore(Character.position, Localized.Get(ResItem.Hit90), 9.0f, Color.white);
					else
						if (charBestHit > 0.8f)
							PrintScore(Character.position, Localized.Get(ResItem.Hit80), 8.0f, Color.white);
						else
							if (charBestHit > 0.7f)
								PrintScore(Character.position, Localized.Get(ResItem.Hit70), 7.0f, Color.white);
							else
								if (charBestHit > 0.6f)
									PrintScore(Character.position, Localized.Get(ResItem.Hit60), 8.0f, Color.white);
								else
									if (charBestHit > 0.5f)
										PrintScore(Character.position, Localized.Get(ResItem.Hit50), 7.0f, Color.white);
									else
										if (charBestHit > 0.4f)
											PrintScore(Character.position, Localized.Get(ResItem.Hit40), 6.0f, Color.white);
										else
											if (charBestHit > 0.3f)
												PrintScore(Character.position, Localized.Get(ResItem.Hit30), 6.0f, Color.white);
											else
												if (charBestHit > 0.2f)
													PrintScore(Character.position, Localized.Get(ResItem.Hit20), 6.0f, Color.white);
												else
													if (charBestHit > 0.1f)
														PrintScore(Character.position, Localized.Get(ResItem.Hit10), 6.0f, Color.white);
													else
														PrintScore(Character.position, Localized.Get(ResItem.Hit0), 5.0f, Color.white);
			} else {
				// With no hit at all, a miss is only shown when an enemy stood within 3 units, so
				// kicking empty space prints nothing.
				if (GetPlatformObjectAt(Character.localPosition, 3.0f, ActiveEnemyEntities, false, null))
					PrintScore(Character.position, Localized.Get(ResItem.HitMissed), 3.0f, Color.white);
			}
		}
	}

	/// <summary>
	/// ApplyPlatformPhysics returning false means the character left the platform, and that result
	/// is kept in charFalling. Death is reported once while alive, but the fall animation keeps
	/// playing.
	/// </summary>
	protected virtual void UpdateCharacter_HandleAlignment (bool clamp)
	{
		if (charFalling = !ApplyPlatformPhysics(Character, CharacterMass, clamp)) {
			if (!charDead) {
				// Overturning wins. Next comes a force marked to kill, credited to the last
				// attacker. Otherwise a hurt within the last 2 s counts as pushed off, and a
				// longer gap as a plain fall.
				if (platformOverturned)
					KillCharacter(null, DieReason.GameOver_PlatformOverturned);
				else {
					EntityForce charForce = GetForce(Character);
					if (charForce != null && charForce.KillAfterwards)
						KillCharacter(charLastHurtBy, DieReason.GameOver_KilledByEnemy);
					else
						KillCharacter(null, LevelTime - charLastHurt < 2.0f ? DieReason.Hurt_PushedFromPlatform : DieReason.Hurt_FallenFromPlatform);
				}
			}

			Animate(Character, CharAniFall);
		}
		else
			if (IsFallingFromPlatform(Character.localPosition))
				Animate(Character, CharAniFallAlmost);
	}

	/// <summary>
	/// Each bonus type is updated once per frame. Essentials are only updated when that feature is
	/// active.
	/// </summary>
	protected virtual void UpdateAllBonusObjects ()
	{
		UpdateStars();
		UpdateClocks();
		UpdateHearts();
		UpdatePresents();
		if (CharacterEssentialsActivated)
			UpdateEssentials();
	}

	protected virtual bool CanSpawnBonus {
		get { return !platformOverturned; }
	}

	protected virtual Vector3 GetBonusSpawnPosition (float radiusFrom, float radiusTo)
	{
		// During rain, bonuses drop from EntityDropHeight anywhere on the platform. Otherwise they
		// use the ring between the given radii.
		return rainTime > LevelTime ? GetRandomPlatformPosition(0.0f, 0.5f, EntityDropHeight) :
			GetRandomPlatformSpawnPosition(radiusFrom, radiusTo);
	}

	/// <summary>
	/// Only collectable bonuses animate, through their first child. Clocks bob 0.5 above the
	/// surface, hearts 1.0, and others 0.5 with a tenfold faster bob.
	/// </summary>
	protected virtual void AnimateBonus (Transform entity, BonusState state, BonusType type, int index)
	{
		if (state == BonusState.Collectable) {
			Transform entityMotion = entity.GetChild(0);
			switch (type) {
				case BonusType.Clock:
					entityMotion.Rotate(Vector3.right * LevelDeltaTime * 80f);
					entityMotion.localPosition = new Vector3(entityMotion.localPosition.x, 0.5f + GetPlatformSurface(entityMotion.localPosition) + Mathf.Sin(LevelTime * 0.5f) * 0.125f, entityMotion.localPosition.z);
					break;
				case BonusType.Heart:
					entityMotion.Rotate(Vector3.right * LevelDeltaTime * 40f);
					entityMotion.localPosition = new Vector3(entityMotion.localPosition.x, 1.0f + GetPlatformSurface(entityMotion.localPosition) + Mathf.Sin(LevelTime * 0.5f) * 0.125f, entityMotion.localPosition.z);
					break;
				default:
					entityMotion.Rotate(Vector3.up * LevelDeltaTime * 80f);
					entityMotion.localPosition = new Vector3(entityMotion.localPosition.x, 0.5f + GetPlatformSurface(entityMotion.localPosition) + Mathf.Sin(LevelTime * 5.0f) * 0.125f, entityMotion.localPosition.z);
					break;
			}
		}
	}

	/// <summary>
	/// Each slot in Stars is a reusable star. A disabled slot may respawn, and an enabled one runs
	/// its state. starStates, starOwners and starTimes are indexed in step with Stars.
	/// </summary>
	private void UpdateStars ()
	{
		bool rain = rainTime > LevelTime;

		for (int i = 0, iMax = Stars.Length; i != iMax; i++) {
			Transform star = Stars[i];

			// spawn star
			if (!IsEntityEnabled(star)) {
				// && binds tighter than ||. Slots at or beyond a nonnegative MaxStars never spawn.
				// Outside rain, a spawn also needs CanSpawnBonus and the random spawn event.
				// During rain, every free slot respawns at once.
				if (MaxStars >= 0 && i >= MaxStars || !rain && (!CanSpawnBonus || !CheckRandomEvent(EventCode.SpawnStar, SpawnTimeStar)))
					continue;

				starStates[i] = BonusFallToPlatform ? BonusState.Spawning : BonusState.Collectable;
				starOwners[i] = null;
				starTimes[i] = LevelTime;
				EnableEntity(star);
				star.localPosition = GetBonusSpawnPosition(SpawnRadiusStarFrom, SpawnRadiusStarTo);
				star.localRotation = Quaternion.AngleAxis(Random.value * 360.0f, Vector3.up);
				star.localScale = Vector3.one;
			}

			// handle star states
			switch (starStates[i])
			{
				case BonusState.Collectable: {
					if (BonusFallToPlatform) {
						// move star down
						if (rain)
							star.localPosition += star.localPosition.normalized * (RainSlidePerSec * LevelDeltaTime); // move away from center
						if (!ApplyPlatformPhysics(star, 0.0f, false, true))
							RegisterDisposal(star, 3.0f);
					}

					// check star time
					float time = (LevelTime - starTimes[i]) / LifeTimeStar;
					if (time > 1.0f)
						DisableEntity(star);
					else {
						// animate star
						if (!charDead && BonusCollectable) {
							// 3-stage shrink animation
							float charStarScale;
							// Quality 0 keeps full size and quality 2 shrinks smoothly. Other
							// levels shrink in quarter steps: time 0.6 rounds 2.4 to 2, giving
							// scale 0.5. The scale never drops below 0.1.
							switch (qualityLevel) {
								default:
									charStarScale = Mathf.Clamp(1.0f - Mathf.Round(time * 4.0f) / 4.0f, 0.1f, 1.0f);
									break;

								case 0:
									charStarScale = 1.0f;
									break;

								case 2:
									charStarScale = Mathf.Clamp(1.0f - time, 0.1f, 1.0f);
									break;
							}

							// apply the new scale
							Vector3 charStarScaleVec = new Vector3(charStarScale, charStarScale, charStarScale);
							if (star.localScale != charStarScaleVec)
								star.localScale = charStarScaleVec;

							// collect star
							Vector3 diff = Character.localPosition - star.localPosition;
							// A star still under a force cannot be collected, so one knocked loose
							// must first come to rest.
							if (diff.magnitude < CharacterCollectDistance && GetForce(star) == null) {
								starStates[i] = BonusState.Collected;
								GainPoint(star);
							}
						}
					}
					break;
				}

				case BonusState.Collected: {
					// A collected star flies toward the screen's top-left corner at depth 10. With
					// StarDust set, it is disabled in the same frame; otherwise disposal follows
					// after 2 s.
					Camera cam = Camera.camera;
					Vector3 dest = cam.ScreenToWorldPoint(new Vector3(0.0f, cam.pixelHeight, 10.0f));
					star.position = Vector3.MoveTowards(star.position, dest, BonusScreenMovePerSec * LevelDeltaTime);

					if (StarDust)
						DisableEntity(star);
					else
						RegisterDisposal(star, 2.0f);
					break;
				}

				case BonusState.Stolen: {
					Transform thief = starOwners[i];
					if (thief != null) {
						if (IsEntityEnabled(thief) && !IsEntityDisposing(thief)) {
							// The total counts every item this thief owns across clocks, stars and
							// hearts. stolenByThief is this star's position in that count, so
							// items spread evenly around the orbit. Example: one clock and stars 0
							// and 2, at i=2: count 3, slot 2, radius 0.09.
							int thiefStolenPoints = 0;
							int stolenByThief = 0;

							for (int j = 0, jMax = clockOwners.Length; j != jMax; j++) {
								if (clockOwners[j] == thief)
									thiefStolenPoints++;
							}
							for (int j = 0, jMax = starOwners.Length; j != jMax; j++) {
								if (i == j)
									stolenByThief = thiefStolenPoints++;
								else
									if (starOwners[j] == thief)
										thiefStolenPoints++;
							}
							for (int j = 0, jMax = heartOwners.Length; j != jMax; j++) {
								if (heartOwners[j] == thief)
									thiefStolenPoints++;
							}

							// The count is at least 1 because this star counts itself, so the
							// division is defined.
							Vector3 stolenPos = new Vector3(Mathf.Sin(LevelTime * 2.0f + (PI2 / thiefStolenPoints) * stolenByThief) * (0.03f * thiefStolenPoints), 0.5f, Mathf.Cos(LevelTime * 2.0f + (PI2 / thiefStolenPoints) * stolenByThief) * (0.03f * thiefStolenPoints));
							star.localPosition = Vector3.MoveTowards(star.localPosition, thief.localPosition + stolenPos, BonusDragSpeedPerSec * LevelDeltaTime);
							star.localRotation = Quaternion.LookRotation(new Vector3(stolenPos.x, 0.0f, stolenPos.z), Vector3.up);
							star.localScale = Vector3.MoveTowards(star.localScale, new Vector3(0.334f, 0.334f, 0.334f), 0.5f * LevelDeltaTime);
						} else {
							// The thief is gone. The star is released, thrown toward the platform
							// center with a random spread and a fixed upward push, and given at
							// least half its lifetime back.
							starOwners[i] = null;
							ApplyPlatformPhysics(star, 0.0f, true, true, true);
							Vector3 force = new Vector3(-star.localPosition.x * 2.0f, EntityFallPerSec * 2.0f, -star.localPosition.z * 2.0f) +
								GetRandomCirclePosition(0.0f, PlatformSurfaceRadius * 1.5f, Random.value * EntityFallPerSec * 2.0f);
							force.y = EntityFallPerSec * 2.0f;
							ApplyForce(star, force);
							starTimes[i] = Mathf.Max(starTimes[i], LevelTime - LifeTimeStar * 0.5f); // refresh star
							starStates[i] = BonusState.Collectable;
						}
					} else {
						// collect star
						Vector3 diff = Character.localPosition - star.localPosition;
						if (!charDead && diff.magnitude < CharacterCollectDistance && BonusCollectable) {
							starStates[i] = BonusState.Collected;
							GainPoint(star);
						}

						// move star down
						star.localPosition += star.localPosition.normalized * (3.0f * LevelDeltaTime); // move away from center
						if (!ApplyPlatformPhysics(star))
							RegisterDisposal(star, 1.0f);
					}
					break;
				}

				case BonusState.Spawning:
				default: {
					ApplyPlatformPhysics(star, 0.0f, true, true);
					// A spawning star becomes collectable on landing at height 0, or at once when
					// landing is not required. Its lifetime starts only then.
					if (!BonusMustFallToPlatform || star.localPosition.y <= 0.0f) {
						starStates[i] = BonusState.Collectable;
						starTimes[i] = LevelTime;
					}
					break;
				}

				case BonusState.Frozen: {
					// A frozen star keeps resetting its time, so its lifetime does not run down
					// while frozen.
					starTimes[i] = LevelTime;
					break;
				}
			}

			// The bonus is animated after its state changes, so a star collected this frame no
			// longer bobs.
			AnimateBonus(star, starStates[i], BonusType.Star, i);
		}
	}

	/// <summary>
	/// Follows the same slot and state scheme as UpdateStars but for Clocks, granting energy
	/// instead of points.
	/// </summary>
	private void UpdateClocks ()
	{
		bool rain = rainTime > LevelTime;

		for (int i = 0, iMax = Clocks.Length; i != iMax; i++) {
			Transform clock = Clocks[i];

			// spawn clock
			if (!IsEntityEnabled(clock)) {
				// The spawn gate is the same as for stars, using MaxClocks and the clock spawn
				// event.
				if (MaxClocks >= 0 && i >= MaxClocks || !rain && (!CanSpawnBonus || !CheckRandomEvent(EventCode.SpawnClock, SpawnTimeClock)))
					continue;

				clockStates[i] = BonusFallToPlatform ? BonusState.Spawning : BonusState.Collectable;
				clockOwners[i] = null;
				clockTimes[i] = LevelTime;
				EnableEntity(clock);
				clock.localPosition = GetBonusSpawnPosition(SpawnRadiusClockFrom, SpawnRadiusClockTo);
				clock.localRotation = Quaternion.AngleAxis(Random.value * 360.0f, Vector3.up);
				clock.localScale = Vector3.one;
			}

			// handle clock states
			switch (clockStates[i])
			{
				case BonusState.Collectable: {
					if (BonusFallToPlatform) {
						// move clock down
						if (rain)
							clock.localPosition += clock.localPosition.normalized * (RainSlidePerSec * LevelDeltaTime); // move away from center
						if (!ApplyPlatformPhysics(clock, 0.0f, false, true))
							RegisterDisposal(clock, 3.0f);
					}

					// check clock time
					float time = (LevelTime - clockTimes[i]) / LifeTimeClock;
					// An expired clock is disabled in place and its slot becomes free to spawn
					// again.
					if (time > 1.0f)
						DisableEntity(clock);
					else {
						// animate clock
						if (!charDead && BonusCollectable) {
							// 3-stage shrink animation
							float charClockScale;
							// The shrink scheme is the same as for stars: quality 0 stays full
							// size, quality 2 is smooth, and other levels shrink in quarter steps.
							switch (qualityLevel) {
								default:
									charClockScale = Mathf.Clamp(1.0f - Mathf.Round(time * 4.0f) / 4.0f, 0.1f, 1.0f);
									break;

								case 0:
									charClockScale = 1.0f;
									break;

								case 2:
									charClockScale = Mathf.Clamp(1.0f - time, 0.1f, 1.0f);
									break;
							}

							// apply the new scale
							Vector3 charClockScaleVec = new Vector3(charClockScale, charClockScale, charClockScale);
							if (clock.localScale != charClockScaleVec)
								clock.localScale = charClockScaleVec;

							// collect clock
							Vector3 diff = Character.localPosition - clock.localPosition;
							if (diff.magnitude < CharacterCollectDistance && GetForce(clock) == null) {
								clockStates[i] = BonusState.Collected;
								// Energy scales with remaining lifetime. Picking a clock up at a
								// quarter of its life gives 75% of CharacterEnergyClock.
								GainEnergy(CharacterEnergyClock * Mathf.Max(0.0f, 1.0f - time), clock);
							}
						}
					}
					break;
				}

				case BonusState.Collected: {
					Camera cam = Camera.camera;
					Vector3 dest = cam.ScreenToWorldPoint(new Vector3(0.0f, cam.pixelHeight, 10.0f));
					clock.position = Vector3.MoveTowards(clock.position, dest, BonusScreenMovePerSec * LevelDeltaTime);

					// With ClockDust set the clock vanishes at once; otherwise it is disposed
					// after 2 s.
					if (ClockDust)
						DisableEntity(clock);
					else
						RegisterDisposal(clock, 2.0f);
					break;
				}

				case BonusState.Stolen: {
					Transform thief = clockOwners[i];
					if (thief != null) {
						if (IsEntityEnabled(thief) && !IsEntityDisposing(thief)) {
							int thiefStolenPoints = 0;
							int stolenByThief = 0;

							// Clocks are counted first here, so a clock's orbit slot depends on
							// its clock index before any stars or hearts the thief holds.
							for (int j = 0, jMax = clockOwners.Length; j != jMax; j++) {
								if (i == j)
									stolenByThief = thiefStolenPoints++;
								else
									if (clockOwners[j] == thief)
										thiefStolenPoints++;
							}
							for (int j = 0, jMax = starOwners.Length; j != jMax; j++) {
								if (starOwners[j] == thief)
									thiefStolenPoints++;
							}
							for (int j = 0, jMax = heartOwners.Length; j != jMax; j++) {
								if (heartOwners[j] == thief)
									thiefStolenPoints++;
							}

							Vector3 stolenPos = new Vector3(Mathf.Sin(LevelTime * 2.0f + (PI2 / thiefStolenPoints) * stolenByThief) * (0.03f * thiefStolenPoints), 0.5f, Mathf.Cos(LevelTime * 2.0f + (PI2 / thiefStolenPoints) * stolenByThief) * (0.03f * thiefStolenPoints));
							clock.localPosition = Vector3.MoveTowards(clock.localPosition, thief.localPosition + stolenPos, BonusDragSpeedPerSec * LevelDeltaTime);
							clock.localRotation = Quaternion.LookRotation(new Vector3(stolenPos.x, 0.0f, stolenPos.z), Vector3.up);
							clock.localScale = Vector3.MoveTowards(clock.localScale, new Vector3(0.334f, 0.334f, 0.334f), 0.5f * LevelDeltaTime);
						} else {
							clockOwners[i] = null;
							ApplyPlatformPhysics(clock, 0.0f, true, true, true);
							Vector3 force = new Vector3(-clock.localPosition.x * 2.0f, EntityFallPerSec * 2.0f, -clock.localPosition.z * 2.0f) +
								GetRandomCirclePosition(0.0f, PlatformSurfaceRadius * 1.5f, Random.value * EntityFallPerSec * 2.0f);
							force.y = EntityFallPerSec * 2.0f;
							ApplyForce(clock, force);
							// Refreshing keeps at least half of LifeTimeClock remaining, without
							// shortening a clock that already had more.
							clockTimes[i] = Mathf.Max(clockTimes[i], LevelTime - LifeTimeClock * 0.5f); // refresh clock
							clockStates[i] = BonusState.Collectable;
						}
					} else {
						// collect clock
						Vector3 diff = Character.localPosition - clock.localPosition;
						if (!charDead && diff.magnitude < CharacterCollectDistance && BonusCollectable) {
							clockStates[i] = BonusState.Collected;
							// A dropped clock picked up while sliding gives a flat half of
							// CharacterEnergyClock, whatever its age.
							GainEnergy(CharacterEnergyClock * 0.5f, clock);
						}

						// move clock down
						clock.localPosition += clock.localPosition.normalized * (3.0f * LevelDeltaTime); // move away from center
						if (!ApplyPlatformPhysics(clock))
							RegisterDisposal(clock, 1.0f);
					}
					break;
				}

				case BonusState.Spawning:
				default: {
					ApplyPlatformPhysics(clock, 0.0f, true, true);
					// As with stars, the lifetime restarts when the clock lands or when landing is
					// not required.
					if (!BonusMustFallToPlatform || clock.localPosition.y <= 0.0f) {
						clockStates[i] = BonusState.Collectable;
						clockTimes[i] = LevelTime;
					}
					break;
				}

				case BonusState.Frozen: {
					// A frozen clock never ages.
					clockTimes[i] = LevelTime;
					break;
				}
			}

			// Collectable clocks spin about the x axis and bob slowly above the surface.
			AnimateBonus(clock, clockStates[i], BonusType.Clock, i);
		}
	}
}
