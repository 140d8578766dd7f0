/*
 * Per-frame AI for two NPC kinds, plus shared movement helpers. The thief walks toward or around
 * target objects, picks them up through a callback, steers around obstacles or the Character, can
 * kick the Character, and handles burning, forced, frozen and falling states. The hawk flies a
 * timed out-and-back path driven by a single Timeout event and hits the Character on the way. Both
 * routines keep state across calls in ref vectors, CheckEntityEvent timers and RegisterDisposal
 * deadlines, and return false once the NPC is disabled, falling or expired. The MoveTowards
 * overloads move by SmoothDamp or at a fixed speed, report arrival within 0.1 and share
 * RotateTowards.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public abstract partial class LevelControlBase : MonoBehaviour
{
	//-------------------------------------------------------------------------
	#region NPCs
	//---------------------------------------------------------------------
	// NPC: Thief
	protected bool BehaveLikeThiefNPC(Transform thief, ref Vector3 currentSpeed, ref Vector3 currentTarget,
		Vector3[] otherThievesTargets, IEnumerable<Transform> targetObjects, bool initJustSpawned,
		bool walkAround, bool avoidCollisions, bool defend, bool dieAtPlace,
		bool handleAlignment, float mass, bool handleDisposal, float speedFactor,
		System.Func<Transform, Transform, bool> actionPickup)
	{
		// When walking around, targets are searched only near the thief; otherwise the whole
		// platform surface is searched.
		float targetArea = walkAround ? EntitySizeTriple : PlatformSurfaceRadius;
		float maxSpeedPerSec = 1.6f * speedFactor;
		float runSpeedPerSec = maxSpeedPerSec * ThievesRunSpeedCoFactor;
		// currentSpeed is a per-frame displacement added straight to localPosition, so these rates
		// are multiplied by LevelDeltaTime below. With speedFactor 1: max 1.6, acceleration 0.032,
		// deceleration 0.096.
		float accelerationPerFrame = maxSpeedPerSec / 50.0f;
		float decelerationPerFrame = accelerationPerFrame * 3.0f;
		float researchTime = ThievesDigestTime;
		float circleWaitTime = ThievesAfterDigestWaitTime;
		float kickDistance = ThievesKickDistance;
		float kickStrength = ThievesKickStrength;
		float kickWaitTimeout = ThievesKickWaitTimeout;

		if (!IsEntityEnabled(thief))
			return false;

		if (initJustSpawned)
		{
			currentTarget = GetRandomPlatformPosition(0, 1, 0);
			currentSpeed = Vector3.zero;
			thief.localRotation = Quaternion.AngleAxis(Random.value * 360.0f, Vector3.up);
		}

		var force = GetForce(thief);
		// Any active force or a fire makes the thief immobile.
		bool isImmoble = force != null || IsBurning(thief);
		if (!IsFrozen(thief))
		{
			// While fleeing (rain still running), the thief moves even during a digest pause and
			// may reach the escape speed cap.
			bool stillFleeing = rainTime > LevelTime;
			// This call only reads ActionWait; pickups start it. It reads InInterval during
			// digesting and AfterInterval during the circling wait. Once expired, it is removed
			// here.
			var wait = CheckEntityEvent(thief, EventCode.ActionWait,
				TimedEventFlags.EndIfExpired, circleWaitTime);

			// move the thief
			if (!isImmoble && (stillFleeing || (wait != TimedEventState.InInterval)))
			{
				var oldPos = thief.localPosition;

				// determine target position at which to change the walking direction & speed
				var closestTarget = GetPlatformObjectAt(oldPos, targetArea, targetObjects, true, thief);
				if (closestTarget)
				{
					// ignore targets that are falling or outside of the platform
					if (IsFallingFromPlatform(closestTarget.localPosition) || closestTarget.localPosition.magnitude > PlatformSurfaceRadius)
						closestTarget = null;
				}
				// Without a valid closest target, the thief heads to currentTarget when walking
				// around, or else to its own position, which gives a zero direction and so slows
				// it down.
				var targetPos = closestTarget ? closestTarget.localPosition : walkAround ? currentTarget : oldPos;
				targetPos.y = oldPos.y;

				var tarDir = targetPos - oldPos;
				var velDir = currentSpeed.normalized;

				// The probe point lies ahead along the velocity, its distance growing with speed
				// up to 1.5, and is searched within radius 3. With avoidCollisions the search is
				// among ActiveBodies; otherwise, with defend, only the Character is searched.
				var nearestObstacle = avoidCollisions
					? GetPlatformObjectAt(oldPos + velDir * Mathf.Min(1.5f, currentSpeed.magnitude * 60.0f), 3.0f, ActiveBodies, false, thief)
					: defend ? GetPlatformObjectAt(oldPos + velDir * Mathf.Min(1.5f, currentSpeed.magnitude * 60.0f), 3.0f, new Transform[] { Character }, false, null) : null;

				// This can only be true when avoidCollisions found the Character, because with
				// defend set it is false and with neither option there is no obstacle.
				bool defendingMode = (!defend && nearestObstacle == Character);
				// Character is a target! obstacles after that!
				if (nearestObstacle == Character)
				{
					// The thief sidesteps along the Character's right axis, flipped when LevelTime
					// % 2 equals 0.
					tarDir = Character.TransformDirection(Vector3.right);
					tarDir.y = 0;
					if (LevelTime % 2 == 0)
						tarDir *= -1;
				}
				// circularly avoid collision
				else if (avoidCollisions && nearestObstacle)
				{
					Vector3 diffDir;
					// Steers only when the obstacle lies ahead (positive dot). perpDir is velDir
					// turned 90° in the XZ plane, and the side opposite the obstacle is taken,
					// keeping the target distance as magnitude.
					if (Vector3.Dot(velDir, (diffDir = (nearestObstacle.localPosition - oldPos).normalized)) > 0)
					{
						Vector3 perpDir = new Vector3(velDir.z, velDir.y, -velDir.x);
						bool pleft = (Vector3.Dot(perpDir, diffDir) < 0);
						tarDir =  (pleft ? perpDir : -perpDir) * tarDir.magnitude;
					}
				}

				// normally walk only
				if ((defendingMode && wait == TimedEventState.AfterInterval) || tarDir.magnitude > 0.75f)
				{
					if (defendingMode)
					{
						// Escaping uses the raised cap and a floor of the normal maximum per
						// frame. Example: at half the normal speed, the speed is pushed up to the
						// full normal speed.
						currentSpeed = Vector3.ClampMagnitude(currentSpeed + tarDir.normalized * (accelerationPerFrame * LevelDeltaTime * ThievesEscapingSpeedCoFactor),
							maxSpeedPerSec * LevelDeltaTime * ThievesEscapingSpeedCoFactor);
						if (currentSpeed.magnitude < (maxSpeedPerSec * LevelDeltaTime))
							currentSpeed = currentSpeed.normalized * (maxSpeedPerSec * LevelDeltaTime);
					}
					else
						currentSpeed = Vector3.ClampMagnitude(currentSpeed + tarDir.normalized * (accelerationPerFrame * LevelDeltaTime),
							maxSpeedPerSec * LevelDeltaTime * (stillFleeing ? ThievesEscapingSpeedCoFactor : 1));

				}
				// steadily decrease velocity & check for pickup if not in defense mode
				else if (!defendingMode && wait != TimedEventState.AfterInterval)
				{
					if (!defendingMode)
					{
						// Slows by the deceleration rate and clamps at zero instead of reversing.
						float newSpeed = currentSpeed.magnitude - (decelerationPerFrame * LevelDeltaTime);
						currentSpeed = (newSpeed > 0) ? Vector3.ClampMagnitude(currentSpeed, newSpeed) : Vector3.zero;
					}

					// pickup?
					if (!defendingMode && currentSpeed.sqrMagnitude < 0.001f)
					{
						// Pickup is tried only when nearly stopped (per-frame speed below about
						// 0.032). The first target that actionPickup accepts starts a digest of
						// researchTime followed by circleWaitTime. An ActionWait event that is
						// still running is not restarted.
						foreach (var target in GetPlatformObjectsAt(oldPos, 1.5f, targetObjects, true))
						{
							if (actionPickup(thief, target))
							{
								CheckEntityEvent(thief, EventCode.ActionWait,
									TimedEventFlags.StartIfNew | TimedEventFlags.RestartIfExpired, researchTime + circleWaitTime, 0, researchTime);
								break;
							}
						}
					}

					// determine new position
					if (walkAround)
					{
						// This runs on every frame spent in this branch. Up to 10 random picks
						// avoid targets whose position exactly equals another thief's target;
						// after that, the last pick is kept.
						var availTargets = new List<Transform>(targetObjects);
						if (availTargets.Count > 0)
						{
							int tries = 0;
							do
							{
								targetPos = availTargets[Random.Range(0, availTargets.Count)].localPosition;
							}
							while (System.Array.IndexOf(otherThievesTargets, targetPos) != -1 && (++tries < 10));
						}
						else
						{
							targetPos = GetRandomPlatformPosition(0, 1, 0);
						}
						currentTarget = targetPos;
					}
				}

				// new position
				thief.localPosition += currentSpeed;

				// look in movement direction
				float distLeft = currentSpeed.magnitude;
				// Turning is rate-limited and skipped when the heading is within 10° or the thief
				// barely moved.
				if (distLeft > 0.001f)
				{
					var currRot = thief.localRotation;
					var targRot = Quaternion.LookRotation(currentSpeed, Vector3.up);
					if (Mathf.Abs(Quaternion.Angle(currRot, targRot)) > 10.0f)
					{
						thief.localRotation = Quaternion.RotateTowards(currRot, targRot, CharacterRotationDegPerSec * LevelDeltaTime);
					}
				}

				if (distLeft > 0.001f)
				{
					// run or walk animation, walk slower if moving against a lot of force
					bool runAni = distLeft > (runSpeedPerSec * LevelDeltaTime);
					// Runs when the per-frame displacement exceeds the run speed; otherwise walks,
					// with animation speed 0.5 plus the speed ratio. Example: half the maximum
					// speed gives 1.0.
					Animate(thief, runAni ? ThiefAniRun : ThiefAniWalk, runAni ? 1 : 0.5f + distLeft / (maxSpeedPerSec * LevelDeltaTime));

					// push bullets with every 'step'
					if (mass > 0 && runAni)
						AnnouncePlatformMass(thief.localPosition, Mathf.Sin(LevelTime * 10.0f) * mass * 0.25f);
				}
				else
				{
					// idle animation
					Animate(thief, ThiefAniIdle);
				}
			}
			// not in move mode?
			else if (isImmoble)
			{
				// Keeps the die animation, zeroes the force and re-registers the 5 s disposal on
				// every frame; only the first call sets the deadline.
				if (dieAtPlace)
				{
					Animate(thief, ThiefAniDieAtPlace);

					if (force != null)
					{
						force.CurrentForce = Vector3.zero;
						if (handleDisposal)
						{
							// start the normal flying animation afterwards
							force.ConstantEndTime = LevelTime + 1.0f;

							RegisterDisposal(thief, 5.0f);
						}
					}
				}
				else
					Animate(thief, ThiefAniHit);
			}
			else
			{
				// idle on the original place
				Animate(thief, ThiefAniIdle);
				// idle at least faces the player
				StandardBehaviour_RotateTowards(thief, Character.localPosition -thief.localPosition, true, false);
			}

			// additional goal: kick the player
			if (defend && !isImmoble)
			{
				// Inside range the kick animation plays on every frame. The ActionKick timer
				// starts on the first frame; when it has expired the kick lands and the event is
				// removed, so the next frame in range starts a new timeout.
				if ((Character.localPosition - thief.localPosition).magnitude < kickDistance)
				{
					Animate(thief, ThiefAniKick);

					if (CheckEntityEvent(thief, EventCode.ActionKick,
						TimedEventFlags.StartIfNew | TimedEventFlags.EndIfExpired, kickWaitTimeout) == TimedEventState.Expired)
					{
						var pos = Character.localPosition - thief.localPosition;
						KickCharacter(pos.normalized * kickStrength, 0, true, thief);
						SetCharacterDazed(1.0f);
					}
				}
			}
		}

		// handle platform alignment on a crumbling bridge
		if (handleAlignment)
		{
			// false from ApplyPlatformPhysics means the thief is no longer held by the platform.
			bool isFine = ApplyPlatformPhysics(thief, mass, !isImmoble);
			if (!isFine)
			{
				// burning creatures keep their position, other creatures fall down if they are not on the bridge anymore
				if (isImmoble && dieAtPlace)
				{
					// ...reset position after fall?
					if ((disposingEntities.ContainsKey(thief.GetInstanceID()) &&
						disposingEntities[thief.GetInstanceID()] - LevelTime > 1.0f))
					{
						var pos = thief.localPosition;
						pos.y = Mathf.Max(pos.y, GetPlatformSurface(pos));
						thief.localPosition = pos;
					}
				}
				else
				{
					Animate(thief, ThiefAniFallDown);

					if (handleDisposal)
						RegisterDisposal(thief, 3.0f);
				}

				// Returning false tells the caller the thief is leaving the platform.
				return false;
			}
		}
		else
		{
			// fall off if not on the bridge anymore
			if (IsFallingFromPlatform(thief.localPosition))
			{
				Animate(thief, ThiefAniFallDown);

				if (handleDisposal)
					RegisterDisposal(thief, 3.0f);

				return false;
			}
			else if (mass > 0)
				AnnouncePlatformMass(thief.localPosition, mass);

		}

		// still around
		return true;
	}
	#endregion

	//-------------------------------------------------------------------------
	#region NPCs
	//---------------------------------------------------------------------
	// NPC: Hawk
	protected bool BehaveLikeHawkNPC(Transform hawk, Vector3 pathStart, Vector3 pathEnd,
									float pathTime, float waitTime, ref Vector3 currentVelocity,
									bool initJustSpawned, bool canFly, bool dieAtPlace,
									bool handleAlignment, float mass, bool handleDisposal)
	{
		float kickStrength = HawkKickStrength;
		// The larger distance only triggers the kick animation; defDistance decides an actual hit.
		float kickDistance = HawkKickDistance * 4.0f;  // x4 for checking when to play the animation
		float defDistance = HawkKickDistance;

		if (!IsEntityEnabled(hawk))
			return false;

		// init hawk
		if (initJustSpawned)
		{
			// The hawk is placed at pathStart facing horizontally along the path. Its old Timeout
			// is ended so the call below starts a fresh trip in this frame.
			hawk.localPosition = pathStart;
			var startDir = pathEnd - pathStart;
			startDir.y = 0;
			startDir.Normalize();
			hawk.localRotation = Quaternion.LookRotation(startDir, Vector3.up);
			EndEntityEvent(hawk, EventCode.Timeout);
		}

		// check movement
		var move = CheckEntityEvent(hawk, EventCode.Timeout,
			TimedEventFlags.StartIfNew | TimedEventFlags.EndIfExpired, pathTime + waitTime + pathTime, pathTime, waitTime);
		var force = GetForce(hawk);
		bool isImmoble = force != null || IsBurning(hawk);
		// Within 0.5 above the surface counts as on the ground; only then do alignment and mass
		// apply to a flying hawk.
		bool nearGround = ((hawk.localPosition.y - GetPlatformSurface(hawk.localPosition)) < 0.5f);

		// handle death
		if (isImmoble)
		{
			if (dieAtPlace)
			{
				Animate(hawk, HawkAniDieAtPlace);

				if (force != null)
				{
					force.CurrentForce = Vector3.zero;
					if (handleDisposal)
					{
						// start the normal flying animation afterwards
						force.ConstantEndTime = LevelTime + 1.0f;

						RegisterDisposal(hawk, 5.0f);
					}
				}
			}
			else
				EndEntityEventInterval(hawk, EventCode.Timeout);
		}
		// handle movement
		else if (!IsFrozen(hawk))
		{
			switch (move)
			{
			case TimedEventState.Started:
			case TimedEventState.BeforeInterval:
				StandardBehaviour_MoveTowards(hawk, pathEnd, ref currentVelocity, pathTime, !canFly, true, false);
				Animate(hawk, HawkAniMove);
				break;
			case TimedEventState.InInterval:
				Animate(hawk, HawkAniTurn);
				break;
			case TimedEventState.AfterInterval:
				StandardBehaviour_MoveTowards(hawk, pathStart, ref currentVelocity, pathTime, !canFly, true, false);
				Animate(hawk, HawkAniMove);
				// As a result, a flying hawk gets no platform physics or mass on its return leg.
				nearGround = false;		// this value is needed for the alignment routine
				break;
			case TimedEventState.Expired:
				// Returning false without disabling leaves removal to the caller when
				// handleDisposal is off.
				if (handleDisposal)
					DisableEntity(hawk);
				return false;
			}

			if (move != TimedEventState.InInterval)
			{
				// Hawk wants to hit player
			    if ((Character.localPosition - hawk.localPosition).magnitude < kickDistance)
			        Animate(hawk, HawkAniKick);

	            // Hit player
			    if ((Character.localPosition - hawk.localPosition).magnitude < defDistance && (GetForce(Character) == null) && !stats.IsImmune)
				{	
					// A hit needs the Character free of other forces and not immune. Strength
					// scales with speed relative to 1.6, clamped to 0.1–1; for example speed 0.8
					// gives half strength.
					KickCharacter((Character.localPosition - hawk.localPosition).normalized * kickStrength 
						* Mathf.Clamp(currentVelocity.magnitude / (3.2f / 2.0f), 0.1f, 1.0f), 0, true,  hawk);
				}
			}
			else
			{
				// While turning, the hawk deflects things at its position instead of attacking.
				Deflect(hawk.localPosition, false, 0.75f, hawk);
			}
		}

		// handle hawk's platform dependencies
		if (handleAlignment && (!canFly || nearGround))
		{
			// Same fall handling as the thief's: dying in place keeps the surface height while
			// more than 1 s of disposal remains; otherwise the hawk falls and its 3 s disposal is
			// registered.
			bool isFine = ApplyPlatformPhysics(hawk, mass, !isImmoble);
			if (!isFine)
			{
				// burning creatures keep their position, other creatures fall down if they are not on the bridge anymore
				if (isImmoble && dieAtPlace)
				{
					// ...reset position after fall?
					if ((disposingEntities.ContainsKey(hawk.GetInstanceID()) &&
						disposingEntities[hawk.GetInstanceID()] - LevelTime > 1.0f))
					{
						var pos = hawk.localPosition;
						pos.y = Mathf.Max(pos.y, GetPlatformSurface(pos));
						hawk.localPosition = pos;
					}
				}
				else
				{
					Animate(hawk, HawkAniFallDown);

					if (handleDisposal)
						RegisterDisposal(hawk, 3.0f);
				}

				return false;
			}
		}
		else
		{
			// fall off if not on the bridge anymore
			if (isImmoble && IsFallingFromPlatform(hawk.localPosition))
			{
				Animate(hawk, HawkAniFallDown);

				if (handleDisposal)
					RegisterDisposal(hawk, 3.0f);

				return false;
			}
			else if (mass > 0 && !IsFallingFromPlatform(hawk.localPosition) && nearGround)
				AnnouncePlatformMass(hawk.localPosition, mass);
		}

		// still around
		return true;
	}
	#endregion
	//-------------------------------------------------------------------------
	#region Standard Behaviours
	//---------------------------------------------------------------------
	// Movement methods for AI objects
	protected bool StandardBehaviour_MoveTowards(Transform entity, Vector3 targetPos, ref Vector3 currentVelocity,
		float totalTravelTime, bool ignoreHeight = true, bool adjustRotation = true, bool isWorldSpace = false)
	{
		return StandardBehaviour_MoveTowards(entity, targetPos, ref currentVelocity, totalTravelTime, ignoreHeight, adjustRotation, isWorldSpace, Vector3.zero);
	}
	protected bool StandardBehaviour_MoveTowards(Transform entity, Vector3 targetPos, ref Vector3 currentVelocity,
		float totalTravelTime, bool ignoreHeight, bool adjustRotation, bool isWorldSpace, Vector3 pivotOffset)
	{
		// pivotOffset is given in local axes and turned into a direction in space, then flattened
		// when height is ignored. The pivot point is moved, and the offset is subtracted again to
		// place the transform.
		var entPos = (isWorldSpace ? entity.position : entity.localPosition);
		var tarPos = targetPos;
		if (pivotOffset.sqrMagnitude != 0)
			pivotOffset = entity.TransformDirection(pivotOffset);
		if (ignoreHeight)
		{
			tarPos.y = entPos.y;
			pivotOffset.y = 0;
		}
		entPos += pivotOffset;
		var diffVector = tarPos - entPos;
		float diffDist = diffVector.magnitude;

		// too near already?
		if (diffDist < 0.1f)
		{
			// Within 0.1 the entity counts as arrived: it is neither moved nor rotated, and
			// currentVelocity is left untouched.
			return true;
		}

		// linear movement or acceleration/deceleration movement
		if (isWorldSpace)
			entity.position = Vector3.SmoothDamp(entPos, tarPos, ref currentVelocity, totalTravelTime / Mathf.PI, 32.0f, LevelDeltaTime) - pivotOffset;
		else
			entity.localPosition = Vector3.SmoothDamp(entPos, tarPos, ref currentVelocity, totalTravelTime / Mathf.PI, 32.0f, LevelDeltaTime) - pivotOffset;

		// rotate entity into it's walking direction
		if (adjustRotation)
			StandardBehaviour_RotateTowards(entity, diffVector, ignoreHeight, isWorldSpace);

		return false;
	}
	protected bool StandardBehaviour_MoveTowards(Transform entity, Vector3 targetPos, float linearSpeedPerSec,
		bool ignoreHeight, bool adjustRotation, bool isWorldSpace)
	{
		return StandardBehaviour_MoveTowards(entity, targetPos, linearSpeedPerSec, ignoreHeight, adjustRotation, isWorldSpace, Vector3.zero);
	}
	protected bool StandardBehaviour_MoveTowards(Transform entity, Vector3 targetPos, float linearSpeedPerSec,
		bool ignoreHeight, bool adjustRotation, bool isWorldSpace, Vector3 pivotOffset)
	{
		// Same pivot handling as the SmoothDamp overload, but moving at constant speed.
		var entPos = (isWorldSpace ? entity.position : entity.localPosition);
		var tarPos = targetPos;
		if (pivotOffset.sqrMagnitude != 0)
			pivotOffset = entity.TransformDirection(pivotOffset);
		if (ignoreHeight)
		{
			tarPos.y = entPos.y;
			pivotOffset.y = 0;
		}
		entPos += pivotOffset;
		var diffVector = tarPos - entPos;
		float diffDist = diffVector.magnitude;

		// too near already?
		if (diffDist < 0.1f)
		{
			return true;
		}

		// linear movement or acceleration/deceleration movement
		if (isWorldSpace)
			entity.position = Vector3.MoveTowards(entPos, tarPos, linearSpeedPerSec * LevelDeltaTime) - pivotOffset;
		else
			entity.localPosition = Vector3.MoveTowards(entPos, tarPos, linearSpeedPerSec * LevelDeltaTime) - pivotOffset;

		// rotate entity into it's walking direction
		if (adjustRotation)
			StandardBehaviour_RotateTowards(entity, diffVector, ignoreHeight, isWorldSpace);

		return false;
	}
	/// <summary>
	/// Returns true for a zero direction. Otherwise it returns whether the heading was within 20°
	/// before this frame's turn, which is limited to CharacterRotationDegPerSec and skipped within
	/// 10°.
	/// </summary>
	protected bool StandardBehaviour_RotateTowards(Transform entity, Vector3 dir, bool ignoreHeight = true, bool isWorldSpace = false)
	{
		if (ignoreHeight)
			dir.y = 0;
		dir.Normalize();

		float distLeft = dir.magnitude;
		if (distLeft > 0.001f)
		{
			if (isWorldSpace)
			{
				var currRot = entity.rotation;
				var targRot = Quaternion.LookRotation(dir, Vector3.up);
				if (Mathf.Abs(Quaternion.Angle(currRot, targRot)) > 10.0f)
				{
					entity.rotation = Quaternion.RotateTowards(currRot, targRot, CharacterRotationDegPerSec * LevelDeltaTime);
				}
				return (Mathf.Abs(Quaternion.Angle(currRot, targRot) % 360.0f) < 20.0f);
			}
			else
			{
				var currRot = entity.localRotation;
				var targRot = Quaternion.LookRotation(dir, Vector3.up);
				if (Mathf.Abs(Quaternion.Angle(currRot, targRot)) > 10.0f)
				{
					entity.localRotation = Quaternion.RotateTowards(currRot, targRot, CharacterRotationDegPerSec * LevelDeltaTime);
				}
				return (Mathf.Abs(Quaternion.Angle(currRot, targRot) % 360.0f) < 20.0f);
			}
		}

		// didn't move
		return true;
	}
	#endregion
}
