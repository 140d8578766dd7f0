/*
 * Runs a tennis-style bonus level where the character and an AI opponent kick stones across a net
 * at platform-local z = 0, the character's half being negative z and the opponent's positive z.
 * UpdateAllNPCs first moves the opponent toward the nearest stone heading for its half, then
 * advances each stone along a timeline: 0 to 1 is the flight arc, 1 to 2 a landing shake, and
 * after that the stone rests on the platform until a floor touch is registered. A kick from either
 * side resets that stone's origin, target, timeline and owner. The shared lastOwner, pingPong and
 * consecutive counters drive the rally bonus, the game speed and the statistics.
 * HandleBallFloorTouch turns the last owner and the landing spot into points and decides which
 * side the next stone drops on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fields are grouped by when they get their values: references set in the editor, setup done in
/// Awake, and state that changes during play.
/// </summary>
public sealed class MedievalBonusLevelControl : BonusLevelControlBase
	{
	#region Members defined in editor

	// Expect these to be referenced in the Unity Editor
	public Transform[] Stones;

	public Transform Opponent;
	public Transform OpponentRacket;
	public Transform OpponentRacketHitPoint;
	/// <summary>
	/// The tower positions are copied into towerPos in Awake for the alignment check. UpdateCamera
	/// reads them live to raise the camera near them.
	/// </summary>
	public Transform TowerA;
	public Transform TowerB;
	public Transform TowerC;

	/// <summary>
	/// UpdateUI rewrites both labels with the player's and the opponent's totals.
	/// </summary>
	public GUIText GuiMatchPoints;
	public GUIText GuiMatchPointsOpponent;

	// Expect these to be filled in Awake()
	private AudioClip[] SfxTennisWin;

	private AudioClip[] SfxTennisLose;

	#endregion

	#region Members defined in Awake()

	/// <summary>
	/// Holds the three tower positions as they were in Awake. The alignment check replaces their y
	/// with the character's y before measuring.
	/// </summary>
	private Vector3[] towerPos;

	#endregion

	#region Members changing at runtime

	private int charMatchPoints = 0;
	/// <summary>
	/// Counts handovers in the current rally. It goes up when a stone passes between player and
	/// opponent, is reduced by one when a point is scored and is zeroed after every floor touch. It
	/// feeds both the rally bonus and timeBaseScale.
	/// </summary>
	private int pingPong = 0;
	/// <summary>
	/// Counts the points the player has won in a row. It is zeroed whenever the opponent scores.
	/// </summary>
	private int consecutive = 0;
	/// <summary>
	/// Records who last kicked any stone. A freshly served stone sets it to New, so the first kick
	/// after a serve does not raise pingPong.
	/// </summary>
	private StoneOwner lastOwner = StoneOwner.New;
	private int opponentMatchPoints = 0;

	/// <summary>
	/// Records who last sent a stone. New means the level dropped it in and nobody has kicked it
	/// yet; HandleBallFloorTouch scores differently for each value.
	/// </summary>
	private enum StoneOwner
		{
		New,
		Player,
		Opponent
		}

	private Vector3 opponentVel = Vector3.zero;
	/// <summary>
	/// Chooses where new stones drop: true puts them in front of the opponent, false in front of
	/// the character. It becomes false when the player wins a point and true when the opponent
	/// does, so the winner of the last point gets the next stone.
	/// </summary>
	private bool opponentsTurn;
	/// <summary>
	/// These arrays run parallel to Stones and use the same index: the arc's start and end, the
	/// timeline value (0 to 1 flight, 1 to 2 landing shake, 2 resting) and who sent the stone.
	/// </summary>
	private Vector3[] stoneOrigins;
	private Vector3[] stoneTargets;
	private float[] stoneLerps;
	private StoneOwner[] stoneOwners;

	#endregion

	#region Animation definitions

	private static readonly AnimationDefinition OpponentAniIdle = new AnimationDefinition(
		"footman_kombo_tennis_idle", 10, 1, 1);

	private static readonly AnimationDefinition OpponentAniWalk = new AnimationDefinition(
		"footman_kombo_walk", 10, 2, 1, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniRun = new AnimationDefinition(
		"footman_kombo_runaway", 10, 2, 1f, false, "actor_walk", SfxFlags.Loop | SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniKickFrontLeft = new AnimationDefinition(
		"footman_kombo_tennis_kick_front_left", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniKickFrontRight = new AnimationDefinition(
		"footman_kombo_tennis_kick_front_right", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniKickBackLeft = new AnimationDefinition(
		"footman_kombo_tennis_kick_back_left", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniKickBackRight = new AnimationDefinition(
		"footman_kombo_tennis_kick_back_right", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition OpponentAniFootKick = new AnimationDefinition(
		"footman_kombo_stone_kick", 30, 4, 1, true, "stone_hit");

	private static readonly AnimationDefinition OpponentAniSwear = new AnimationDefinition(
		"footman_kombo_attack", 30, 3, 3, true, "footman_impact");

	private static readonly AnimationDefinition OpponentAniWin = new AnimationDefinition(
		"footman_kombo_tennis_victory", 100, 9, 1, true);

	private static readonly AnimationDefinition CharAniDef_Tennis_FrontLeft = new AnimationDefinition("bee_kick_tennis_front_left", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition CharAniDef_Tennis_FrontRight = new AnimationDefinition("bee_kick_tennis_front_right", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition CharAniDef_Tennis_BackLeft = new AnimationDefinition("bee_kick_tennis_back_left", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	private static readonly AnimationDefinition CharAniDef_Tennis_BackRight = new AnimationDefinition("bee_kick_tennis_back_right", 30, 3, 1, true, "actor_kick", SfxFlags.StopWithAnimation);

	#endregion

	#region Level Interface

	/// <summary>
	/// Returns at once if initialized is already set. Otherwise it tunes the base settings, loads
	/// the win and lose sounds, resets the match state and sizes the per-stone arrays, all before
	/// base.Awake runs.
	/// </summary>
	protected override void Awake()
		{
		if (initialized)
			return;

		// Replaces the character's kick set with one combo built on the slam animation.
		CharAnisKick = new KickComboDefinition[] {
			new KickComboDefinition(CharAniDef_Slam, 0.5f, 17f / 60, 13f / 60)
		};

		CameraExtraDistance = 1f;
		CameraAdjustmentTresholdDeg = 15f;
		CameraIdleRotationInDegPerSec = 0f;

		CameraActionZoomHitting = false;
		CharacterEnergyActivated = false;
		CharacterForceFactor = 0.3f;
		PlatformSurfaceRadius = 7.98f;
		WeaponIsHeavy = false;
		WeaponAlwaysVisible = true;
		WeaponHitStrengthMultiplier = 0.5f;

		SfxTennisWin = AnimationDefinition.LoadAudio("tennis_win", Level, "gaining a point at tennis");
		SfxTennisLose = AnimationDefinition.LoadAudio("tennis_lose", Level, "losing a point at tennis");

		charMatchPoints = 0;
		pingPong = 0;
		consecutive = 0;
		lastOwner = StoneOwner.New;

		towerPos = new Vector3[] { TowerA.position, TowerB.position, TowerC.position };

		opponentMatchPoints = 0;
		opponentVel = Vector3.zero;
		opponentsTurn = true;

		// new already fills these arrays with zeros, so each stoneOwners entry starts as
		// StoneOwner.New, the enum's first member.
		stoneOrigins = new Vector3[Stones.Length];
		stoneOrigins.Initialize();

		stoneTargets = new Vector3[Stones.Length];
		stoneTargets.Initialize();

		stoneLerps = new float[Stones.Length];
		stoneLerps.Initialize();

		stoneOwners = new StoneOwner[Stones.Length];
		stoneOwners.Initialize();

		// Shows zero for both sides before the first point is played.
		UpdateUI();

		base.Awake();
		}

	public override Level Level
		{
		get { return global::Level.Bonus_Medieval; }
		}

	/// <summary>
	/// Base opponent speed is 1.6 × 0.8 = 1.28. The stone rate is added to a stone's flight
	/// timeline per unit of LevelDeltaTime, and is doubled for stones the player sent.
	/// </summary>
	private float OpponentSpeedFactor = 0.8f;
	private float StoneFlySpeedUnitsPerSec = 0.5f;
	private float StoneFalldownTouchTimeout = 0.1f;
	/// <summary>
	/// HandleBallFloorTouch uses these point values: 3 when the other side missed a shot that
	/// landed in its half, 1 for a shot left on the sender's own half or a dropped-in stone nobody
	/// returned, and 2 for a shot out of bounds.
	/// </summary>
	private int PointsMissed = 3;
	private int PointsWeak = 1;
	private int PointsOffBounds = 2;

	/// <summary>
	/// Writes the score pair to the level highscore only if either stored value is NaN or the
	/// combined total beats the stored combined total. For the ratio, 6 to 4 gives 1.5, 6 to 0
	/// gives 1 and 0 to 0 gives 0. The rally and streak maxima are announced on every call.
	/// </summary>
	private void UpdateCustomStats()
		{
		Statistics stories = player.GetHighscore(Level);

		float bestMatchPointsChar = stories.GetCustomRecordValue("tennisBestCharMatchPoints");
		float bestMatchPointsOpponent = stories.GetCustomRecordValue("tennisBestOppCharMatchPoints");
		if (float.IsNaN(bestMatchPointsChar) || float.IsNaN(bestMatchPointsOpponent) || bestMatchPointsChar + bestMatchPointsOpponent < charMatchPoints + opponentMatchPoints)
			{
			stories.AnnounceCustom("tennisBestCharMatchPoints", charMatchPoints, Statistics.MergeFunction.Max);
			stories.AnnounceCustom("tennisBestOppCharMatchPoints", opponentMatchPoints, Statistics.MergeFunction.Max);
			stats.AnnounceCustom("tennisPointsRatio", opponentMatchPoints == 0 ? (charMatchPoints > 0 ? 1f : 0f) : (float)charMatchPoints / opponentMatchPoints, Statistics.MergeFunction.Reset, "", Localized.Get(ResItem.StatsMaxMatchPoints), charMatchPoints + Localized.Get(ResItem.RatioChar) + opponentMatchPoints);
			}

		stats.AnnounceCustom("tennisMaxPingPong", pingPong, Statistics.MergeFunction.Max, " x", Localized.Get(ResItem.StatsMaxPingPong));
		stats.AnnounceCustom("tennisMaxConsecutive", consecutive, Statistics.MergeFunction.Max, "", Localized.Get(ResItem.StatsMaxConsecutiveWins));
		}

	#endregion

	#region Level AI

	protected override void UpdateAllNPCs()
		{
		UpdateOpponent();
		UpdateStones();

		// Speeds the level up with rally length and the player's streak, capped at 5. For example,
		// pingPong 20 and consecutive 10 give 1 + min(4, 1 + 1) = 3.
		timeBaseScale = 1.0f + Mathf.Min(4.0f, pingPong / 20f + consecutive / 10f);
		}

	protected override void UpdateCamera()
		{
		Vector3 charPos = Camera.position;
		charPos.y = 0;

		Vector3 towerAPos = TowerA.position;
		towerAPos.y = 0;

		Vector3 towerBPos = TowerB.position;
		towerBPos.y = 0;

		Vector3 towerCPos = TowerC.position;
		towerCPos.y = 0;

		// Height starts at 6 and adds up to 4 for each tower whose ground position is within 5
		// units of the camera. At 2.5 units from one tower and far from the others, the height is
		// 6 + 0.5 × 4 = 8.
		CameraExtraHeight = 6 + (1 - Mathf.Min(1, (towerAPos - charPos).magnitude / 5)) * 4 + (1 - Mathf.Min(1, (towerBPos - charPos).magnitude / 5)) * 4 + (1 - Mathf.Min(1, (towerCPos - charPos).magnitude / 5)) * 4;

		base.UpdateCamera();
		}

	/// <summary>
	/// When the base starts a kick and a stone is in reach, the animation is chosen by where the
	/// stone lies relative to the character. Behind uses back left or right; in front and within
	/// 0.1 of the surface uses the foot kick; otherwise front left or right. The method returns the
	/// base result either way.
	/// </summary>
	protected override bool UpdateCharacter_StartKick()
		{
		if (base.UpdateCharacter_StartKick())
			{
			// Stone possibly is in reach
			Transform stone = GetWorldObjectAt(Character.position, EntitySizeTriple, true, Stones, true);
			if (stone)
				{
				EndAnimations(Character, true);

				Vector2 charFwd = new Vector2(Character.forward.x, Character.forward.z);
				Vector2 charStone = new Vector2(stone.localPosition.x - Character.localPosition.x, stone.localPosition.z - Character.localPosition.z);
				Vector2 charDir;
				// The sign of each dot product gives the quadrant. A dot product of exactly 0
				// counts as -1, meaning back or left.
				charDir.y = (Vector3.Dot(charFwd, charStone) > 0 ? 1 : -1);
				charFwd = new Vector2(Character.right.x, Character.right.z);
				charDir.x = (Vector3.Dot(charFwd, charStone) > 0 ? 1 : -1);

				if (charDir.y == -1)
					{
					if (charDir.x == -1)
						Animate(Character, CharAniDef_Tennis_BackLeft);
					else
						Animate(Character, CharAniDef_Tennis_BackRight);
					}
				else
					{
					if (stone.localPosition.y - GetPlatformSurface(stone.localPosition) < 0.1f)
						Animate(Character, CharAniDef_FootKick);
					else
						{
						if (charDir.x == -1)
							Animate(Character, CharAniDef_Tennis_FrontLeft);
						else
							Animate(Character, CharAniDef_Tennis_FrontRight);
						}
					}
				}

			return true;
			}

		return false;
		}

	protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
		{
		// A stone is returned only once its timeline passes 0.3. Before that, and for anything
		// that is not a stone, the hit goes to the base handler.
		int stone = Array.IndexOf(Stones, hit);
		if (stone != -1 && stoneLerps[stone] > 0.3f)
			{
			Vector3 stoneLocalPosition = Stones[stone].localPosition;
			float stoneHeight = stoneLocalPosition.y - GetPlatformSurface(stoneLocalPosition);
			// Controllability averages the stone's height, full at 1.5 units, with kick strength,
			// full at 20 × 0.5 = 10. A stone 0.75 high hit with strength 5 gives (0.5 + 0.5) / 2 =
			// 0.5.
			float ctrl = (Mathf.Clamp01(stoneHeight / 1.5f) + Mathf.Clamp01(Mathf.Abs(strength) / (20 * WeaponHitStrengthMultiplier))) / 2;

			Vector3 target = CalculateTarget(Character.localPosition, ctrl, Opponent.localPosition, false);

			stoneOrigins[stone] = Stones[stone].localPosition;
			stoneLerps[stone] = 0;
			stoneTargets[stone] = target;
			stoneOwners[stone] = StoneOwner.Player;

			// Only a return of the opponent's shot lengthens the rally. From the third handover
			// on, the counter is shown as pingPong − 1: a value of 3 prints "x2".
			if (lastOwner == StoneOwner.Opponent)
				{
				pingPong++;
				if (pingPong > 2)
					PrintScore(Stones[stone].position, "x" + (pingPong - 1), 20f, Color.yellow);
				}
			lastOwner = StoneOwner.Player;
			}
		else
			{
			base.UpdateCharacter_HandleKickHit(hit, hitDir, strength, pseudoForceTimeOrZero);
			}
		}

	/// <summary>
	/// Probes points on a circle of radius 7.5 around pos and keeps those inside the receiving half
	/// and within ±4.1 in x. It prefers the probe farthest from posOpp, but a farther probe
	/// replaces the current pick only if its distance from the net is at least half the pick's. The
	/// result is then lerped from a random point in the half toward the pick. A controllability of
	/// 0 gives a fully random spot; Vector2.Lerp clamps values above 1 to an exact aim.
	/// </summary>
	private Vector3 CalculateTarget(Vector3 pos, float controllability, Vector3 posOpp, bool forKnight)
		{
		Vector2 myPos = new Vector2(pos.x, pos.z);
		Vector2 oppPos = new Vector2(posOpp.x, posOpp.z);
		Vector2 target = Vector2.zero;
		float oppDist = float.MinValue;
		float bestY = float.MinValue;
		bool foundTarget = false;

		float mobility = 7.5f;
		// Steps by 5 degrees, about 72 probes in one full turn.
		for (float phi = -Mathf.PI; phi < Mathf.PI; phi += Mathf.PI * 2 / 72)
			{
			Vector2 probe = myPos + new Vector2(Mathf.Sin(phi) * mobility, Mathf.Cos(phi) * mobility);

			if (forKnight)
				{//  own field =  y is negative
				if (probe.y > 0 || probe.y < -FieldRadiusHeight)
					continue;
				}
			else
				{//  own field = y is positive
				if (probe.y < 0 || probe.y > FieldRadiusHeight)
					continue;
				}

			if (probe.x < -FieldRadiusWidth || probe.x > FieldRadiusWidth)
				continue;

			float projectedOppDist = (oppPos - probe).magnitude;
			float dy = Mathf.Abs(probe.y);

			// && binds tighter than ||, so the first valid probe is always taken. After that both
			// conditions must hold.
			if (!foundTarget || projectedOppDist > oppDist && dy >= bestY * 0.5f)
				{
				target = probe;
				oppDist = projectedOppDist;
				bestY = dy;
				foundTarget = true;
				}
			}

		// If no probe fits, a random miss text appears over the shooter. The fallback pick is a
		// random offset from pos, clamped to the 7.5 mobility radius.
		if (!foundTarget)
			{
			PrintScore(forKnight ? Opponent.position : Character.position, new string[] { Localized.Get(ResItem.TennisMiss1), Localized.Get(ResItem.TennisMiss2), Localized.Get(ResItem.TennisMiss3) }[UnityEngine.Random.Range(0, 3)], 14f, forKnight ? Color.red : Color.green);

			target = myPos + Vector2.ClampMagnitude(new Vector2((UnityEngine.Random.value * 2 - 1) * (FieldRadiusWidth - 0.75f), (UnityEngine.Random.value * 2 - 1) * (FieldRadiusHeight - 0.75f) * (forKnight ? 1 : -1)), mobility);
			}

		Vector2 randomTarget =
			new Vector2((UnityEngine.Random.value * 2 - 1) * (FieldRadiusWidth - 0.75f),
				(UnityEngine.Random.value * 2 - 1) * (FieldRadiusHeight - 0.75f) * (forKnight ? 1 : -1));
		target = Vector2.Lerp(randomTarget, target, controllability);
		// The pick's y becomes the platform surface height at that spot.
		Vector3 targetAdjusted = new Vector3(target.x, 0, target.y);
		targetAdjusted.y = GetPlatformSurface(targetAdjusted);

		return targetAdjusted;
		}

	/// <summary>
	/// Ignores printScore and always passes false to the base.
	/// </summary>
	protected override void UpdateCharacter_EndKick(bool printScore)
		{
		base.UpdateCharacter_EndKick(false);
		}

	/// <summary>
	/// Half-extents of the court in platform-local x and z, and the gap each player keeps from the
	/// net at z = 0.
	/// </summary>
	private const float FieldRadiusWidth = 4.1f;
	private const float FieldRadiusHeight = 5f;
	private const float FieldMinNetDistance = 0.75f;

	/// <summary>
	/// Keeps the character on its own half at least 0.75 units from the net. It then tells the base
	/// whether the character is within 4 units of any tower in the horizontal plane; this result
	/// replaces the clamp argument it received.
	/// </summary>
	protected override void UpdateCharacter_HandleAlignment(bool clamp)
		{
		Vector3 charLocPos = Character.localPosition;
		if (charLocPos.z > -FieldMinNetDistance)
			{
			// >> Can't cross the net <<
			charLocPos.z = -FieldMinNetDistance;
			Character.localPosition = charLocPos;
			}

		bool inRangeOfTower = false;
		Vector3 comp = towerPos[0];
		comp.y = charLocPos.y;
		if ((comp - charLocPos).magnitude < TowerDeflectRadius)
			inRangeOfTower = true;
		else
			{
			comp = towerPos[1];
			comp.y = charLocPos.y;
			if ((comp - charLocPos).magnitude < TowerDeflectRadius)
				inRangeOfTower = true;
			else
				{
				comp = towerPos[2];
				comp.y = charLocPos.y;
				if ((comp - charLocPos).magnitude < TowerDeflectRadius)
					inRangeOfTower = true;
				}
			}

		base.UpdateCharacter_HandleAlignment(inRangeOfTower);
		}

	private const float TowerDeflectRadius = 4;
	private const float LiftAction_TotalTime = 1f;
	private const float StonePushStrength = 3f;

	/// <summary>
	/// On first use it places the opponent at its baseline. It then picks the nearest stone whose
	/// timeline is between 0.3 and 1.5 and whose target lies on the opponent's half, and runs
	/// toward a point 0.9 units behind that target. Within 2 units of that point it either returns
	/// the stone or plays a kick animation.
	/// </summary>
	private void UpdateOpponent()
		{
		float opponentSpeed = 1.6f * OpponentSpeedFactor;

		if (!IsEntityEnabled(Opponent))
			{
			EnableEntity(Opponent);
			Vector3 hisPos = new Vector3(0, 0, FieldRadiusHeight - 0.75f);
			hisPos.y = GetPlatformSurface(hisPos);
			Opponent.localPosition = hisPos;
			}

		Transform stoneField = null;
		int stoneNo = -1;
		Vector3 opponentPos = Opponent.localPosition;
		opponentPos.y = 0;
		// If no stone qualifies, the opponent heads for z = 2.5 in the middle of its half.
		Vector3 ballPosAdjusted = new Vector3(0, 0, 2.5f);
		for (int i = 0, iEnd = Stones.Length; i < iEnd; i++)
			{
			Transform tStone = Stones[i];
			if (IsEntityEnabled(tStone) && stoneLerps[i] > 0.3f && stoneLerps[i] < 1.5f)
				{
				Vector3 target = stoneTargets[i];
				target.y = 0;

				bool targetOutOfBounds = target.x < -FieldRadiusWidth || target.x > FieldRadiusWidth || target.z < -FieldRadiusHeight || target.z > FieldRadiusHeight;
				bool targetInFieldOpponent = target.z > 0;

				// Targets out of bounds are skipped unless the opponent itself sent the stone.
				if (!targetOutOfBounds || stoneOwners[i] == StoneOwner.Opponent)
					{
					if (targetInFieldOpponent)
						{
						if (stoneField)
							{
							Vector3 curField = target - opponentPos;
							float curDist = curField.magnitude;

							Vector3 prevField = ballPosAdjusted - opponentPos;
							// Keeps the earlier pick unless this target is closer. The comparison
							// uses ballPosAdjusted, which already includes the 0.9 offset.
							if (curDist >= prevField.magnitude)
								continue;
							}

						stoneField = Stones[i];
						ballPosAdjusted = target + new Vector3(0, 0, 0.9f);
						stoneNo = i;
						}
					}
				}
			}

		Vector3 targetDelta = ballPosAdjusted - Opponent.localPosition;
		targetDelta.y = 0;
		float dist = targetDelta.magnitude;
		if (dist > 0.1f)
			{
			// Passes dist / 1.28 as the time to reach the goal. Under 0.1 units away, the opponent
			// stops and its velocity is cleared.
			StandardBehaviour_MoveTowards(Opponent, ballPosAdjusted, ref opponentVel, dist / opponentSpeed);
			ApplyPlatformPhysics(Opponent, 0.1f);
			}
		else
			opponentVel = Vector3.zero;

		// A hit needs both distance under 1 and stone height under 0.5 above the surface. Between
		// those limits and 2 units away, a kick animation is chosen by quadrant, the same way as
		// for the character.
		if (stoneField != null && dist < 2f)
			{
			Vector3 stonePos = stoneField.localPosition;
			float h = stonePos.y - GetPlatformSurface(stoneField.localPosition);
			if (dist < 1f && h < 0.5f)
				{
				//  HIT
				Vector3 stone = stoneField.localPosition;
				// ctrl falls between 0.2 and 1.2. Any random value of 0.8 or more is clamped in
				// CalculateTarget to a fully aimed return.
				float ctrl = 0.2f + UnityEngine.Random.value;
				Vector3 target = CalculateTarget(Opponent.localPosition, ctrl, Character.localPosition, true);

				stoneOrigins[stoneNo] = stone;
				stoneLerps[stoneNo] = 0;
				stoneTargets[stoneNo] = target;
				stoneOwners[stoneNo] = StoneOwner.Opponent;

				if (lastOwner == StoneOwner.Player)
					{
					pingPong++;
					if (pingPong > 2)
						PrintScore(stoneField.position, "x" + (pingPong - 1), 20f, Color.yellow);
					}
				lastOwner = StoneOwner.Opponent;
				}
			else
				{
				Vector2 dir1 = new Vector2(Opponent.forward.x, Opponent.forward.z);
				Vector2 dir2 = new Vector2(ballPosAdjusted.x - opponentPos.x, ballPosAdjusted.z - opponentPos.z);
				Vector2 oppDir;
				oppDir.y = (Vector3.Dot(dir1, dir2) > 0 ? 1 : -1);
				dir1 = new Vector2(Opponent.right.x, Opponent.right.z);
				oppDir.x = (Vector3.Dot(dir1, dir2) > 0 ? 1 : -1);

				if (oppDir.y == -1)
					{
					if (oppDir.x == -1)
						Animate(Opponent, OpponentAniKickBackLeft);
					else
						Animate(Opponent, OpponentAniKickBackRight);
					}
				else
					{
					if (stoneField.localPosition.y - GetPlatformSurface(stoneField.localPosition) < 0.1f)
						Animate(Opponent, OpponentAniFootKick);
					else
						{
						if (oppDir.x == -1)
							Animate(Opponent, OpponentAniKickFrontLeft);
						else
							Animate(Opponent, OpponentAniKickFrontRight);
						}
					}
				}
			}
		else
			{
			// A speed above 1 plays the run animation scaled by speed. Otherwise the opponent
			// walks while more than 0.1 from its goal and idles once there.
			float speed = opponentVel.magnitude;
			if (speed > 1)
				Animate(Opponent, OpponentAniRun, speed);
			else if (dist > 0.1f)
				Animate(Opponent, OpponentAniWalk);
			else
				Animate(Opponent, OpponentAniIdle);
			}
		}

	/// <summary>
	/// Enables stones up to a target count and drops each newly enabled one onto the serving side
	/// from off the platform. It then moves every enabled stone through its flight, landing shake
	/// and resting phases, and scores a stone that has come to rest on the floor.
	/// </summary>
	private void UpdateStones()
		{
		float flySpeed = StoneFlySpeedUnitsPerSec;
		float falldownTouch = StoneFalldownTouchTimeout;

		int enabledCount = 0;
		// One stone is in play until the player reaches 30 points and two after that, as long as
		// the opponent has fewer than 10. From then on the count is the point ratio rounded, at
		// least 1; 25 to 10 gives 2.5, which RoundToInt rounds to 2.
		int stonesShowing = (opponentMatchPoints < 10) ? (charMatchPoints < 30 ? 1 : 2) : Mathf.Max(1, Mathf.RoundToInt((float)charMatchPoints / opponentMatchPoints));

		for (int i = 0, iEnd = Stones.Length; i < iEnd; i++)
			{
			Transform tStone = Stones[i];

			// Stones that are already enabled also count toward the limit, so a disabled stone is
			// enabled only while fewer than stonesShowing have been counted so far in index order.
			if (!IsEntityEnabled(tStone))
				{
				if (enabledCount < stonesShowing)
					enabledCount++;
				else
					continue;

				EnableEntity(tStone);
				stoneLerps[i] = 0;

				// The drop spot is 1.5 units toward the net from the serving side. It is clamped
				// into that half with a 0.75 margin on x and at least FieldMinNetDistance from the
				// net.
				Vector3 newPos = opponentsTurn ? (Opponent.localPosition - new Vector3(0, 0, 1.5f)) : (Character.localPosition + new Vector3(0, 0, 1.5f));
				newPos.x = Mathf.Clamp(newPos.x, -FieldRadiusWidth + 0.75f, FieldRadiusWidth - 0.75f);
				newPos.z = newPos.z > 0 ? Mathf.Clamp(newPos.z, +FieldMinNetDistance, FieldRadiusHeight) : Mathf.Clamp(newPos.z, -FieldRadiusHeight, -FieldMinNetDistance);
				newPos.y = GetPlatformSurface(newPos);
				stoneTargets[i] = newPos;
				stoneOwners[i] = StoneOwner.New;

				lastOwner = StoneOwner.New;

				tStone.parent = Platform;
				
				// The flight starts 2 × PlatformSurfaceRadius to the side and EntityDropHeight up,
				// so the stone arcs in from outside the platform and lands on the drop spot.
				stoneOrigins[i] = tStone.localPosition =
					(newPos + new Vector3(PlatformSurfaceRadius * 2, EntityDropHeight, PlatformSurfaceRadius * (opponentsTurn ? 1 : -1)));
				
				tStone.localRotation = Quaternion.identity;
				}
			else
				enabledCount++;

			// Never falldown while being kicked
			bool beingKicked = charLoaded == tStone;
			bool charIsOwner = stoneOwners[i] == StoneOwner.Player;
			float stoneTimeline = stoneLerps[i];
			if (!beingKicked && stoneTimeline < 1)
				{
				// The player's shots fly at double the rate.
				float flySpeedCorrected = Mathf.Clamp(0.1f, 1f, 1 - (stoneTargets[i] - stoneOrigins[i]).magnitude / PlatformSurfaceRadius) * flySpeed * (charIsOwner ? 2 : 1);

				stoneLerps[i] = Mathf.Clamp01(stoneTimeline + flySpeedCorrected * LevelDeltaTime);
				// Uses the timeline value from before this update's advance. The sine adds an arc
				// that peaks 3 units high at timeline 0.5.
				tStone.localPosition =
					Vector3.Lerp(stoneOrigins[i], stoneTargets[i], stoneTimeline) +
					new Vector3(0, Mathf.Sin(stoneTimeline * Mathf.PI) * 3, 0);

				Vector3 markPos1 = Platform.InverseTransformPoint(Platform.position + stoneTargets[i]);
				MarkSpot(markPos1, true, 0.6f, charIsOwner ? 0 : Mathf.Clamp01(stoneLerps[i]) * 0.5f);

				Vector3 markPos2 = Platform.InverseTransformPoint(tStone.position + new Vector3(0, 0.1f, 0));
				MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, markPos2, true, 0.6f);

				// During flight, a stone the player did not send knocks the character back and
				// dazes it for 1.5 if it passes within 0.6 units.
				if (!charIsOwner)
					{
					if ((Character.localPosition - tStone.localPosition).magnitude < 0.6f)
						{
						KickCharacter((Character.localPosition - tStone.localPosition).normalized * 10f, 0f, true, tStone);
						SetCharacterDazed(1.5f);
						}
					}
				}
			else if (!beingKicked && stoneTimeline < 2 && !IsFallingFromPlatform(tStone.localPosition))
				{
				// The landing phase advances at three times the base rate, so at 0.5 per unit it
				// takes about 0.67 units of LevelDeltaTime. The shake goes through one full sine
				// period.
				stoneLerps[i] = 1 + Mathf.Clamp01(stoneTimeline - 1 + flySpeed * 3 * LevelDeltaTime);
				float shakeWithAmp = Mathf.Sin((stoneTimeline - 1) * Mathf.PI * 2);
				tStone.localRotation = Quaternion.AngleAxis(shakeWithAmp * 40, new Vector3(1, 0.1f, 0.5f));
				tStone.localPosition = stoneTargets[i] + new Vector3(0, shakeWithAmp * -0.2f, 0);

				AnnouncePlatformMass(tStone.localPosition, 0.2f + shakeWithAmp * 0.1f);

				cameraShake = Mathf.Max(cameraShake, CameraSteadyShake + 0.1f);

				Vector3 markPos1 = Platform.InverseTransformPoint(tStone.position + new Vector3(0, 0.1f, 0));
				MarkWithShadow(ShadowPriority.Shadow_SecondaryItem, markPos1, true, 0.6f);
				}
			else if (!beingKicked)
				{
				if (!IsEntityDisposing(tStone))
					{
					// Fall down if maze is tilted
					ApplyPlatformPhysics(tStone, 0.1f);
					}

				if (RegisterDisposal(tStone, falldownTouch))
					{
					HandleBallFloorTouch(tStone, stoneOwners[i]);
					}
				else
					{
					// While resting, a stone is deflected by the character, the opponent and the
					// other stones. Each other resting stone within 0.6 units is pushed away by
					// half their offset per unit of LevelDeltaTime.
					Deflect(tStone.localPosition, false, 0.6f, tStone, EnumerateEntities(Stones, new Transform[] { Character, Opponent }));

					// iterate and deflect stones
					for (int j = 0; j < iEnd; j++)
						{
						if (j != i)
							{
							Transform ball = Stones[j];
							if (IsEntityEnabled(ball) && stoneLerps[j] >= 2)
								{
								if ((ball.localPosition - tStone.localPosition).magnitude < 0.6f)
									{
									ball.localPosition += (ball.localPosition - tStone.localPosition) * (0.5f * LevelDeltaTime);
									}
								}
							}
						}

					Vector3 markPos1 = Platform.InverseTransformPoint(tStone.position + new Vector3(0, 0.1f, 0));
					MarkWithShadow(ShadowPriority.Shadow_TertiaryItem, markPos1, true, 0.6f);
					}
				}
			else
				{
				// While the character carries this stone, its weight is applied at the character
				// and its target spot stays marked.
				AnnouncePlatformMass(Character.localPosition, 0.1f);

				Vector3 markPos = Platform.InverseTransformPoint(Platform.position + stoneTargets[i] + new Vector3(0, 0.1f, 0));
				MarkSpot(markPos, false, 0.6f * 2, 0);
				}
			}
		}

	/// <summary>
	/// Scores by the last sender and where the stone landed; a positive scoreWinner goes to the
	/// player and a negative one to the opponent. A sent stone gives its sender's rival 2 if it
	/// lands out and 1 if it stays on the sender's half, and gives the sender 3 if it lands in the
	/// other half. A dropped-in stone that nobody returned gives 1 to the side whose half it did
	/// not land on.
	/// </summary>
	private void HandleBallFloorTouch(Transform stone, StoneOwner owner)
		{
		// Called both before and after the score changes, so the stats see the rally counter
		// before it is reset and the totals after they are updated.
		UpdateCustomStats();

		Vector3 stoneLocalPosition = stone.localPosition;
		bool outOfBounds = stoneLocalPosition.x < -FieldRadiusWidth || stoneLocalPosition.x > FieldRadiusWidth || stoneLocalPosition.z < -FieldRadiusHeight || stoneLocalPosition.z > FieldRadiusHeight;
		bool isInnerField = (stoneLocalPosition.z < 0);
		int scoreWinner;
		string comment;

		switch (owner)
			{
			case StoneOwner.Player:
				if (outOfBounds)
					{
					comment = Localized.Get(ResItem.TennisPlayerOut);
					scoreWinner = -PointsOffBounds;
					}
				else if (isInnerField)
					{
					comment = Localized.Get(ResItem.TennisPlayerInside);
					scoreWinner = -PointsWeak;
					}
				else
					{
					comment = Localized.Get(ResItem.TennisOpponentMiss);
					scoreWinner = PointsMissed;
					}
				break;

			case StoneOwner.Opponent:
				if (outOfBounds)
					{
					comment = Localized.Get(ResItem.TennisOpponentOut);
					scoreWinner = PointsOffBounds;
					}
				else if (!isInnerField)
					{
					comment = Localized.Get(ResItem.TennisOpponentInside);
					scoreWinner = PointsWeak;
					}
				else
					{
					comment = Localized.Get(ResItem.TennisPlayerMiss);
					scoreWinner = -PointsMissed;
					}
				break;

			case StoneOwner.New:
				if (isInnerField)
					{
					comment = Localized.Get(ResItem.TennisPlayerMissNew);
					scoreWinner = -PointsWeak;
					}
				else
					{
					comment = Localized.Get(ResItem.TennisOpponentMissNew);
					scoreWinner = PointsWeak;
					}
				break;

			default:
				return;
			}

		// pingPong is reduced by one before it is used, so the bonus is the counter minus one. A
		// player winner worth 3 with pingPong 4 adds 3 + 3 = 6.
		if (scoreWinner > 0)
			{
			consecutive++;
			pingPong--;
			if (pingPong > 0)
				PrintScore(Character.position, Localized.Get(ResItem.TennisPlayer) + ": " + pingPong + " + " + scoreWinner + " " + Localized.Get(ResItem.TennisPoints) + "\n" + comment, 18f, Color.green);
			else
				PrintScore(Character.position, Localized.Get(ResItem.TennisPlayer) + ": +" + scoreWinner + (scoreWinner == 1 ? " " + Localized.Get(ResItem.TennisPoint) : " " + Localized.Get(ResItem.TennisPoints)) + "\n" + comment, 18f, Color.green);
			charMatchPoints += scoreWinner + Mathf.Max(0, pingPong);
			opponentsTurn = false;
			Animate(Character, CharAniAchievement);
			Animate(Opponent, OpponentAniSwear);
			PlaySound(SfxTennisWin);
			UpdateUI();
			}
		else if (scoreWinner < 0)
			{
			consecutive = 0;
			pingPong--;
			if (pingPong > 0)
				PrintScore(Character.position, Localized.Get(ResItem.TennisOpponent) + ": " + pingPong + " + " + (-scoreWinner) + " " + Localized.Get(ResItem.TennisPoints) + "\n" + comment, 18f, Color.red);
			else
				PrintScore(Opponent.position, Localized.Get(ResItem.TennisOpponent) + ": +" + (-scoreWinner) + (scoreWinner == -1 ? " " + Localized.Get(ResItem.TennisPoint) : " " + Localized.Get(ResItem.TennisPoints)) + "\n" + comment, 18f, Color.red);
			opponentMatchPoints += (-scoreWinner) + Mathf.Max(0, pingPong);
			opponentsTurn = true;
			Animate(Character, CharAniDef_Slam);
			Animate(Opponent, OpponentAniWin);
			PlaySound(SfxTennisLose);
			UpdateUI();
			}
		else
			consecutive = 0;

		// Every floor touch ends the rally, whether or not anyone scored.
		pingPong = 0;

		UpdateCustomStats();
		}



	/// <summary>
	/// Uses the singular word only when a total is exactly 1.
	/// </summary>
	private void UpdateUI()
		{
		GuiMatchPoints.text = charMatchPoints + (charMatchPoints == 1 ? " " + Localized.Get(ResItem.TennisPoint) : " " + Localized.Get(ResItem.TennisPoints));
		GuiMatchPointsOpponent.text = opponentMatchPoints + (opponentMatchPoints == 1 ? " " + Localized.Get(ResItem.TennisPoint) : " " + Localized.Get(ResItem.TennisPoints));
		}

	/// <summary>
	/// The opponent and all stones are given to the base as level entities; only the stones count
	/// as enemies.
	/// </summary>
	protected override IEnumerable<Transform> LevelCustomEntities
		{
		get
			{
			yield return Opponent;
			foreach (Transform t in Stones) yield return t;
			}
		}

	protected override IEnumerable<Transform> LevelCustomEnemyEntities
		{
		get
			{
			foreach (Transform t in Stones) yield return t;
			}
		}

	protected override Vector3 CharacterSpawnPoint
		{
		get
			{
			// Spawns the character on its baseline at z = -4.25, at platform surface height.
			Vector3 result = new Vector3(0, 0, -FieldRadiusHeight + 0.75f);
			result.y = GetPlatformSurface(result);
			return result;
			}
		}

	#endregion
	}
