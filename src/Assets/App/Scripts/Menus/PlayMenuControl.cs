/*
 * Runs the level-select menu. OnGUI draws a vertical scroll view with one page per level image,
 * each page Screen.height tall, and puts a lock badge on locked levels. Update turns touch drags
 * and the up/down buttons into momentum scrolling, snaps to the nearest page, and works out the
 * selected level from the scroll position. On each selection change it reloads the highscore
 * tables, then rotates the shown entry every four seconds with a fade. UpdateInfo fills either the
 * stats panel or the unlock-requirements panel. SceneAction starts the selected level, its
 * bestiary, or its bonus level, which sits six enum values later.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayMenuControl : MenuControlBase
{
	public const string PlayMenuLevelName = "X_Menu_Play";

	public Texture2D[] LevelImages;
	public Texture2D LockedImage;
	
	public GUITexture Stats;
	public GUITexture StatsLocked;
	public GUITexture StatsLockedDemo;
	
	public GUIText StatsHighscorePointsValue;
	public GUIText StatsHighscorePointsUnit;
	public GUIText StatsHighscoreTimeValue;
	public GUIText StatsHighscoreTimeUnit;
	public GUIText StatsHighscoreBonusValue;
	public GUIText StatsHighscoreBonusUnit;
	
	public GUIText StatsRequiredPoints;
	public GUIText StatsRequiredUnit;
	public GUIText StatsRequiredTime;
	public GUIText StatsRequiredStage;
	
	public GUIText StatsDemoMessage;
	
	#region Scroll View Internals
	/// <summary>
	/// H is the page height and is reset to Screen.height on each OnGUI. P is the padding above and
	/// below the content, W the view width, and XO the offset right of the screen centre. The TP
	/// fields are insets of the touch-scroll area.
	/// </summary>
	private int Y = 0;
	private float ScrollButtonStep = 60;
	
	private const float ScrollSensitivity = 0.5f;
	private const float ScrollSpeedPxPerSec = 50f;
	private const float ScrollRegression = 0.1f;
	
	private const float RealignPxPerSec = 4f;

	private const int XO = 10;

	private int H = 400;
	private int W = 380;
	private int P = 150;
	
	private int X;
	private int TPX = 0;
	private int TPY = 85;
	private int TPW = 0;
	private int TPH = 85;
	
	protected Vector2 scrollPos = Vector2.zero;
	/// <summary>
	/// Pending scroll velocity. Drags and the up/down buttons add to it, and Update spends and
	/// decays it.
	/// </summary>
	protected Vector2 smoothScroll = Vector2.zero;
	#endregion
	#region Selected Item
	protected Level selectedLevel;
	protected KeyValuePair<string, string>[] selectedLevelHighscoreTable;
	protected KeyValuePair<string, string>[] selectedLevelBonusHighscoreTable;
	protected int selectedLevelHighscoreTableIndex = 0;
	protected int selectedLevelBonusHighscoreTableIndex = 0;
	protected float nextHighscoreTime = 0f;
	#endregion
	#region Temporary Highscore Piece Label Color
	private Color clrBlendValue, clrBlendUnit;
	private Color clrBonusBlendValue, clrBonusBlendUnit;
	private Color clrTransparent;
	#endregion

	public override bool IsStandaloneScene
	{
		get
		{
			return true;
		}
	}

	protected override void Awake()
	{
		if (initialized)
		{
			return;
		}
		base.Awake();
		
		var currentlevel = PlayerProfile.Current.RecentLevel;
		
		// A bonus level is mapped back six steps to its main level, so the list opens on that
		// level's page.
		if ((int)currentlevel >= (int)Level.Bonus1)
		{
			currentlevel = (Level)((int)currentlevel - 6);
		}
		
		// Page n starts at (n - 1) page heights. With level 3 on a 480 px screen this gives 960.
		scrollPos.y = Screen.height * Mathf.Clamp((int)currentlevel - 1, 0, LevelImages.Length - 1);
		
		// The step is scaled from a 480 px reference height: 60 at 480 px, 120 at 960 px.
		ScrollButtonStep *= Screen.height / 480f;
		
		// Full-opacity label colours, kept as the targets that the highscore fade returns to.
		clrBlendValue = StatsHighscorePointsValue.material.color;
		clrBlendUnit = StatsHighscorePointsUnit.material.color;
		clrBonusBlendValue = StatsHighscoreBonusValue.material.color;
		clrBonusBlendUnit = StatsHighscoreBonusUnit.material.color;
		clrTransparent = new Color(0f, 0f, 0f, 0f);
	}

	protected override void OnGUI()
	{
		base.OnGUI();
		
		// Nothing is drawn before initialisation, while a modal dialog is active, or while
		// quitting.
		if (!initialized || modalDialog && modalDialog.gameObject.active || quit)
		{
			return;
		}
		
		int screenX = Screen.width;
		int screenY = Screen.height;
		
		H = Screen.height;

		X = screenX / 2 + XO;
		Y = 0;

		// YY and P extend the content above the first page and below the last, so those pages can
		// be scrolled to the middle of the view.
		int YY = screenY / 2 - (int)(H / 2 * MenuControlBase.uiDownScaleY);

		int len = LevelImages.Length;
		scrollPos = GUI.BeginScrollView(
			new Rect(X, Y, Mathf.Max(W, screenX / 2 + 20), 
			         Mathf.Max(H, screenY + 20)),
			scrollPos,
			new Rect(0, -YY - P , W, YY + H * len + P + P)
		);
			
		for (int i = 0; i < len; i++)
		{
			var ok = PlayerProfile.Current.IsUnlocked(((Level)(i + 1)));
			GUI.BeginGroup(new Rect(0, (i) * H, W, H));
			
			{
				var GUILevelTexture_pixelInset = new Rect() {
					x = W/2 - LevelImages[i].width / 2,
					y = H/2 - LevelImages[i].height / 2,
					height = LevelImages[i].height * MenuControlBase.uiDownScaleA,
					width = LevelImages[i].width * MenuControlBase.uiDownScaleA
				};
				// Images act as buttons only while unlocked and while scroll velocity is under 10,
				// so a drag does not start a level.
				if (ok && smoothScroll.magnitude < 10f )
				{
					if (GUI.Button(GUILevelTexture_pixelInset, LevelImages[i], GUIStyle.none))
					{
						SceneAction("GO", 1f);
					}
				}
				else
				{
					GUI.DrawTexture(GUILevelTexture_pixelInset, LevelImages[i]);
				}
				
				if (!ok)
				{
					// The lock badge is centred horizontally on the scaled level image and aligned
					// with its bottom edge.
					GUI.DrawTexture(new Rect(
					GUILevelTexture_pixelInset.x + LevelImages[i].width * MenuControlBase.uiDownScaleA / 2f - LockedImage.width * MenuControlBase.uiDownScaleA / 2f,
					GUILevelTexture_pixelInset.y + LevelImages[i].height * MenuControlBase.uiDownScaleA - LockedImage.height * MenuControlBase.uiDownScaleA,
					LockedImage.width * MenuControlBase.uiDownScaleA,
					LockedImage.height * MenuControlBase.uiDownScaleA), LockedImage);
				}
			}
			
			GUI.EndGroup();
		}
		GUI.EndScrollView();
	}

	protected override void Update()
	{
		base.Update();
		
		var absVel = smoothScroll.magnitude;
		if (absVel > 0)
		{
			// The move is velocity times 50 times the frame time, capped at the full velocity.
			// Velocity then drops by a tenth of the distance moved. At 100 with dt 0.0167 the view
			// moves about 83 px and velocity falls to about 91.7.
			var shiftMagn = Mathf.Min(absVel, absVel * (ScrollSpeedPxPerSec * Time.deltaTime));
			if (shiftMagn > .01f)
			{
				scrollPos += Vector2.ClampMagnitude(smoothScroll, shiftMagn);
				smoothScroll = Vector2.ClampMagnitude(smoothScroll, absVel - shiftMagn * ScrollRegression);
			}
			else
			{
				smoothScroll = Vector2.zero;
			}
		}
		
		// Snapping runs once the view is nearly still and no mouse button is held. The fractional
		// page offset decides the direction: past halfway it moves on to the next page, otherwise
		// back. With H = 480 and an offset of 360, the view advances by 120 * 4 * dt per frame.
		if (absVel < 10f && !Input.GetMouseButton(0))
		{
			var o = scrollPos.y - P;
			var offshore = o % H;
			var dist = Mathf.Abs(offshore / H);
			if (dist > 0.01f && dist < 0.99f)
			{
				if (dist > 0.5f)
				{
					scrollPos.y += Mathf.Min(H, (H - offshore) * RealignPxPerSec * Time.deltaTime);
				}
				else
				{
					scrollPos.y -= Mathf.Min(H, offshore * RealignPxPerSec * Time.deltaTime);
				}
			}
		}
		
		if (Input.touchCount > 0)
		{
			var touch = Input.GetTouch(0);
			// The drag area is W wide, centred at three quarters of the screen width, and excludes
			// the top and bottom 85 px of the page.
			var screenX = (int)(Screen.width * 0.75f - W / 2f);
			
			if( touch.position.x > screenX + TPX) 
			{
				if(touch.position.x < screenX + TPX+ W - TPX - TPW)
				{
					if(touch.position.y > Y + TPY) 
					{
						if(touch.position.y < Y + TPY + H - TPY - TPH)
						{
							// The drag is halved and x is mirrored before being added to the
							// velocity.
							var delta = touch.deltaPosition * ScrollSensitivity;
							delta.x *= -1;
							smoothScroll += delta;
						}
					}
				}
			}
		}
		
		// Rounds to the nearest page and clamps it to levels 1 to 5. A position of P + 1.6H rounds
		// to 2, which selects level 3.
		var level = (Level)(Mathf.Clamp(Mathf.RoundToInt((scrollPos.y - P) / H), 0,4) + 1);

		if (level != selectedLevel)
		{
			selectedLevel = level;
			selectedLevelHighscoreTable = PlayerProfile.Current.GetHighscore(level).GetTable(false, /*validateBestRun: */true, /*decorateBest: */true);
			selectedLevelHighscoreTableIndex = 0;
			
			var bonusLevel = (Level)((int)selectedLevel + 6);
			var bonusUnlocked = PlayerProfile.Current.IsUnlocked(bonusLevel);
			selectedLevelBonusHighscoreTable = PlayerProfile.Current.GetHighscore(bonusLevel).GetTable(
				/*bonusLevel: */ true, /*validateBestRun: */false, 
				/*decorateBest: */bonusUnlocked, /*onlyBest: */false);
			
			selectedLevelBonusHighscoreTableIndex = 0;
			// The first rotation waits five seconds; later rotations use four.
			nextHighscoreTime = Time.time + 5f;
			
			// Draw it right away
			StatsHighscorePointsValue.material.color = clrBlendValue;
			StatsHighscorePointsUnit.material.color = clrBlendUnit;
			StatsHighscoreBonusValue.material.color = clrBonusBlendValue;
			StatsHighscoreBonusUnit.material.color = clrBonusBlendUnit;
			
			UpdateInfo();
		}

		// Next highscore string
		if (Time.time > nextHighscoreTime)
		{
			nextHighscoreTime = Time.time + 4f;
			
			// Both indices wrap, so the rotation loops through each table.
			selectedLevelHighscoreTableIndex = (selectedLevelHighscoreTableIndex + 1) % selectedLevelHighscoreTable.Length;
			selectedLevelBonusHighscoreTableIndex= (selectedLevelBonusHighscoreTableIndex + 1) % selectedLevelBonusHighscoreTable.Length;
			
			UpdateInfo();
		}
		
		// In the last half second before a switch, labels whose table has more than one entry fade
		// toward transparent; at all other times they fade back in.
		var changeInHighscoreStringSoon = nextHighscoreTime - Time.time < 0.5f;
		var canChangeHighscoreString = changeInHighscoreStringSoon && selectedLevelHighscoreTable.Length > 1;
		var canChangeBonusHighscoreString = changeInHighscoreStringSoon && selectedLevelBonusHighscoreTable.Length > 1;
		
		float HTI = 10f * Time.deltaTime;
		float HTD = 10f * Time.deltaTime;
		// Hide / Show
		StatsHighscorePointsValue.material.color = Color.Lerp(StatsHighscorePointsValue.material.color, canChangeHighscoreString ? clrTransparent : clrBlendValue, changeInHighscoreStringSoon ? HTI : HTD);
		StatsHighscorePointsUnit.material.color  = Color.Lerp(StatsHighscorePointsUnit.material.color, canChangeHighscoreString ? clrTransparent : clrBlendUnit, changeInHighscoreStringSoon ? HTI : HTD);
		StatsHighscoreBonusValue.material.color = Color.Lerp(StatsHighscoreBonusValue.material.color, canChangeBonusHighscoreString ? clrTransparent : clrBonusBlendValue, changeInHighscoreStringSoon ? HTI : HTD);
		StatsHighscoreBonusUnit.material.color  = Color.Lerp(StatsHighscoreBonusUnit.material.color, canChangeBonusHighscoreString ? clrTransparent : clrBonusBlendUnit, changeInHighscoreStringSoon ? HTI : HTD);
	}
	
	protected virtual void UpdateInfo()
	{
		if (PlayerProfile.Current.IsUnlocked(selectedLevel))
		{
			Stats.gameObject.SetActiveRecursively(true);
			StatsLocked.gameObject.SetActiveRecursively(false);
			StatsLockedDemo.gameObject.SetActiveRecursively(false);
			
			var s = PlayerProfile.Current.GetHighscore(selectedLevel);
			
			StatsHighscorePointsValue.text = selectedLevelHighscoreTable[selectedLevelHighscoreTableIndex].Key;
			StatsHighscorePointsUnit.text = selectedLevelHighscoreTable[selectedLevelHighscoreTableIndex].Value;
			StatsHighscoreTimeValue.text = LevelControlBase.FormatTimeSpan(s.LevelBestTime, Localized.Get(ResItem.NoBestRunPrefix));
			StatsHighscoreTimeUnit.text = Localized.Get(ResItem.LongestSession);
			
			// When the bonus level is locked, the bonus field shows how many points are still
			// needed: the requirement minus the level's total points.
			var secretLevel = (Level)((int)selectedLevel + 6);
			if (PlayerProfile.Current.IsUnlocked(secretLevel))
			{
				StatsHighscoreBonusValue.text = selectedLevelBonusHighscoreTable[selectedLevelBonusHighscoreTableIndex].Key;
				StatsHighscoreBonusUnit.text = selectedLevelBonusHighscoreTable[selectedLevelBonusHighscoreTableIndex].Value;
			}
			else
			{
				StatsHighscoreBonusValue.text = (PlayerProfile.GetLevelPointsToUnlockBonusLevel(selectedLevel, PlayerProfile.Current.Mode) - s.LevelTotalPoints).ToString();
				StatsHighscoreBonusUnit.text = Localized.Get(ResItem.PointsToUnlock);
			}
		}
		else
		{
			Stats.gameObject.SetActiveRecursively(false);
			StatsLocked.gameObject.SetActiveRecursively(true);
			StatsLockedDemo.gameObject.SetActiveRecursively(false);
			
			// A locked level's requirements are taken from the previous level: total points, play
			// time, and that stage's name in upper case.
			StatsRequiredPoints.text = PlayerProfile.GetTotalPointsToUnlockNextLevel((Level)((int)selectedLevel - 1), PlayerProfile.Current.Mode).ToString();
			StatsRequiredUnit.text = Localized.Get(ResItem.UnlockTotalPoints);
			
			StatsRequiredTime.text = LevelControlBase.FormatTimeSpan((int)PlayerProfile.GetPlayTimeToUnlockNextLevel((Level)((int)selectedLevel - 1), PlayerProfile.Current.Mode));
			StatsRequiredStage.text = Localized.Get(ResItem.UnlockIn) + " " + ((Level)((int)selectedLevel - 1)).ToString().ToUpperInvariant();
			StatsDemoMessage.text = Localized.Get(ResItem.UnlockDemo);
		}
	}

	protected override void SceneFadeOut()
	{
		base.SceneFadeOut();
		
		// Clears scroll velocity, then empties every text label.
		smoothScroll = Vector2.zero;
		
		StatsHighscorePointsValue.text = string.Empty;
		StatsHighscorePointsUnit.text = string.Empty;
		StatsHighscoreTimeValue.text = string.Empty;
		StatsHighscoreTimeUnit.text = string.Empty;
		StatsHighscoreBonusValue.text = string.Empty;
		StatsHighscoreBonusUnit.text = string.Empty;
		
		StatsRequiredPoints.text = string.Empty;
		StatsRequiredUnit.text = string.Empty;
		StatsRequiredTime.text = string.Empty;
		StatsRequiredStage.text = string.Empty;
		
		StatsDemoMessage.text = string.Empty;
	}

	protected internal override bool SceneAction(string action, float deltatime)
	{
		
		switch (action)
		{
			case "UP":
				// The buttons only add velocity; Update turns it into motion and then snaps to a
				// page.
				smoothScroll.y -= ScrollButtonStep;
				break;
				
			case "DN":
				smoothScroll.y += ScrollButtonStep;
				break;
				
			case "GO":
				if (PlayerProfile.Current.IsUnlocked(selectedLevel))
				{
					SceneSwitch(selectedLevel, deltatime);
					return true;
				}
				break;
			
			case "BESTIARY":
				if (PlayerProfile.Current.IsUnlocked(selectedLevel))
				{
					// Stores the level and the return flag before switching, so the bestiary scene
					// can read them.
					PlayerProfile.Current.RecentLevel = selectedLevel;
					BestiaryMenuControl.CameFromPlayMenu = true;
					SceneSwitch("X_Menu_Bestiary", deltatime);
					return true;
				}
				break;
			
			case "BONUS":
				var bonuslevel = (Level)((int)selectedLevel + 6);
				if (PlayerProfile.Current.IsUnlocked(bonuslevel))
				{
					SceneSwitch(bonuslevel, deltatime);
					return true;
				}
				break;
				
			default:
				return base.SceneAction(action, deltatime);
		}
		// True only when a scene switch has started.
		return false;
	}

	protected override bool IsButtonEnabled(GUITexture btn, string lvl)
	{
		switch (lvl)
		{
			case "#up":
				// Up is enabled once past the first page. Down is enabled before the last page;
				// with 5 images and H = 480, that means below 1920.
				return scrollPos.y > H;
			
			case "#dn":
				return scrollPos.y < H * (LevelImages.Length - 1);
			
			case "#go":
			case "#bestiary":
				return PlayerProfile.Current.IsUnlocked(selectedLevel);
			
			case "#bonus":
				return PlayerProfile.Current.IsUnlocked(selectedLevel + 6);
				
			default:
				return base.IsButtonEnabled(btn, lvl);
		}
	}
}
