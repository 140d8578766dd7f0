using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// MARK: all modifications done for Krumblers Groove are marked with this comment.
/// </summary>
public abstract partial class LevelControlBase:MonoBehaviour {

	/// <summary>
	/// Finds the nearest Transform to the given position in world space.
	/// </summary>
	/// <returns>
	/// The nearest transform to the given position in world space; NULL if no transform could be found.
	/// </returns>
	/// <param name='pos'>
	/// The position from that the distance will be measured.
	/// </param>
	/// <param name='objects'>
	/// The list of Transforms which will be checked. Incorporates also NULL values.
	/// </param>
	/// <param name='checkActive'>
	/// If TRUE, the objects must be active; otherwise they will be skipped.
	/// </param>
	/// <param name='ignoreHeight'>
	/// Only respects the X and Z axis, the Y value will be ignored. 
	/// </param>
	/// <param name='worldSpace'>
	/// The measure the local position of the objects will be used if set to FALSE, making the containing gameobjects a static position container.
	/// </param>
	public Transform Nearest(Vector3 pos, IEnumerable<Transform> objects, bool checkActive, bool ignoreHeight, bool worldSpace, bool canEqual) {
		float minDistance = float.MaxValue;
		Transform nearest = null;
		if (ignoreHeight) {
			Vector2 pos2d = new Vector2(pos.x, pos.z);
			foreach (Transform transform in objects) {
				if (transform && (!checkActive ||transform.gameObject.active)) {
					Vector3 pos3d = worldSpace? transform.position : transform.localPosition;
					Vector2 pos2dO = new Vector2(pos3d.x, pos3d.z);
					float distance = (pos2dO - pos2d).magnitude;
					if (distance < minDistance && (canEqual || distance != 0)) {
						minDistance = distance;
						nearest = transform;
					}
				}
			}
		} else {
			foreach (Transform transform in objects) {
				if (transform && (!checkActive || transform.gameObject.active)) {
					Vector3 pos3d = worldSpace? transform.position : transform.localPosition;
					float distance = (pos - pos3d).magnitude;
					if (distance < minDistance && (canEqual || distance != 0)) {
						minDistance = distance;
						nearest = transform;
					}
				}
			}
		}
		return nearest;
	}
	
	/// <summary>
	/// Finds the nearest Vector3 to the given position in world space.
	/// </summary>
	/// <returns>
	/// The nearest position to the given position in world space; Vector3.zero if no position could be found.
	/// </returns>
	/// <param name='pos'>
	/// The position from that the distance will be measured.
	/// </param>
	/// <param name='positions'>
	/// The list of positions which will be checked. Incorporates also Vector3.zero values.
	/// </param>
	/// <param name='ignoreHeight'>
	/// Only respects the X and Z axis, the Y value will be ignored. 
	/// </param>
	public Vector3 Nearest(Vector3 pos, IEnumerable<Vector3> positions, bool ignoreHeight, bool canEqual) {
		float minDistance = float.MaxValue;
		Vector3 nearest = Vector3.zero;
		if (ignoreHeight) {
			Vector2 pos2d = new Vector2(pos.x, pos.z);
			foreach (Vector3 posO in positions) {
				Vector2 pos2dO = new Vector2(posO.x, posO.z);
				float distance = (pos2dO - pos2d).magnitude;
				if (distance < minDistance && (canEqual || distance != 0)) {
					minDistance = distance;
					nearest = posO;
				}
			}
		} else {
			foreach (Vector3 posO in positions) {
				float distance = (pos - posO).magnitude;
				if (distance < minDistance && (canEqual || distance != 0)) {
					minDistance = distance;
					nearest = posO;
				}
			}
		}
		return nearest;
	}

	/// <summary>
	/// Deflectss the ActiveBodies around the defelctor's position to surround it. The furtherer away, the stronger the movement.
	/// </summary>
	/// <param name='deflector'>
	/// The position which deflects other objects by its position.
	/// </param>
	/// <param name='in3d'>
	/// Determines if ActiveBodyToItemIndex.Potion and Body3DObjects are considered to be deflected.
	/// </param>
	/// <param name='radius'>
	/// The radius of gravity in that potentially entities will be deflected by the deflector.
	/// </param>
	/// <param name='ignore'>
	/// A possible transform which will be ignored from being deflected; may be null.
	/// </param>
	public void Deflect(Vector3 deflector, bool in3d, float radius, Transform ignore) {
		Deflect(deflector, in3d, radius, ignore, ActiveBodies);
	}

	/// <summary>
	/// Deflectss the given entities around the defelctor's position to surround it. The furtherer away, the stronger the movement.
	/// </summary>
	/// <param name='deflector'>
	/// The position which deflects other objects by its position.
	/// </param>
	/// <param name='in3d'>
	/// Determines if ActiveBodyToItemIndex.Potion and Body3DObjects are considered to be deflected.
	/// </param>
	/// <param name='radius'>
	/// The radius of gravity in that potentially entities will be deflected by the deflector.
	/// </param>
	/// <param name='ignore'>
	/// A possible transform which will be ignored from being deflected; may be null.
	/// </param>
	public void Deflect(Vector3 deflector, bool in3d, float radius, Transform ignore, IEnumerable<Transform> deflect) {
		IEnumerable<Transform> list;
		if (in3d) {
			list = GetWorldObjectsAt(deflector, radius, false, deflect, true);
		} else {
			list = GetPlatformObjectsAt(deflector, radius, deflect, true);
		}
		foreach (Transform t in list) {
			if (t != ignore) {
				t.localPosition += (t.localPosition - deflector) * (BonusDragSpeedPerSec * LevelDeltaTime);
			}
		}
	}

	/// <summary>
	/// Gets an enemy that is within a given angle from the character's rotation.
	/// </summary>
	/// <returns>The nearest enemy within [fovDeg] around the character's rotation axis.</returns>
	/// <param name="wposFrom">An origin position in world space.</param>
	/// <param name="forward">A forward vector which describes the orientation around which the field of view is measured.</param>
	/// <param name="reach">The absolute field of action in which entities are checked.</param>
	/// <param name="fovDeg">The field of view around the orientation in degree, e.g.: 0 means an exact target, 180 means in each direction 90 degrees.</param>
	/// <param name="farFirst">If set to <c>true</c> targets far away are stronger prioritized than near targets.</param>
	/// <param name="entities">A list of transforms on that the query is executed.</param>
	public Transform TargetWorldObject(Vector3 wposFrom, Vector3 forward, float reach, float fovDeg, bool farFirst, IEnumerable<Transform> entities) {
		float anglerad = Mathf.Cos(Mathf.Min(Mathf.Abs(fovDeg), 180) * Mathf.Deg2Rad / 2);
		float best = -1;
		float bestDist = farFirst? 0f : reach;
		Transform target = null;
		foreach (Transform enemy in entities) {
			if (enemy && enemy.gameObject.active) {
				Vector3 wpos = enemy.position;
				Vector3 rel = wpos - wposFrom;
				float dist = rel.magnitude;
				if (dist < reach) {
					float dot = Vector3.Dot(forward, rel.normalized);
					if (dot > anglerad && dot > best && (farFirst && dist >= bestDist || !farFirst && dist <= bestDist)) {
						best = dot;
						bestDist = dist;
						target = enemy;
					}
				}
			}
		}
		return target;
	}
	
	/// <summary>
	/// Marks the given position with a shadow or ring decal.
	/// </summary>
	/// <returns><c>TRUE</c>, if the given position could be marked, <c>FALSE</c> otherwise.</returns>
	/// <param name='priority'>A priority for the shown marker.</param>
	/// <param name='localPos'>A position where to draw the marker.</param>
	/// <param name='size'>The individual size of the marker relative to the prefab size.</param>
	/// <param name='putDecalOnSurface'><c>TRUE</c>If the decal will be set on the platform's height, otherwise it will be show as given.</param>
	protected bool MarkWithShadow(ShadowPriority priority, Vector3 localPos, bool putOnSurface = true, float size = EntitySizeHalf) {
		if (size <= 0) {
			return true;
		}
		if (MarkerShadowPrototype) {
			if (markersRegistered[0] < 16) {
				if (putOnSurface) {
					localPos.y = GetPlatformSurface(localPos);
				}
				markers[0,markersRegistered[0]++] = new Decal(localPos, size, 0);
				return true;
			}
			return false;
		}
		
		int guiBoundary;
		switch (priority) {
			case ShadowPriority.Shadow_Character:
				guiBoundary = 1;
				break;
			case ShadowPriority.Shadow_PrimaryItem:
				guiBoundary = 3;
				break;
			case ShadowPriority.Shadow_SecondaryItem:
				guiBoundary = 6;
				break;
			case ShadowPriority.Shadow_TertiaryItem:
				guiBoundary = 6;
				break;
			case ShadowPriority.Shadow_BonusItem:
				guiBoundary = 12;
				break;
			default:
				return false;
		}
		int priorityKey = (int)priority;
		
		int registeredDecals = shadowDecalsRegistered[priorityKey];
		if (registeredDecals < guiBoundary) {
			shadowDecalsRegistered[priorityKey]++;
			
			if (putOnSurface) {
				localPos.y = GetPlatformSurface(localPos);
			}
			
			shadowDecals[priorityKey, registeredDecals] = new Decal(localPos, size, 0);
			return true;
		}
		
		switch (priority) {
			case ShadowPriority.Shadow_Character:
				return MarkWithShadow(ShadowPriority.Shadow_PrimaryItem, localPos, putOnSurface, size);
			case ShadowPriority.Shadow_PrimaryItem:
				return MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, localPos, putOnSurface, size);
			case ShadowPriority.Shadow_SecondaryItem:
				return MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, localPos, putOnSurface, size);
			case ShadowPriority.Shadow_TertiaryItem:
				return MarkWithShadow(ShadowPriority.Shadow_BonusItem, localPos, putOnSurface, size);
			case ShadowPriority.Shadow_BonusItem:
				return false;
			default:
				return false;
		}
	}
	
	/// <summary>
	/// Registers a Quest Item for being marked on the platform.
	/// 
	/// Quest item flickers when critically near the timeout.
	/// </summary>
	/// <returns><c>TRUE</c>, if the given Quest Item could be marked, <c>FALSE</c> otherwise.</returns>
	/// <param name='item'>The target to be marked as Quest Item.</param>
	/// <param name='size'>The size multiplication of the prefab to that also the respective platform extent will be applied.</param>
	/// <remarks>
	/// Quest targets will only be shown if global QuestActive is true, the item's entity type equals with the global QuestCurrentItem,
	/// the item is not NULL and either MarkerQuestItemPrototype is set or not, but the ring decals limit was not reached yet.
	/// </remarks>
	protected bool MarkIfQuestItem(Transform item, float size = 1.5f /*in multiplication*/) {
		if (!item || !QuestActive || GetQuestEntityType(item) != QuestCurrentItem) {
			return false;
		}
		if (MarkerQuestItemPrototype) {
			if (markersRegistered[3] < 16) {
				float critical = 1 - Mathf.Min(1f, QuestTimeout / 5f );
				Vector3 localPos = item.localPosition;
				markers[3,markersRegistered[3]++] = new Decal(localPos, size, critical );
				return true;
			}
			return false;
		}
		
		if (ringDecalsRegistered_QuestItems < ringDecals_QuestItems.Length) {
			float critical = 1 - Mathf.Min(1f, QuestTimeout / 5f);
			Vector3 localPos = item.localPosition;
			localPos.y = GetPlatformSurface(localPos);
			ringDecals_QuestItems[ringDecalsRegistered_QuestItems++] = new Decal(localPos, size, critical);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Marks the given position as Quest Item. Its flickering depends on the given <c>critical</c> value.
	/// </summary>
	/// <returns><c>TRUE</c>, if the position could be marked, <c>FALSE</c> otherwise.</returns>
	/// <param name='localPos'>The local position to be marked as Quest Item.</param>
	/// <param name='putOnSurface'><c>TRUE</c>, if the marker should be put on the platform surface, <c>FALSE</c> otherwise.</param>
	/// <param name='size'>The size multiplication of the prefab to that also the respective platform extent will be applied.</param>
	/// <param name='critical'>A value between 0 and 1; Lower values make the Quest Item flickering, closer to 0 gets faster.</param>
	protected bool MarkAsQuestItem(Vector3 localPos, bool putOnSurface, float size, float critical) {
		if (MarkerQuestItemPrototype) {
			if (markersRegistered[3] < 16) {
				if (putOnSurface) {
					localPos.y = GetPlatformSurface(localPos);
				}
				markers[3,markersRegistered[3]++] = new Decal(localPos, size, critical );
				return true;
			}
			return false;
		}
		
		if (ringDecalsRegistered_QuestItems < ringDecals_QuestItems.Length) {
			if (putOnSurface) {
				localPos.y = GetPlatformSurface(localPos);
			}
			ringDecals_QuestItems[ringDecalsRegistered_QuestItems++] = new Decal(localPos, size, critical);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Marks the given position as dangerous.
	/// </summary>
	/// <returns><c>TRUE</c>, if the position could be marked, <c>FALSE</c> otherwise.</returns>
	/// <param name='localPos'>The local position to be marked as dangerous.</param>
	/// <param name='putOnSurface'>If set to <c>true</c>, the marker will be put on the platform surface, put if set to <c>false</c>.</param>
	/// <param name='size'>The size multiplication of the prefab to that also the respective platform extent will be applied.</param>
	/// <param name='critical'>A value between 0 and 1; Lower values make the Danger flickering, closer to 0 gets faster.</param>
	protected bool MarkAsDangerous(Vector3 localPos, bool putDecalOnSurface, float size, float critical = 0f) {
		if (MarkerDangerPrototype) {
			if (markersRegistered[2] < 16) {
				if (putDecalOnSurface) {
					localPos.y = GetPlatformSurface(localPos);
				}
				markers[2,markersRegistered[2]++] = new Decal(localPos, size, critical);
				return true;
			}
			return false;
		}
		
		if (ringDecalsRegistered_Dangers < ringDecals_Dangers.Length) {
			if (putDecalOnSurface) {
				localPos.y = GetPlatformSurface(localPos);
			}
			ringDecals_Dangers[ringDecalsRegistered_Dangers++] = new Decal(localPos, size, critical);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Marks the given position as spot. 
	/// </summary>
	/// <returns><c>TRUE</c>, if the position could be marked, <c>FALSE</c> otherwise.</returns>
	/// <param name='localPos'>The local position to be marked as spot.</param>
	/// <param name='putDecalOnSurface'>If set to <c>true</c>, the marker will be put on the platform surface, put if set to <c>false</c>.</param>
	/// <param name='size'>The size multiplication of the prefab to that also the respective platform extent will be applied.</param>
	/// <param name='critical'>A value between 0 and 1; Lower values make the spot flickering, closer to 0 gets faster.</param>
	protected bool MarkSpot(Vector3 localPos, bool putOnSurface, float size, float critical = 0f /*between 0 to 1f*/) {
		if (MarkerSpotPrototype) {
			if (markersRegistered[1] < 16) {
				if (putOnSurface) {
					localPos.y = GetPlatformSurface(localPos);
				}
				markers[1,markersRegistered[1]++] = new Decal(localPos, size, critical );
				return true;
			}
			return false;
		}
		
		if (ringDecalsRegistered_Spots < ringDecals_Spots.Length) {
			if (putOnSurface) {
				localPos.y = GetPlatformSurface(localPos);
			}
			ringDecals_Spots[ringDecalsRegistered_Spots++] = new Decal(localPos, size, critical);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Gets the character controller's input.
	/// </summary>
	/// <returns><c>TRUE</c> if character is interactable, <c>FALSE</c> otherwise.</returns>
	/// <param name="acceleration">Gets momentum. Contains irrelevant information if return value is <c>FALSE</c>.</param>
	/// <param name="action">If set to <c>TRUE</c> the primary and secondary action are carried out.</param>
	protected virtual bool GetCharacterControllerInput(out Vector3 acceleration, out bool action, bool actionUnblocks, bool actionUnImmunes) {
		acceleration = Vector3.zero;
		action = false;
		
		bool interactive = (actionUnblocks || charBlockTime <= LevelTime) && !(charDazeTime > LevelTime || GetForce(Character) != null || paused || charDead || platformOverturned || IsFrozen(Character)) && loading == null;
		
		if (!useJoystick) {
			Vector3 accelerometer = Input.acceleration;
			if (accelerometer.z > CharacterControllerTiltPauseLevel && pausable) {
				Pause();
			}
			if (accelerometer.x != 0 && accelerometer.y != 0 || Input.touchCount > 0) {
				accelerometer.x += CharacterControllerTiltBalance;
				if (Mathf.Abs(accelerometer.y) > CharacterControllerTiltTreshold) {
					acceleration.x += Mathf.Clamp(-accelerometer.y * CharacterControllerTiltSensitivity, -2, 2) * (3.2f/2 * LevelDeltaTime);
				}
				if (Mathf.Abs(accelerometer.x) > CharacterControllerTiltTreshold) {
					acceleration.z += Mathf.Clamp(accelerometer.x * CharacterControllerTiltSensitivity, -2, 2) * (3.2f/2 * LevelDeltaTime);
				}
				if (Input.touchCount > 0) {
					Touch touch = Input.GetTouch(0);
					if (touch.tapCount > 0 && touch.phase == TouchPhase.Began) {
						action = interactive || actionUnblocks;
					}
				}
			} else if (Input.GetMouseButton(0)) {
				Vector3 clickPos = Input.mousePosition;
				acceleration.x += Mathf.Clamp((clickPos.x - Screen.width/2)/(Screen.width/8), -2, 2) * (3.2f/2 * LevelDeltaTime);
				acceleration.z += Mathf.Clamp((clickPos.y - Screen.height/2)/(Screen.height/8), -2, 2) * (3.2f/2 * LevelDeltaTime);
				if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Space)) {
					action = interactive || actionUnblocks;
				}
			} else if (Input.anyKey) {
				float vertical = Input.GetAxis("Vertical");
				if (vertical != 0) {
					acceleration += vertical * Vector3.forward * (3.2f/2 * LevelDeltaTime) * (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)? 1 : 2);
				}
				vertical = Input.GetAxis("Horizontal");
				if (vertical != 0) {
					acceleration += vertical * Vector3.right * (3.2f/2 * LevelDeltaTime) * (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)? 1 : 2);
				}
			}
		} else if (Input.touchCount > 0) {
			foreach (Touch touch in Input.touches) {
				Vector2 touchPos = touch.position;
				touchPos.y = Screen.height - touchPos.y;
				switch (touch.phase) {
					case TouchPhase.Moved:
					case TouchPhase.Stationary:
						if (touch.fingerId == steerFinger) {
							acceleration.x += Mathf.Clamp((touchPos.x - (steeringArea.xMin+steeringArea.width/2))/(steeringArea.width/2) * CharacterControllerJoystickTiltSensitivity, -1, 1) * (3.2f/2 * LevelDeltaTime * 2);
							acceleration.z -= Mathf.Clamp((touchPos.y - (steeringArea.yMin+steeringArea.height/2))/(steeringArea.height/2) * CharacterControllerJoystickTiltSensitivity, -1, 1) * (3.2f/2 * LevelDeltaTime * 2);
						}
						break;
					case TouchPhase.Began:
						if (steerFinger == -1  && steeringWindow.Contains(touchPos)) {
							steerFinger = touch.fingerId;
						} else if (touch.tapCount > 0) {
							action = interactive || actionUnblocks;
						}
						break;
					case  TouchPhase.Canceled:
					case TouchPhase.Ended:
						if (steerFinger == touch.fingerId) {
							steerFinger = -1;
						}
						break;
				}
			}
		} else if (Input.GetMouseButton(0)) {
			Vector3 clickPos = Input.mousePosition;
			acceleration.x += Mathf.Clamp((clickPos.x - Screen.width/2)/(Screen.width/8), -2, 2) * (3.2f/2 * LevelDeltaTime);
			acceleration.z += Mathf.Clamp((clickPos.y - Screen.height/2)/(Screen.height/8), -2, 2) * (3.2f/2 * LevelDeltaTime);
			if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Space)) {
				action = interactive || actionUnblocks;
			}
		} else if (Input.anyKey) {
			float vertical = Input.GetAxis("Vertical");
			if (vertical != 0) {
				acceleration += vertical * Vector3.forward * (3.2f/2 * LevelDeltaTime) * (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)? 1 : 2);
			}
			vertical = Input.GetAxis("Horizontal");
			if (vertical != 0) {
				acceleration += vertical * Vector3.right * (3.2f/2 * LevelDeltaTime) * (Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)? 1 : 2);
			}
		}
		
		if (Input.anyKey && Input.GetKeyDown(KeyCode.Space)) {
			action = interactive || actionUnblocks;
		}
		
		if (!paused && !charDead && loading==null && pausable) {
			if (pauseButtonPressed) {
				if (Input.GetKeyUp(KeyCode.Escape) || Input.GetKeyUp(KeyCode.Menu)) {
					pauseButtonPressed = false;
					Pause();
				}
			} else {
				if (Input.anyKeyDown && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Menu))) {
					pauseButtonPressed = true;
				}
			}
		}
		
		acceleration = acceleration.normalized * (charSpeedFactor * Mathf.Max(	Mathf.Abs(acceleration.x), Mathf.Abs(acceleration.y), Mathf.Abs(acceleration.z)));
		charSteer = acceleration.normalized * (acceleration.magnitude / ( 3.2f * LevelDeltaTime * charSpeedFactor));

		acceleration = cameraCurrentRotation * -acceleration;
		
		if (action) {
			if (actionUnImmunes && stats.IsImmune) {
				stats.SetImmune(0);
			}
			if (actionUnblocks && charBlockTime > LevelTime) {
				charBlockTime = 0;
			}
		}
		
		if (!interactive) {
			acceleration = Vector3.zero;
		}
		
		return interactive;
	}
	
	public virtual Transform GetCurrentTarget() {
		return TargetWorldObject(Character.position, Character.forward, BulletMaxReach, 60, true, ActiveEnemyEntities);
	}
	
	/// <summary>
	/// Adds the given value to the Character's <c>charEnergy</c> and handles the treatment and visualization.
	/// </summary>
	/// <param name='time'>The delta to add to the amount of energy in seconds/points.</param>
	/// <param name='origin'>The position from that the visuals of the effects will be drawn (pickup bonus's items or the Character - respectively). If set to <c>NULL</c> the effects are drawn on the Character's position.</param>
	/// <remarks>
	/// The gain will appreciate the Character's stats PointsMultiplicator if energy is bonus (+) and affects heuristic properties.
	/// </remarks>
	public virtual void GainEnergy(float time, Transform origin) {
		if (time == 0 || !CharacterEnergyActivated) {
			return;
		}
		
		if (time > 0) {
			time *= stats.PointsMultiplicator;
			timeBaseScale = Mathf.Clamp(timeBaseScale + EventTimescaleIncrementPerGain, EventTimescaleMin, EventTimescaleMax);
		} else {
			timeBaseScale = Mathf.Clamp(timeBaseScale - EventTimescaleDecrementPerLoss, EventTimescaleMin, EventTimescaleMax);
		}
		
		charEnergy =  Mathf.Max(0, charEnergy + time);
		
		float deltapoints = CharacterEnergyDisplayPercental? time/CharacterEnergyStart*100 : time;
		string envelope = CharacterEnergyDisplayPercental? "%" : " sec";
		PrintScore(origin? origin.position : Character.position + new Vector3(0, 1.5f, 0), deltapoints, envelope);
		Sparkle(
			time < 0? Character : origin, 
			(int)Mathf.Abs(time), 
			BonusType.Clock
		);
		if (time > 0) {
			PlaySound(
				origin? origin.position : Character.position, 
				System.Array.IndexOf(Hearts, origin) == -1? SfxCollectTime : SfxCollectHeart, 
				1, 
				1
			);
		}
	}
	
	/// <summary>
	/// Substracts the given value from the Character's <c>charEnergy</c> and handles the treatment and visualization.
	/// </summary>
	/// <param name='time'>The delta to subtract from the amount of energy in seconds/points.</param>
	/// <param name='origin'>The position from that the visuals of the effects will be drawn (pickup bonus's items or the Character - respectively). If set to <c>NULL</c> the effects are drawn on the Character's position.</param>
	/// <remarks>
	/// The loss will can't be appreciated by the Character's stats PointsMultiplicator.
	/// </remarks>
	public virtual void LoseEnergy(float time, Transform origin = null) {
		GainEnergy(-time, origin);
	}
	
	/// <summary>
	/// Gains a point if the energy is acitvated and handles the related treatment and visualization.
	/// </summary>
	/// <param name='origin'>The position from that the visuals of the effects will be drawn (pickup bonus's items or the Character - respectively). If set to <c>NULL</c> the effects are drawn on the Character's position.</param>
	public virtual void GainPoint(Transform origin) {
		int points = stats.GainPoint(rainTime < LevelTime);
		PrintScore(
			origin? origin.position : Character.position + new Vector3(0, 1.5f, 0),
			"+" + points.ToString(CultureInfo.InvariantCulture),
			points * 10,
			Color.yellow
		);
		Sparkle(origin, points, BonusType.Star);		
		PlaySound(origin? origin.position : Character.position, SfxCollectPoint, 1, 1);
	}

	/// <summary>
	/// Gains multiple of points by once and handles the related treatment and visualization.
	/// </summary>
	/// <param name='total'>The points to add to at once.</param>
	/// <param name='origin'>The position from that the visuals of the effects will be drawn (pickup bonus's items or the Character - respectively). If set to <c>NULL</c> the effects are drawn on the Character's position.</param>
	/// <param name='countCombo'>Determines if the combo should be counted to perform a possible bonus bullet.</param>
	/// <remarks>
	/// The points will not be added to the Character's <c>charEnergy</c> - i.g.: the Character would not be able to 
	/// recharge his weapon.
	/// </remarks>
	public virtual void GainPoints(int total, Transform origin, bool countCombo) {
		if (total <= 0) {
			return;
		}
		int points = stats.GainPoints(total, countCombo);
		PrintScore(
			origin? origin.position : Character.position + new Vector3(0, 1.5f, 0),
			"+" + points.ToString(CultureInfo.InvariantCulture),
			points * 10,
			Color.yellow
		);
		Sparkle(origin, points, BonusType.Star);		
	}
	
	/// <summary>
	/// Creates a scunchy dust/sparkle particle emitter.
	/// </summary>
	/// <param name='origin'>The position to that the dust will be emitted; if set to NULL the Character's position is used.</param>
	/// <param name='number'>The strenght of sparkling; If set to 0 a random emission is chosen.</param>
	/// <param name='type'>The name to identify the type of the sparkling emitter to be used.</param>
	public void Sparkle(Transform origin, int number, BonusType type) {
		ParticleEmitter emitter;
		switch (type) {
			case BonusType.Clock: 
			case BonusType.Heart: 
				emitter = ClockDust; 
				break;
			case BonusType.Star: 
				emitter = StarDust; 
				break;
			default: 
				emitter = null; 
				break;
		}
		Sparkle(
			emitter, 
			(origin ?? Character).position + new Vector3(0, 0.75f, 0),
			number
		);
		
	}
	
	/// <summary>
	/// Creates a scunchy dust/sparkle particle emitter.
	/// </summary>
	public void Sparkle(ParticleEmitter emitter, Vector3 wpos, int numberOrZero = 0) {
		if (emitter) {
			emitter.transform.position = wpos;
			if (numberOrZero == 0 && emitter.particleCount < emitter.maxEmission) {
				emitter.Emit();
			} else {
				int number = Mathf.Clamp(Mathf.Min(
					(int)emitter.maxEmission - emitter.particleCount, 
					Mathf.Abs(numberOrZero)
				), (int)emitter.minEmission, (int)emitter.maxEmission);
				if (number > 0) {
					emitter.Emit(number);
				}
			}
		}
	}

	public void GiveTactileFeedback(Vector3 force) {
		if (enabledVibration) {
			Handheld.Vibrate();
		}
	}
	
	/// <summary>
	/// Announces that the weapon was strong kicked (strong hit).
	/// </summary>
	public void AnnounceStrongKick() {
		if (StrongKickDust) {
			Vector3 pos = WeaponHitPoints.Length > 0? WeaponHitPoints[0].position : Character.position;
			pos.y = GetPlatformSurface(pos) + 0.6f;
			Sparkle(StrongKickDust, pos, 0);
			GiveTactileFeedback(Vector3.up * 20);
		}
	}
	
	public void PrintScore(Vector3 pos, float value, string unit) {
		PrintScore(
			pos, 
			(value > 0? "+" : string.Empty) + Mathf.Round(value).ToString(CultureInfo.InvariantCulture) + unit, 
			value,
			value < 0? (value < -1? Color.red : Color.blue) : Color.green
		);
	}
	
	public void PrintScore(Vector3 pos, string text, float weight, Color color) {
		GUIText guiEnergyChange = null;
		int guiEnergyChangeP = -1;
		float guiEnergyChangeAlphaMin = 2;
		for (int i = 0; i < GuiEnergyChanges.Length; i++) {
			GUIText guiEnergyChangeO = GuiEnergyChanges[i];
			if (guiEnergyChangeO && !guiEnergyChangeO.gameObject.active) {
				guiEnergyChangeP = i;
				guiEnergyChange = guiEnergyChangeO;
				break;
			} else if (guiEnergyChangeO && guiEnergyChangeAlphaMin > guiEnergyChangeO.material.color.a) {
				guiEnergyChangeP = i;
				guiEnergyChangeAlphaMin = guiEnergyChangeO.material.color.a;	
			}
		}
		if (!guiEnergyChange && guiEnergyChangeP != -1) {
			guiEnergyChange = GuiEnergyChanges[guiEnergyChangeP];
		}
		
		if (guiEnergyChange) {
			guiEnergyChange.gameObject.active = true;
			
			guiEnergyChangesPos[guiEnergyChangeP] = pos;
			guiEnergyChangesValue[guiEnergyChangeP] = weight;
			guiEnergyChangesTime[guiEnergyChangeP] = LevelTime;

			Vector3 spos = Camera.camera.WorldToScreenPoint(pos);
			guiEnergyChange.pixelOffset = new Vector2(spos.x, -(Camera.camera.pixelHeight-spos.y));
			guiEnergyChange.text = text;

			float randomness = Random.value * 0.25f;
			int size = 11 + (int)(Mathf.Clamp01(Mathf.Abs(weight)/20) * 38);
			Font newFont;
			if (size > 36) {
				newFont = uiDownScaleA < 1? ScoreFont36 : ScoreFont48;
			} else if (size > 30) {
				newFont = uiDownScaleA < 1? ScoreFont30 : ScoreFont36;
			} else if (size > 24) {
				newFont = uiDownScaleA < 1? ScoreFont24 : ScoreFont30;
			} else if (size > 20) {
				newFont = uiDownScaleA < 1? ScoreFont20 : ScoreFont24;
			} else if (size > 14) {
				newFont = uiDownScaleA < 1? ScoreFont14 : ScoreFont20;
			} else {
				newFont = ScoreFont14;
			}

			if (newFont) {
				guiEnergyChange.font = newFont;
			}

			Material m = guiEnergyChange.material;
			if (m) {
				Destroy(m);
			}
			guiEnergyChange.material = null;
			guiEnergyChange.material.color = color + new Color(0, 0, randomness, 0);

			guiEnergyChange.transform.localPosition = new Vector3(0, 0, LevelTime);
		}
	}
	
	public void Blast() {
		if (CharBlast) {
			CharBlast.Emit(Mathf.Max(1, 50 - CharBlast.particleCount));
		}
	}
	
	public virtual void KillCharacter(Transform origin, DieReason reason) {
		Animate(	
			Character, 
			reason != DieReason.GameOver_MissionWon? 
				IsFallingFromPlatform(Character.localPosition)? CharAniFall : CharAniDie 
				: CharAniAchievement
		);
		
		if (charDead) {
			return;
		}
		
		if (QuestActive) {
			EndQuest();
		}
		
		stats.AnnounceDied();
		
		bool gameOver;
		bool gameWon;
		switch (reason) {
			case DieReason.GameOver_Timeout:
			case DieReason.GameOver_EssentialsLost: 
			case DieReason.GameOver_KilledByEnemy: 
			case DieReason.GameOver_SmashedByStone:
			case DieReason.GameOver_MissionLost:
			case DieReason.GameOver_HurtByEnemy:
			case DieReason.GameOver_PlatformOverturned:
				gameOver = true;
				gameWon = false;
				break;
			case DieReason.GameOver_MissionWon: 
				gameOver = true;
				gameWon = true;
				break;
			default:
				gameOver = false;
				gameWon = false;
				break;
		}
		
		if(!gameWon) {
			LoseEnergy(Mathf.Max(0, gameOver? charEnergy :  charEnergy * CharacterEnergyPercentDie), origin);
		}

		GUIMessageBase next = gameOver? GuiMessageGameOver : GuiMessageContinue;

		lastDieReason = reason; // MARK: CUSTOMIZED for krumblers groove
		next.gameObject.SetActiveRecursively(true);

		if (gameOver) {
			if(reason == DieReason.GameOver_MissionWon) {
				PlaySound(SfxGameWon, 1, 1);
			} else {
				PlaySound(SfxMessageKilled, 1, 1);
			}
			player.Merge(stats, true, reason != DieReason.GameOver_MissionLost);
		} else {
			PlaySound(SfxMessageKilled, 1, 1);
		}
        
        charDead = true;
	}
	
	public virtual void ReviveCharacter() {
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		
		if (!charDead) {
			return;
		}
		
		charDead = false;
		if (CharacterEssentialsRenewedAtRevival) {
			charEssentials = guiEssentials = CharacterEssentialsActivated? CharacterEssentialsStart : 0;
		}
		charSpeedFactor = CharacterSpeedFactor;
		charSpeed = Vector3.zero;
		charLoaded = null;
		charFalling = false;
		charSecured = false;
		charLastAction = LevelTime - 100; 	// diff. should be bigger than STRONGHIT_DELAY_PER_SEC
		charLastStrongKick = false;
		charLastHurt = LevelTime - 100;		// diff. should be bigger than HURT_DAZE_PER_SEC
		charLastHurtBy = null;
		Character.localPosition = AlignOnPlatform(CharacterSpawnPoint, true, true);
		Character.localRotation = Quaternion.identity;
		Character.localScale = Vector3.one * CharacterBaseScale;

		ResetCharacterDaze();
		UnblockCharacter();
		Unfreeze(Character);
		Extinguish(Character);

		int instanceId = Character.GetInstanceID();
		disposingEntities.Remove(instanceId);
		forces.Remove(instanceId);
		timedEvents.Remove(instanceId);

		EndAnimations(Character);
		
		platformOverturned = false;
		
		cameraShake = CameraSteadyShake;
		easing = EventEasingStartFactor;
		timeBaseScale = EventTimescaleMin;
		stats.SetImmune(5f);

		// reanimate character
		EnableEntity(Character);
		charArmed = WeaponAlwaysVisible;
		charCombo = -1;
		charComboStep = 0;
		if (!WeaponAlwaysVisible) {
			if (Weapon) {
				DisableEntity(Weapon);
			}
			if (Weapon2) {
				DisableEntity(Weapon2);
			}
		} else {
			if (Weapon) {
				EnableEntity(Weapon);
			}
			if (Weapon2) {
				EnableEntity(Weapon2);
			}
		}
	}

	/// <summary>
	/// The spawn point of the character.
	/// 
	/// When overriden in subclasses this is the location, where [ReviveCharacter] places the character on.
	/// </summary>
	protected virtual Vector3 CharacterSpawnPoint {
		get {
			return new Vector3(0, EntityDropHeight, 0);
		}
	}

	/// <summary>
	/// Determines wheter the character is wounded or not.
	/// 
	/// Wounded statement is a overall summary of states that elongate the possibility of
	/// being hurt. When overriden in subclass a different summary can be created.
	/// </summary>
	protected virtual bool CharacterWounded {
		get {
			return 
				charDead
				|| charDazeTime > LevelTime // from being hit by enemy body
				|| GetForce(Character) != null // character was knocked over
			;
		}
	}
	
	/// <summary>
	/// Determines whether this instance received a warning due to too low amounts of energy and/or essentials.
	/// </summary>
	/// <value><c>true</c> if character warn; otherwise, <c>false</c>.</value>
	protected virtual bool CharacterWarn {
		get {
			return 
				CharacterEnergyActivated && charEnergy < CharacterEnergyEmergency
				|| (CharacterEssentialsActivated 
				    && CharacterEssentialsDiesWithout 
				    && charEssentials < CharacterEssentialsEmergency)
			;
		}
	}
	
	/// <summary>
	/// Determines whether the character's unblocking action takes effect.
	/// 
	/// In <see cref="LevelControlBase.GetCharacterControllerInput"/> it is used at following situations: 
	/// 1) moving the target with eating actives (action => stop eating)
	/// 2) shooting weapon (action => stop the daze)
	/// 3) hit actives (action => stop daze)
	/// 
	/// This value should react on GetCharacterActionUnImmunes flag.
	/// By default it is disabled. In subclasses this might change.
	/// </summary>
	/// <value><c>true</c> if character action unblocks; <c>false</c> if unblocking has no effect.</value>
	protected virtual bool CharacterActionUnblocks {
		get {
			return false;
		}
	}

	/// <summary>
	/// Determines whether the character's platform defending action unimmunes a player.
	/// 
	/// In <see cref="LevelControlBase.GetCharacterControllerInput"/> it is used at following situations:
	/// 1) charging fuel (action => stop immunity)
	/// 2) charging survival (action => stop immunity)
	/// 3) defend platform from invaders (action => stop immunity)
	/// 
	/// This value should react on CharacterActionUnblocks/GetCharacterActionUnblocks flag.
	/// By default it is enabled. In subclasses this might change.
	/// </summary>
	/// <value><c>true</c> if character action unImmunizes; <c>false</c> if unImmunizes has no effect.</value>
	protected virtual bool CharacterActionUnimmunes {
		get {
			return true;
		}
	}

	/// <summary>
	/// Determines whether the character can interact with the level environment.
	/// </summary>
	/// <value><c>true</c> if character is interactable; <c>false</c> otherwise.</value>
	protected virtual bool CharacterCurrentlyInteractive {
		get {
			return charCanInteract && !paused && !charDead;
		}
	}

	public virtual void BlockCharacter(float time) {
		charBlockTime = Mathf.Max(charBlockTime, LevelTime + time);
		EndAnimations(Character);
	}

	public virtual void UnblockCharacter() {
		charBlockTime = 0;
	}
	
	/// <summary>
	/// Sets the character dazed for time.
	/// </summary>
	/// <param name="time">Time.</param>
	/// <remarks>If time is negative or immunity is set on, this method has no impact.</remarks>
	public virtual void SetCharacterDazed(float time) {
		if (stats.IsImmune || time <= 0) {
			return;
		}

		if (charDazeTime < LevelTime + time) {
			charDazeTime = LevelTime + time;
			if(!charSecured) {
				PrintScore(Character.position, Localized.Get(ResItem.Ouch), 10, Color.white);
			}
		}
	}
}
