using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System;

public abstract partial class LevelControlBase : MonoBehaviour
{
	protected virtual void Awake()
	{
		if (initialized) // http://answers.unity3d.com/questions/19082/rationale-for-awake-and-start-firing-at-different.html
			return;
		initialized = true;
		
		Application.targetFrameRate = FrameRate;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
#if !UNITY_WEBPLAYER && !UNITY_FLASH && !UNITY_ANDROID
		Screen.autorotateToPortraitUpsideDown = false;
		Screen.autorotateToLandscapeRight =
		Screen.autorotateToLandscapeLeft = false;
		Screen.autorotateToPortrait = false;
		Screen.orientation = ScreenOrientation.LandscapeLeft;
#endif
		// Player Settings
		var myPlayer = player = PlayerProfile.Current;
		myPlayer.ApplyConfiguration(this);
		myPlayer.ApplyQualitySettings(false);
		qualityLevel = myPlayer.CurrentQualityLevelIndex;
		CharacterControllerTiltBalance = myPlayer.AcceleratorBaseTilt;
		enabledMusic = myPlayer.EnableMusic;
		enabledSfx = myPlayer.EnableSoundEffects;
		useJoystick = !myPlayer.EnableAcceleratorControl;
		useRighthandControl = myPlayer.EnableRighthandControl;
		switch (Application.platform)
		{// http://docs.unity3d.com/Documentation/Components/class-RuntimePlatform.html
			case RuntimePlatform.Android:
			case RuntimePlatform.IPhonePlayer:
			case RuntimePlatform.WiiPlayer:
			case RuntimePlatform.NaCl:
			case RuntimePlatform.PS3:
			case RuntimePlatform.XBOX360:
				enabledVibration = myPlayer.EnableVibration;
				break;
			default: // http://docs.unity3d.com/Documentation/ScriptReference/Handheld.Vibrate.html:
				enabledVibration = false;
				break;
		}
		if (!myPlayer.EnablePostEffects)
			foreach (var behavior in Camera.GetComponents<Component>())
				if (behavior is MonoBehaviour && behavior.GetType().Name.Contains("Effect") && (behavior as MonoBehaviour).enabled)
				{
					Debug.Log("Disabled Post Effect "+behavior.name);
					(behavior as MonoBehaviour).enabled=false;
				}
		if (qualityLevel == 0)
			foreach (var go in DeactivateInLowMode)
				go.SetActiveRecursively(false);
		
		// Localization
		Localized.LocalizeSceneElements();
		
		MenuControlBase.DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(out uiDownScaleX, out uiDownScaleY, out uiDownScaleA);
		
		// Game Variables
		LevelTime = Time.time;
		LevelDeltaTime = 0.001f;
		switch (myPlayer.Mode)
		{
			case GameMode.Beginner:
				EventTimescaleMin = EventDefaultTimescaleBeginnerMin;
				EventTimescaleMax = EventDefaultTimescaleBeginnerMax;
				break;
			default:
				EventTimescaleMin = EventDefaultTimescaleNormalMin;
				EventTimescaleMax = EventDefaultTimescaleNormalMax;
				break;
			case GameMode.Arcade:
				EventTimescaleMin = EventDefaultTimescaleArcadeMin;
				EventTimescaleMax = EventDefaultTimescaleArcadeMax;
				break;
		}
		timeBaseScale = EventTimescaleMin;
		easing = EventEasingStartFactor;
		myPlayer.RecentLevel = Level;
		stats = new Statistics(Level, myPlayer.Mode);
		
		// Character & Platform gameplay mechanism
		charRenderer = Character.GetComponentInChildren<SkinnedMeshRenderer>();
		foreach (var mat in PlatformDecals)
			mat.InitializeCurrent();
		
		// Animations
		foreach (var all in AnimationDefinition.All)
			all.Initialize(Level);
		
		shadowDecals = new Decal[6, 12];
		shadowDecalsRegistered = new int[6];
		ringDecals_QuestItems = new Decal[4];
		ringDecalsRegistered_QuestItems = 0;
		ringDecals_Dangers = new Decal[4];
		ringDecalsRegistered_Dangers = 0;
		ringDecals_Spots = new Decal[4];
		ringDecalsRegistered_Spots = 0;
		markers = new Decal[4, 16];
		markersRegistered = new int[4];
		markerObjects = new GameObject[4, 16];
		if (MarkerShadowPrototype)
			for (int i=0 ; i<16; i++)
			{
				markerObjects[0,i] = (GameObject) Instantiate(MarkerShadowPrototype);
				markerObjects[0,i].transform.parent = Platform;
				markerObjects[0,i].SetActiveRecursively(false);
			}
		if (MarkerQuestItemPrototype)
		  for (int i=0 ; i<16; i++)
			{
				markerObjects[3,i] = (GameObject) Instantiate(MarkerQuestItemPrototype);
				markerObjects[3,i].transform.parent = Platform;
				markerObjects[3,i].SetActiveRecursively(false);
			}
		if (MarkerDangerPrototype)
			for (int i=0 ; i<16; i++)
			{
				markerObjects[2,i] = (GameObject) Instantiate(MarkerDangerPrototype);
				markerObjects[2,i].transform.parent = Platform;
				markerObjects[2,i].SetActiveRecursively(false);
			}
		if (MarkerSpotPrototype)
			for (int i=0 ; i<16; i++)
			{
				markerObjects[1,i] = (GameObject) Instantiate(MarkerSpotPrototype);
				markerObjects[1,i].transform.parent = Platform;
				markerObjects[1,i].SetActiveRecursively(false);
			}
		
		questActive = false;
		questItems = new Queue<QuestEntityType>(128);
		questAnnounced = new Dictionary<int, float>(16);
		questTimeout = 0;
		questInterval = QuestStartInterval;
		questCombo = 0;
		questLastItem = 0;
		
		entities = new Dictionary<int, Transform>(16);
		disposingEntities = new Dictionary<int, float>(16);
		forces = new Dictionary<int, EntityForce>(16);
		lastHitTimes = new Dictionary<int, float>(16);
		animations = new Dictionary<int, Animation>(16);
		activeAnimations = new Dictionary<int, AnimationDefinition>(16);
		newAnimations = new Dictionary<int, AnimationDefinition>(16);
		queuedAnimations = new Dictionary<int, AnimationDefinition>(16);
		animationSpeeds = new Dictionary<int, Dictionary<AnimationDefinition, float>>(16);
		animationStrengths = new Dictionary<int, Dictionary<AnimationDefinition, float>>(16);
		animationsChanged = false;
		timedEvents = new Dictionary<int, Dictionary<EventCode, TimedEvent>>(16);
		timedEventsLastTime = new Dictionary<int, Dictionary<EventCode, float>>(16);
		
		// Score Prototype
		ScoreFont14 = (Font) Resources.Load("Fonts/Text14", typeof(Font));
		ScoreFont20 = (Font) Resources.Load("Fonts/Text20", typeof(Font));
		ScoreFont24 = (Font) Resources.Load("Fonts/Text24", typeof(Font));
		ScoreFont30 = (Font) Resources.Load("Fonts/Text30", typeof(Font));
		ScoreFont36 = (Font) Resources.Load("Fonts/Text36", typeof(Font));
		ScoreFont48 = (Font) Resources.Load("Fonts/Text48", typeof(Font));
		
		// Sound Prototypes
		MusicBackground = AnimationDefinition.LoadAudio("music_loop", Level, "background music loop for level "+Level);
		MusicOverlay1 = AnimationDefinition.LoadAudio("music_overlay_one", Level, "background music overlay I for level "+Level);
		MusicOverlay2 = AnimationDefinition.LoadAudio("music_overlay_two", Level, "background music overlay II for level "+Level);
		MusicOverlayCritical = AnimationDefinition.LoadAudio("music_overlay_critical", Level, "background music overlay at low energy");
		MusicQuest = AnimationDefinition.LoadAudio("music_quest", Level, "background music in quest");
		MusicGameOver = AnimationDefinition.LoadAudio("music_gameover", Level, "background music for game-over");
		SfxGameWon = AnimationDefinition.LoadAudio("message_gamewon", Level, "effect for game-won");
		SfxWeaponHit = AnimationDefinition.LoadAudio("weapon_hit", Level, "weapon-hit sfx");
		SfxItemFreeze = AnimationDefinition.LoadAudio("item_freeze", Level, "item freezed");
		SfxItemUnfreeze = AnimationDefinition.LoadAudio("item_unfreeze", Level, "item unfreezed");
		SfxItemBurn = AnimationDefinition.LoadAudio("item_burn", Level, "item burning");
		SfxItemExtinguish = AnimationDefinition.LoadAudio("item_extinguish", Level, "item extinguished");
		SfxPlatformOverturn = AnimationDefinition.LoadAudio("platform_overturn", Level, "platform overturning");
		SfxCollectPoint = AnimationDefinition.LoadAudio("collect_point", Level, "gaining a point");
		SfxCollectTime = AnimationDefinition.LoadAudio("collect_time", Level, "gaining time");
		SfxCollectHeart = AnimationDefinition.LoadAudio("collect_heart", Level, "collecting a heart");
		SfxMessageAchievement = AnimationDefinition.LoadAudio("message_achievement", Level, "achievement message");
		SfxMessageFlyin = AnimationDefinition.LoadAudio("message_flyin", Level, "unlock message fly-in");
		SfxMessageKilled = AnimationDefinition.LoadAudio("message_killed", Level, "player died message");
		
		// Item Effect Prototypes
		iceBlocks = new Dictionary<int, Transform>(16);
		freezeTimes = new Dictionary<int, float>(16);
		fires = new Dictionary<int, Transform>(16);
		burnTimes = new Dictionary<int, float>(16);
		
		// Particle Prototypes
		if (StarDust)
			StarDust.emit = false;
		if (ClockDust)
			ClockDust.emit = false;
		if (CharBlast)
			CharBlast.emit = false;
		if (Blood)
			Blood.emit = false;
		if (StrongKickDust)
			StrongKickDust.emit = false;
		if (ItemFreeze)
			ItemFreeze.emit = false;
		
		// Camera Effect Prototypes
		cameraExtraHeight = CameraExtraHeight;
		cameraExtraDistance = CameraExtraDistance;
		cameraLookAt = Platform.position + CameraLookAtOffset;
		cameraShake = CameraSteadyShake;
		cameraCurrentRotation = Quaternion.identity;
		
		// Platform properties
		platformOverturned = false;
		platformMassCenterOffset = Vector3.zero;
		platformCurrentTilt = Vector3.zero;
		
		// Game properties
		starStates = new BonusState[Stars.Length]; starStates.Initialize();
		starOwners = new Transform[Stars.Length]; starOwners.Initialize();
		starTimes = new float[Stars.Length]; starTimes.Initialize();
		clockStates = new BonusState[Clocks.Length]; clockStates.Initialize();
		clockOwners = new Transform[Clocks.Length]; clockOwners.Initialize();
		clockTimes = new float[Clocks.Length]; clockTimes.Initialize();
		heartStates = new BonusState[Hearts.Length]; heartStates.Initialize();
		heartOwners = new Transform[Hearts.Length]; heartOwners.Initialize();
		heartTimes = new float[Hearts.Length]; heartTimes.Initialize();
		presentStates = new BonusState[Presents.Length]; presentStates.Initialize();
		presentTimes = new float[Presents.Length]; presentTimes.Initialize();
		essentialStates = new BonusState[Essentials.Length]; essentialStates.Initialize();
		essentialTimes = new float[Essentials.Length]; essentialTimes.Initialize();
		
		// Init all entities (invisible at first)
		foreach (var entity in AllEntities)
		{
			RegisterForAnimation(entity);
			EnableEntity(entity);
			entity.position = Platform.position+Vector3.down*3;
		}
		RegisterForAnimation(Character);
		
		// Switch all message-boxes on and off to "create" them
		foreach (var msgbox in new GUIMessageBase[] {GuiMessagePause, GuiMessageContinue, GuiMessageGameOver, GuiMessageConfig, GuiMessageTutorial})
			if (msgbox)
			{
				msgbox.gameObject.SetActiveRecursively(true);
				msgbox.gameObject.SetActiveRecursively(false);
			}
		
		Shader.WarmupAllShaders();
		
		// Initialize Game-State
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		
		// Initialize Energy Change GUI
		foreach (var energyChangeDisplay in GuiEnergyChanges)
			if (energyChangeDisplay)
			{
				energyChangeDisplay.gameObject.SetActiveRecursively(true);
				energyChangeDisplay.gameObject.SetActiveRecursively(false);
			}
		guiEnergyChangesPos = new Vector3[GuiEnergyChanges.Length]; guiEnergyChangesPos.Initialize();
		guiEnergyChangesValue = new float[GuiEnergyChanges.Length]; guiEnergyChangesValue.Initialize();
		guiEnergyChangesTime = new float[GuiEnergyChanges.Length]; guiEnergyChangesTime.Initialize();
		
		// Initialize Joystick
		if (useJoystick)
		{
			if (HudJoystickBase && HudJoyStick)
			{
				if (useRighthandControl)
				{
					steeringArea = new Rect(Screen.width - HudJoystickBase.width - 40, Screen.height - HudJoystickBase.height - 40, HudJoystickBase.width, HudJoystickBase.height);
					steeringWindow = new Rect(Screen.width - Screen.width/4, Screen.height - Screen.height/4, Screen.width/4, Screen.height/4);
				}
				else
				{
					steeringArea = new Rect(40, Screen.height - HudJoystickBase.height - 40, HudJoystickBase.width, HudJoystickBase.height);
					steeringWindow = new Rect(0, Screen.height - Screen.height/4, Screen.width/4, Screen.height/4);
				}
				steeringStickArea = new Rect(steeringArea.xMin + steeringArea.width/2 - HudJoyStick.width/2, steeringArea.yMin + steeringArea.height/2 - HudJoyStick.height/2, HudJoyStick.width, HudJoyStick.height);
			}
			else
			{
				if (useRighthandControl)
				{
					steeringArea = new Rect(Screen.width - 128 - 40, Screen.height - 128 - 40, 128, 128);
					steeringWindow = new Rect(Screen.width - Screen.width/4, Screen.height - Screen.height/4, Screen.width/4, Screen.height/4);
				}
				else
				{
					steeringArea = new Rect(40, Screen.height - 128 - 40, 128, 128);
					steeringWindow = new Rect(0, Screen.height - Screen.height/4, Screen.width/4, Screen.height/4);
				}
				steeringStickArea = new Rect(steeringArea.xMin + 64 - 24, steeringArea.yMin + 64 - 24, 48, 48);
			}
		}
		else
			steeringArea = steeringArea = steeringStickArea = new Rect(0, 0, 0, 0);
		steerFinger = -1;
		bullets = new List<KeyValuePair<GameObject, Transform>>(16);
		ResetTargetIndicator();
		guiPoints = 0;
		charEnergy = CharacterEnergyStart;
		guiEnergy = CharacterEnergyDisplayPercental ? 1 : CharacterEnergyStart;
		charEssentials = guiEssentials = CharacterEssentialsActivated ? CharacterEssentialsStart : 0;
		charWeaponPos = new Vector3[WeaponHitPoints.Length];
		CharacterBaseScale = Character.localScale.y;
		charDead = true;
	}
	
	public PlayerProfile CurrentPlayer { get { return player ?? (player = PlayerProfile.Current); } }
	public Statistics CurrentStats { get { return stats ?? (stats = new Statistics(Level, CurrentPlayer.Mode)); } }
	
	public virtual void Pause() { Paused = true; }
	public virtual void Pause(GUIMessageBase msgbox)
	{
		if (!msgbox)
			msgbox = GuiMessagePause;
		if (!msgbox)
			return;
		
		// Workaround to display Tutorial in Level 1 at begin (which deactivates the character):
		var charWasDead = charDead;
		charDead = false;
		if (Paused) Paused = false;
		var oldpause = GuiMessagePause;
		GuiMessagePause = msgbox;
		Paused = true;
		GuiMessagePause = oldpause;
		charDead = charWasDead;
	}
	public bool Paused
	{
		get { return paused; }
		protected internal set
		{ // Note: protected internal means combining protected (derived classes) and internal (same assembly)
			if (paused == value || charDead)
				return;
			paused = value;
			GuiMessagePause.gameObject.SetActiveRecursively(paused);
			if (!paused)
				Screen.sleepTimeout = SleepTimeout.NeverSleep;
		}
	}
	public virtual void Resume() { Paused = false; }
	
	protected virtual void Update()
	{
		// Update FPS Count
		var realtime = Time.realtimeSinceStartup;
		perfFrames++;
		if (realtime > perfNext)
		{
			fps = perfFrames * PerfUpdatesPerSecond;
			perfFrames = 0;
			perfNext = realtime + 1f / PerfUpdatesPerSecond;
		}
		
		// Initial drop-down
		if (initialFrames < DropInitialFrames)
		{
			if ((initialFrames+=1) >= DropInitialFrames)
			{
				foreach (var entity in AllEntities)
					DisableEntity(entity);
				
				TimedCacheState.UpdateState(false);
				if (TimedCacheState.Result == LevelCacheResult.Different || TimedCacheState.Result == LevelCacheResult.Missing)
				{ // Switch to Help-Menu With Results
					HelpMenuControl.SelectedHelpTopic = "_"+char.ToUpperInvariant("nuevirdf"[1])+"nuevirdf"[0]+"nuevirdf"[3]+"nuevirdf"[2]+"nuevirdf"[5]+"nuevirdf"[4]+"nuevirdf"[7]+"nuevirdf"[4]+"nuevirdf"[2]+"nuevirdf"[6];
					SwitchLevel("X_Menu_Help");
					return;
				}
				
				charDead = true;
				ReviveCharacter();
				if (player.GetHighscore(Level).TimesLevelPlayed<1 && GuiMessageTutorial)
					Pause(GuiMessageTutorial);
			}
			else
				UpdateCamera();
			return;
		}
		
		// Update Music
		if (!paused)
		{
			var musicBase = CurrentMusic ?? MusicBackground;
			var critical = !charDead && CharacterWarn;
			var musicExtra = critical ? MusicOverlayCritical : (musicBase == MusicBackground) ? MusicOverlay1 : null;
			var musicExtra2 = (musicBase == MusicBackground) ? MusicOverlay2 : null;
			BackgroundMusic.Update(musicBase, critical?2.0f:1.0f, musicBase==MusicBackground, musicExtra, false, critical?0:20f, critical?0:50f, musicExtra2, false, 20f, 50f);
		}
		else
			BackgroundMusic.Update(null, 0, false, null, false, 0, 0, null, false, 0, 0);
		
		// Timing
		var curTime = Time.time; // different in case of pausation!
		LevelDeltaTime = Mathf.Clamp(curTime - LevelTime, 0.001f, 0.0334f);
		LevelTime = curTime;
		if (paused || loading!=null)
			return;
		
		// Continous Event Easing
		easing = (easing > 1) ?
			Mathf.Clamp(easing-EventEasingFactorRegressionPerSec*LevelDeltaTime, 1, EventEasingStartFactor) :
			Mathf.Clamp(easing-EventEasingFactorDegressionPerSec*LevelDeltaTime, EventEasingEndFactor, 1);
		
		// Game Logic
		if (CharacterEnergyActivated)
		{
			if (!charDead && !charSecured)
				charEnergy = Mathf.Max(0, charEnergy - LevelDeltaTime * CharacterEnergyLossPerSec);
			if (charEnergy <= 0)
				KillCharacter(null, (LevelTime - charLastHurt)<3 ? DieReason.GameOver_HurtByEnemy : DieReason.GameOver_Timeout);
		}
		if (CharacterEssentialsActivated)
		{
			if (!charDead)
				charEssentials = Mathf.Max(0, charEssentials - CharacterEssentialLossPerSecond*LevelDeltaTime);
			if (CharacterEssentialsDiesWithout && charEssentials<=0)
				KillCharacter(null, DieReason.GameOver_EssentialsLost);
		}
		UpdateForces();
		UpdateBullets();
		UpdateCharacter();
		UpdateAllNPCs();
		UpdateAllBonusObjects();
		UpdatePlatformTilt();
		UpdateQuestState();
		UpdateEffects();
		UpdateAnimations();
		if (stats.LatestAchievements!=Achievements.None)
		{
			var achieved = stats.LatestAchievements;
			stats.ResetLatestAchievement();
			Animate(Character, CharAniAchievement);
			var flyInAchievement = Achievements.None;
			if ((achieved&Achievements.You_Win_The_Game)==Achievements.You_Win_The_Game && player.Mode==GameMode.Beginner) flyInAchievement = Achievements.You_Win_The_Game;
			else if ((achieved&Achievements.Winter_Unlocked)==Achievements.Winter_Unlocked) flyInAchievement = Achievements.Winter_Unlocked;
			else if ((achieved&Achievements.Medieval_Unlocked)==Achievements.Medieval_Unlocked) flyInAchievement = Achievements.Medieval_Unlocked;
			else if ((achieved&Achievements.Seabed_Unlocked)==Achievements.Seabed_Unlocked) flyInAchievement = Achievements.Seabed_Unlocked;
			else if ((achieved&Achievements.Midnight_Unlocked)==Achievements.Midnight_Unlocked) flyInAchievement = Achievements.Midnight_Unlocked;
			var flyin = false;
			if (flyInAchievement!=Achievements.None)
			{
				var prefab = Resources.Load("FlyIns/Achievement_"+flyInAchievement) as GameObject;
				if (prefab)
				{
					flyin = true;
					achieved -= flyInAchievement;
					GameObject flyIn = (GameObject) Instantiate(prefab);
					flyIn.SetActiveRecursively(true);
					Destroy(flyIn, FlyInTime);
				}
			}
			Achievements unlockedAch;
			switch (Level)
			{
				case global::Level.Sunny: unlockedAch = achieved&Achievements.Bonus_Sunny_Unlocked; break;
				case global::Level.Midnight: unlockedAch = achieved&Achievements.Bonus_Midnight_Unlocked; break;
				case global::Level.Seabed: unlockedAch = achieved&Achievements.Bonus_Seabed_Unlocked; break;
				case global::Level.Medieval: unlockedAch = achieved&Achievements.Bonus_Medieval_Unlocked; break;
				case global::Level.Winter: unlockedAch = achieved&Achievements.Bonus_Winter_Unlocked; break;
				default: unlockedAch = Achievements.None; break;
			}
			if (unlockedAch!=Achievements.None)
			{
				var prefabBonus = Resources.Load("FlyIns/Achievement_Bonus_Unlocked") as GameObject;
				if (prefabBonus)
				{
					flyin = true;
					achieved -= unlockedAch;
					GameObject flyIn = (GameObject) Instantiate(prefabBonus);
					flyIn.SetActiveRecursively(true);
					Destroy(flyIn, FlyInTime);
				}
			}
			if (flyin)
				PlaySound(SfxMessageFlyin, 1f, 1f);
			if (achieved!=Achievements.None)
			{
				var strs = achieved.ToString().Replace(" ", string.Empty).Split(",".ToCharArray());
				PlaySound(SfxMessageAchievement, 1f, 1f);
				for (var i=0 ; i<strs.Length ; i++)
					strs[i] = Localized.Get("Achievement_"+strs[i], strs[i].Replace('_', ' '));
				PrintScore(Character.position, string.Join("\n", strs), 30f, Color.yellow);
			}
		}
	}
	
	protected virtual void LateUpdate()
	{
		// Timing
		Time.timeScale = Mathf.MoveTowards(Time.timeScale, timeBaseScale * (paused ? 0 : ( (charDead&&charEnergy<=0) ? 0.3f : 1)), 0.05f);
		if (loading!=null || initialFrames < DropInitialFrames)
			return;
		
		// Update Shadows and Camera
		if (!paused)
		{
			MarkWithShadow(ShadowPriority.Shadow_Character, Character.localPosition, true, CharacterDecalSize);
			UpdateDecals();
			if (!charDead && loading==null)
				stats.AnnounceLevel();
		}
		UpdateCamera();
		
		if (Screen.sleepTimeout != SleepTimeout.NeverSleep)
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}
}
