/*
 * Runs a menu scene whose buttons are GUITextures, driven by touch, mouse and a few keys. Awake
 * sets up profile-specific labels, background and icon, and records each button's resting inset
 * and color. Each OnGUI pass either reads input and animates the buttons through Bubble, or
 * handles a pending click through SceneSwitch, which runs a "#" action, opens a URL or loads a
 * level before the scene fades out. Enabled instances sit in the static ActivePopupChain, and only
 * the last entry handles input and releases the screen sleep lock, so a menu enabled on top takes
 * control. Background drift, audio clips and UI downscale results live in static fields shared by
 * all menus.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public abstract class MenuControlBase : MonoBehaviour {
	
	/// <summary>
	/// Bubble lerps a hovered, enabled button toward this tint; its alpha of 0.5 matches the
	/// resting alpha Awake gives every button.
	/// </summary>
	public Color ButtonHoverColor = new Color(0.5019608f, 0.43137255f, 0.13725491f, 0.5f);
	/// <summary>
	/// A pushed button's inset sinks by this many pixels on each axis, and GetButtonHovered shifts
	/// its probe point by the same amount for that button.
	/// </summary>
	protected int ButtonPressDepth = 5;
	public Color OverlayColor = new Color(0.019607844f, 0.03529412f, 0.039215688f, 1);

	public GUITexture[] Buttons;
	/// <summary>
	/// Parallel to Buttons, so entry i is the target of Buttons[i]; SceneSwitch treats a null or
	/// empty entry as the current level and any text containing ":" as a URL.
	/// </summary>
	public string[] LevelSwitchTos;					// you can use "#" to indicate some hard-coded menu action like "#QUIT" which will terminate the application or "#PROFILE" which will pop up the profile switch dialog, or also you may specify a hyperlink to an URL like "http://www.google.com"
	/// <summary>
	/// Parallel to Buttons but may be shorter; a missing entry counts as false when a click is
	/// handled.
	/// </summary>
	public bool[] LevelSwitchTosUseLoader;
	public GUITexture BackButton;
	public GUITexture MenuButton;
	/// <summary>
	/// FadeIn alpha climbs toward 0.5 and FadeOut alpha falls to 0 once quitting; ManualFade
	/// entries are left out of the automatic fading and of Bubble's color changes, and NoPress
	/// buttons never sink when pushed.
	/// </summary>
	public GUITexture[] FadeIn, FadeOut, ManualFade, NoPress;

	public GUIMessageBase Tutorial;
	/// <summary>
	/// The tutorial shows once, when the profile flags lack any bit of this mask, and those bits
	/// are then set.
	/// </summary>
	public GameFlags TutorialCondition;
	public float BackgroundMusicVolume;
	public Texture2D Overlay;
	public Transform Background;

	public abstract bool IsStandaloneScene { get; }

    public GUITexture ButtonSwitchProfile;
    public Texture2D ProfileNormalImage, ProfileNormalBackground, ProfileArcadeImage, ProfileArcadeBackground, ProfileBeginnerImage, ProfileBeginnerBackground;
    public GUIMessageSwitchProfile PopupSwitchProfile;
    public GUIText TotalPoints;
    public GUIText ActiveProfile;

	/// <summary>
	/// Set by the first Awake so that the call from OnEnable, or a second Awake, returns at once.
	/// </summary>
	protected bool initialized;
	protected float realtimeLastInput;
    /// <summary>
    /// While this dialog is active, OnGUI does nothing and Update keeps the screen from sleeping.
    /// </summary>
    protected internal GUIMessageBase modalDialog;

	/// <summary>
	/// These three arrays run parallel to Buttons and are filled in Awake, so Buttons must not
	/// change length afterwards.
	/// </summary>
	private float[] btnTime;
	private Rect[] btnOrigInset;
	private Color[] btnOrigColor;
	/// <summary>
	/// Click state: a press stores btnLastPushed, a release over the same button moves it to
	/// btnLastClicked, and btnNextClick holds a follow-up click queued through ClickButton.
	/// </summary>
	private GUITexture btnLastHovered, btnLastPushed, btnLastClicked, btnNextClick;
	private float timeLastClicked;
	/// <summary>
	/// Once set, this instance starts no further asynchronous load.
	/// </summary>
	private AsyncOperation loading;
	private float loadingTimeStarted;
	protected internal bool quit;
	private Vector3 lastMousePos;
	private float lastTouch;
	private bool backButtonPressed;
	private bool menuButtonPressed;

    private Material bgMat;
    private Vector2 bgScale;
    private const float TurbulenceTargetRadiusX = 10.0f;
    private const float TurbulenceTargetRadiusY = 1.0f;
    private const float TurbulenceMaxSpeedPerSec = 0.2f;
    private const float TurbulenceTravelTime = 6.0f;
    /// <summary>
    /// At the 0.2 units per second speed cap, the texture offset moves at most 0.2 × 0.01 = 0.002
    /// per fixed step.
    /// </summary>
    private const float TurbulenceVelocityDisplayFactor = 1.0f / (TurbulenceTargetRadiusX * 10);     // the target radius is the offset size when the _MainTex will wrap, so we reduce it a bit here, especially for the X axis which is the dominant
    private const float TutorialWaitTimeInSec = 0.5f;
    private static float turbulenceNextTarget;
    /// <summary>
    /// Static, so every menu instance shows the same drift and it carries on across scene loads.
    /// </summary>
    private static Vector3 turbulenceTarget, turbulenceLocation, turbulenceVelocity;

    /// <summary>
    /// Used like a stack: OnEnable appends and OnDisable or OnDestroy removes, so the last entry is
    /// the topmost menu and the first entry is the one allowed to apply global screen settings.
    /// </summary>
    protected static readonly List<MenuControlBase> ActivePopupChain = new List<MenuControlBase>(2);

	/// <summary>
	/// Loaded once in Awake and then shared by every menu.
	/// </summary>
	protected static AudioClip[] SfxButtonHover, SfxButtonDown, SfxButtonUp, SfxButtonClick, SfxButtonEngage, MusicBackground;
	/// <summary>
	/// Instance IDs of elements already downscaled, so repeated calls, whether scoped or
	/// scene-wide, never shrink the same element twice.
	/// </summary>
	protected static Dictionary<int, bool> uiScaled = new Dictionary<int, bool>(32);
	/// <summary>
	/// These hold the last computed factors; 1 means no downscaling.
	/// </summary>
	protected static float uiDownScaleX = 1f;
	protected static float uiDownScaleY = 1f;
	protected static float uiDownScaleA = 1f;

	protected virtual void Awake() {
		if (initialized)
			return;
		else
			initialized = true;
        PlayerProfile.Current.ApplyQualitySettings();
        // Any mode other than Arcade or Beginner gets the Normal labels, background and icon.
        switch (PlayerProfile.Current.Mode) {
            case GameMode.Arcade:
                // Without an ActiveProfile label, the short profile name is added to the points
                // total in brackets so the mode still shows.
                if (TotalPoints) TotalPoints.text = PlayerProfile.Current.Coins.ToString() + Localized.Get(ResItem.MenuPointsTotal) + (ActiveProfile ? "" : " (" + Localized.Get(ResItem.ProfileArcadeShort) + ")");
                if (ActiveProfile) ActiveProfile.text = Localized.Get(ResItem.ProfileArcade);
                // Reading renderer.material gives this renderer its own material copy; bgScale
                // keeps the authored tiling for Update to rescale.
                if (Background) { bgMat = Background.renderer.material; bgMat.mainTexture = ProfileArcadeBackground; bgScale = bgMat.mainTextureScale; }
                if (ButtonSwitchProfile) ButtonSwitchProfile.texture = ProfileArcadeImage; break;
            case GameMode.Beginner:
                if (TotalPoints) TotalPoints.text = PlayerProfile.Current.Coins.ToString() + Localized.Get(ResItem.MenuPointsTotal) + (ActiveProfile ? "" : " (" + Localized.Get(ResItem.ProfileBeginnerShort) + ")");
                if (ActiveProfile) ActiveProfile.text = Localized.Get(ResItem.ProfileBeginner);
                if (Background) { bgMat = Background.renderer.material; bgMat.mainTexture = ProfileBeginnerBackground; bgScale = bgMat.mainTextureScale; }
                if (ButtonSwitchProfile) ButtonSwitchProfile.texture = ProfileBeginnerImage; break;
            default:
                if (TotalPoints) TotalPoints.text = PlayerProfile.Current.Coins.ToString() + Localized.Get(ResItem.MenuPointsTotal) + (ActiveProfile ? "" : " (" + Localized.Get(ResItem.ProfileNormalShort) + ")");
                if (ActiveProfile) ActiveProfile.text = Localized.Get(ResItem.ProfileNormal);
                if (Background) { bgMat = Background.renderer.material; bgMat.mainTexture = ProfileNormalBackground; bgScale = bgMat.mainTextureScale; }
                if (ButtonSwitchProfile) ButtonSwitchProfile.texture = ProfileNormalImage; break;
        }
        // Only the first menu in the chain, or the first menu of all, sets frame rate, orientation
        // and time scale, so a standalone menu enabled on top does not reset them.
        if (IsStandaloneScene && (ActivePopupChain.Count == 0 || ActivePopupChain[0] == this)) {
			Application.targetFrameRate = LevelControlBase.FrameRate;
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
			Screen.autorotateToPortraitUpsideDown =
			Screen.autorotateToPortrait =
			Screen.autorotateToLandscapeRight =
			Screen.autorotateToLandscapeLeft = false;
			Screen.orientation = ScreenOrientation.LandscapeLeft;
			Time.timeScale = 1.0f;
		}
		if (IsStandaloneScene) {
			// Turning each popup on and then off lets its components run their setup now while it
			// stays hidden until it is opened.
			foreach (var recurse in new GUIMessageBase[] { Tutorial, PopupSwitchProfile })
				if (recurse) {
					recurse.gameObject.SetActiveRecursively(true);
					recurse.gameObject.SetActiveRecursively(false);
				}
			Shader.WarmupAllShaders();
			Localized.LocalizeSceneElements();
			DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(out uiDownScaleX, out uiDownScaleY, out uiDownScaleA);
			LevelControlBase.TimedCacheState.UpdateState(false);
		}
		// Each button's resting alpha is forced to 0.5, the value Bubble returns enabled buttons
		// to.
		var numButtons = Buttons.Length;
		btnTime = new float[numButtons];
		btnOrigInset = new Rect[numButtons];
		btnOrigColor = new Color[numButtons];
		for (var i = 0; i < numButtons; i++) {
			btnTime[i] = 0;
			btnOrigInset[i] = Buttons[i].pixelInset;
			btnOrigColor[i] = Buttons[i].color;
			btnOrigColor[i].a = 0.5f;
		}
        // Each clip set loads only while its static field is still null, so later menus reuse it.
        if (SfxButtonHover == null)
            SfxButtonHover = LevelControlBase.AnimationDefinition.LoadAudio("Menu/button_hover", Level.MainMenu, "menu gui button event hover");
        if (SfxButtonDown == null)
            SfxButtonDown = LevelControlBase.AnimationDefinition.LoadAudio("Menu/button_down", Level.MainMenu, "menu gui button event down");
        if (SfxButtonUp == null)
            SfxButtonUp = LevelControlBase.AnimationDefinition.LoadAudio("Menu/button_up", Level.MainMenu, "menu gui button event up");
        if (SfxButtonClick == null)
            SfxButtonClick = LevelControlBase.AnimationDefinition.LoadAudio("Menu/button_click", Level.MainMenu, "menu gui button event click");
        if (SfxButtonEngage == null)
            SfxButtonEngage = LevelControlBase.AnimationDefinition.LoadAudio("Menu/button_engage", Level.MainMenu, "menu gui button event engage");
        if (MusicBackground == null)
            MusicBackground = LevelControlBase.AnimationDefinition.LoadAudio("Menu/music_loop", Level.MainMenu, "menu background music");
	}

	protected virtual void OnEnable() {
		ResetSleepTimeout();
		if (!initialized)
			Awake();
		// Appending makes this menu the topmost one; the click state is cleared so that a
		// re-enabled menu does not replay an old click.
		ActivePopupChain.Add(this);
		Time.timeScale = 1.0f;
		btnLastPushed = btnLastClicked = null;
		timeLastClicked = 0;
		quit = false;
		SceneFadeInStart();
	}

	protected virtual void OnDisable() {
		ResetSleepTimeout();
		// List.Remove has no effect on a menu that is not in the list, so being removed by both
		// OnDisable and OnDestroy does no harm.
		ActivePopupChain.Remove(this);
	}

	protected virtual void OnDestroy() {
		ResetSleepTimeout();
		ActivePopupChain.Remove(this);
	}

	public virtual int SleepTimeoutInSeconds {
		get { return 30; }
	}

	/// <summary>
	/// Any input restarts the idle countdown and holds the screen awake.
	/// </summary>
	protected void ResetSleepTimeout() {
		realtimeLastInput = Time.realtimeSinceStartup;
		if (Screen.sleepTimeout != SleepTimeout.NeverSleep)
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}

	protected virtual void Update() {
		// After SleepTimeoutInSeconds without input (for example, last input at 100 s and now
		// 130.1 s with the default of 30), the system sleep setting comes back, but only when no
		// modal dialog is showing and this menu is topmost.
		if (Time.realtimeSinceStartup - realtimeLastInput > SleepTimeoutInSeconds && Screen.sleepTimeout == SleepTimeout.NeverSleep)
			if (!modalDialog || !modalDialog.gameObject.active)
				if (ActivePopupChain.Count == 0 || ActivePopupChain[ActivePopupChain.Count - 1] == this)
					Screen.sleepTimeout = SleepTimeout.SystemSetting;
		// Half a second after level load, the tutorial opens as a modal dialog; the flag is set
		// and the field cleared at once so it opens only once.
		if (Tutorial && Time.timeSinceLevelLoad > TutorialWaitTimeInSec && (PlayerProfile.Current.Flags & TutorialCondition) != TutorialCondition) {
			modalDialog = Tutorial;
			Tutorial.gameObject.SetActiveRecursively(true);
			PlayerProfile.Current.SetFlag(TutorialCondition, true);
			Tutorial = null;
		}
		// The music is no longer refreshed once the menu is quitting.
		if (BackgroundMusicVolume > 0 && !quit)
			BackgroundMusic.Update(MusicBackground, BackgroundMusicVolume, false);
        if (bgMat)
        {
            // Tiling scales with screen height against 480 pixels; at 720 pixels tall the tiling
            // is 1.5 times bgScale.
            var fixRatio = Screen.height / 480f;
            bgMat.mainTextureScale = bgScale * fixRatio;
        }
    }

    protected virtual void FixedUpdate()
    {
        // The background scrolls by the damped velocity rather than by the position, so the
        // texture keeps drifting while the position wanders between targets.
        if (bgMat)
        {
            // advance turbulence clock
            if ((turbulenceTarget - turbulenceLocation).magnitude < 1) {
                // When within 1 unit of the target, a new target is picked at a random direction
                // on an ellipse with radii 10 by 1.
                var rand = UnityEngine.Random.insideUnitCircle.normalized;
                turbulenceTarget = new Vector3(rand.x * TurbulenceTargetRadiusX, rand.y * TurbulenceTargetRadiusY, 0);
            }
            // Moves toward the target over about 6 seconds, capped at 0.2 units per second, and
            // writes the current velocity back into turbulenceVelocity.
            turbulenceLocation = Vector3.SmoothDamp(turbulenceLocation, turbulenceTarget, ref turbulenceVelocity, TurbulenceTravelTime, TurbulenceMaxSpeedPerSec);
            bgMat.mainTextureOffset += new Vector2(turbulenceVelocity.x * TurbulenceVelocityDisplayFactor, turbulenceVelocity.y * TurbulenceVelocityDisplayFactor);
            // The shader's _AniTime gets real time, which does not depend on Time.timeScale.
            bgMat.SetFloat("_AniTime", Time.realtimeSinceStartup);
        }
    }

	protected virtual void OnGUI() {
		// Input and drawing happen only after setup, while no modal dialog is visible, and only in
		// the topmost menu.
		if (!initialized || (modalDialog && modalDialog.gameObject.active))
			return;
		if (ActivePopupChain.Count > 0 && ActivePopupChain[ActivePopupChain.Count - 1] != this)
			return;
		if (Overlay) {
			var color = GUI.color;
			GUI.color = OverlayColor;
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Overlay, ScaleMode.StretchToFill, true);
			GUI.color = color;
		}
		if (Buttons.Length > 0) {
			// Two phases: with no pending click, input is read and the buttons animate; once a
			// click is pending, later passes handle it through SceneSwitch until it finishes or is
			// cleared.
			if (btnLastClicked == null) {
				if (quit)
					SceneFadeOut();
				else {
					Vector3 touchPos;
					var down = false;
					var touch = false;
					var up = false;
					// The first touch wins over the mouse; the mouse only counts as activity when
					// it moves or a button changes state, so a still cursor lets the sleep
					// countdown run.
					if (Input.touchCount > 0) {
						var touched = Input.GetTouch(0);
						touchPos = touched.position;
						down = touched.phase == TouchPhase.Began;
						touch = true;
						up = touched.phase == TouchPhase.Ended;
						lastTouch = Time.time;
						ResetSleepTimeout();
					} else {
						touchPos = Input.mousePosition;
						down = Input.GetMouseButtonDown(0);
						touch = Input.GetMouseButton(0);
						up = Input.GetMouseButtonUp(0);
						if (touch || down || up || touchPos != lastMousePos) {
							lastTouch = Time.time;
							lastMousePos = touchPos;
							ResetSleepTimeout();
						}
					}
					// Hover is only worked out within 1 second of the last activity; if a finger
					// lifted 1.2 s ago, nothing is hovered and the hover state clears.
					var hovered = Time.time - lastTouch < 1.0f ? GetButtonHovered(touchPos) : null;
					if (hovered && btnLastHovered != hovered)
						PlaySound(SfxButtonHover);
					else if (!hovered && btnLastHovered)
						PlaySound(SfxButtonUp);
					btnLastHovered = hovered;

					// A click needs the press and the release over the same button; a release
					// anywhere else plays the up sound and cancels.
					if (down) {
						btnLastPushed = hovered;
						ResetSleepTimeout();
						PlaySound(SfxButtonDown);
					} else if (up) {
						if (btnLastPushed == hovered) {
							btnLastClicked = btnLastPushed;
							timeLastClicked = Time.time;
						} else
							PlaySound(SfxButtonUp);
						btnLastPushed = null;
					} else {
						if (!touch)
							btnLastPushed = null;
						// Escape or Return clicks BackButton, and the Menu key clicks MenuButton,
						// on release after a press; the click time is set 0.5 s back so
						// SceneSwitch's 0.3 s delay has already passed.
						if (BackButton) {
							if (backButtonPressed) {
								if (Input.GetKeyUp(KeyCode.Escape) || Input.GetKeyUp(KeyCode.Return)) {
									btnLastClicked = BackButton;
									timeLastClicked = Time.time - 0.5f;
									backButtonPressed = false;
								}
							} else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))
								backButtonPressed = true;
						}
						if (MenuButton) {
							if (menuButtonPressed) {
								if (Input.GetKeyUp(KeyCode.Menu)) {
									btnLastClicked = MenuButton;
									timeLastClicked = Time.time - 0.5f;
									menuButtonPressed = false;
								}
							} else if (Input.GetKeyDown(KeyCode.Menu))
								menuButtonPressed = true;
						}
					}
					var numButtons = Buttons.Length;
					for (var i = 0; i < numButtons; i++) {
						var btn = Buttons[i];
						var lvl = LevelSwitchTos[Array.IndexOf(Buttons, btn)];
						// NoPress buttons get a depth of 0, so they never sink.
						var depth = (Array.IndexOf(NoPress, btn) == -1) ? ButtonPressDepth : 0;
						Bubble(btn, IsButtonEnabled(btn, lvl), (btn == hovered), (btn == btnLastPushed),
							ButtonHoverColor, depth, btnOrigInset[i], btnOrigColor[i], ref btnTime[i]);
					}
				}
			} else {
				// The clicked button must be in Buttons; its index picks the target and the loader
				// flag.
				var lastBtn = Array.IndexOf(Buttons, btnLastClicked);
				var lastLvl = LevelSwitchTos[lastBtn];
				// This grows on each pass, and SceneSwitch loads only after 0.3 s; a click at t =
				// 5.0 starts loading on the first pass after t = 5.3.
				var currentDeltaTime = Time.time - timeLastClicked;
				// Cleared before each SceneSwitch so that ClickButton, called during that switch,
				// can queue a follow-up click.
				btnNextClick = null;
				// True means the scene is being left: the engage sound plays once, then quit and
				// fade-out repeat on each pass; false means the click was handled here, as with a
				// URL, a popup or an unknown action.
				if (SceneSwitch(lastLvl, currentDeltaTime, LevelSwitchTosUseLoader.Length > lastBtn ? LevelSwitchTosUseLoader[lastBtn] : false)) {
                    if (!quit)
						PlaySound(SfxButtonEngage);
					quit = true;
					SceneFadeOut();
				} else {
					PlaySound(SfxButtonClick);
					quit = false;
					// A queued click is set 0.5 s back, so the next pass carries it out without
					// the usual delay.
					if (btnNextClick) {
						btnLastClicked = btnNextClick;
						btnLastPushed = null;
						timeLastClicked = Time.time - 0.5f;
					} else
						btnLastClicked = null;
				}
			}
		}
		if (!quit)
			SceneFadeIn();
		// The progress bar shows only if loading has taken more than 3 seconds.
		if (loading != null && !loading.isDone && Time.time - loadingTimeStarted > 3.0f)
			GUI.HorizontalScrollbar(new Rect(Screen.width / 2f - Screen.width / 4f, Screen.height / 2f - 10, Screen.width / 2f, 20), 0, loading.progress, 0, 1);
	}

	/// <summary>
	/// Hook for subclasses: a disabled button is skipped when finding the hovered button, and
	/// Bubble fades it to DisabledOpacity.
	/// </summary>
	protected virtual bool IsButtonEnabled(GUITexture btn, string lvl) { return true; }

    /// <summary>
    /// Overload taking the level enum: nothing happens until 0.3 s after the click, and a second
    /// request is ignored while an asynchronous load is running.
    /// </summary>
    protected internal void SceneSwitch(Level lvl, float currentDeltaTime, bool useLoader = false) {
		if (currentDeltaTime > 0.3f) {
			if (useLoader)
				LoaderControl.LoadLevel((int)lvl);
			else if (loading == null) {
				loadingTimeStarted = Time.time;
				Application.backgroundLoadingPriority = ThreadPriority.Normal;
				loading = Application.LoadLevelAsync((int)lvl);
			}
		}
	}

    /// <summary>
    /// Cases are checked in order: an empty target means the current scene; a "#" prefix goes to
    /// SceneAction upper-cased ("#quit" becomes "QUIT"); a ":" opens a URL and returns false;
    /// anything else loads after 0.3 s and returns true even before then, so the caller keeps
    /// fading out.
    /// </summary>
    protected internal bool SceneSwitch(string lvl, float currentDeltaTime, bool useLoader = false) {
		if (string.IsNullOrEmpty(lvl))
			lvl = Application.loadedLevelName;
		if (lvl.StartsWith("#")) // SPECIAL ACTION
            return SceneAction(lvl.Substring(1).ToUpperInvariant(), currentDeltaTime);
        else if (lvl.Contains(":"))
        {
            Application.OpenURL(lvl);
            return false;
        }
		else if (currentDeltaTime > 0.3f) {
			if (useLoader)
				LoaderControl.LoadLevel(lvl);
			else if (loading == null) {
				loadingTimeStarted = Time.time;
				Application.backgroundLoadingPriority = ThreadPriority.Normal;
				// A target that is any prefix of "X_Menu_Bestiary" is replaced by that full name.
				if ("X_Menu_Bestiary".StartsWith(lvl))
					lvl = "X_Menu_Bestiary";
				loading = Application.LoadLevelAsync(lvl);
			}
		}
        return true;
	}

    /// <summary>
    /// Only QUIT returns true; PROFILE opens the popup as the modal dialog, which pauses this
    /// menu's OnGUI until the popup is hidden.
    /// </summary>
    protected internal virtual bool SceneAction(string action, float deltatime) {
        switch(action) {
            case "QUIT":
                BackgroundMusic.Update(null, 0, false);
                // The backup is saved only on the first quitting pass.
                if (!quit)
                    PlayerProfile.SaveBackup();
                Application.Quit();
                return true;
            case "PROFILE":
                modalDialog = PopupSwitchProfile;
                PopupSwitchProfile.ParentMenu = this;
                PopupSwitchProfile.gameObject.SetActiveRecursively(true);
                return false;
            default:
                return false;
        }
    }

	/// <summary>
	/// Has effect only when called during the click phase's SceneSwitch, because btnNextClick is
	/// cleared just before each such call.
	/// </summary>
	protected virtual void ClickButton(GUITexture button) {
		btnNextClick = button;
	}

	/// <summary>
	/// Alphas start again from 0 on every enable, so FadeIn elements fade in again each time.
	/// </summary>
	protected virtual void SceneFadeInStart() {
		for (var i = 0; i < FadeIn.Length; i++) {
			if (!FadeIn[i])
				continue;
			var c = FadeIn[i].color;
			c.a = 0;
			FadeIn[i].color = c;
		}
	}

	/// <summary>
	/// Alpha rises by 0.025 per OnGUI call, so going from 0 to 0.5 takes 20 calls; buttons are left
	/// out because Bubble fades them.
	/// </summary>
	protected virtual void SceneFadeIn() {
		for (var i = 0; i < FadeIn.Length; i++) {
			if (!FadeIn[i] || Array.IndexOf(Buttons, FadeIn[i]) != -1 || Array.IndexOf(ManualFade, FadeIn[i]) != -1)
				continue;
			var c = FadeIn[i].color;
			c.a = Mathf.MoveTowards(c.a, 0.5f, 0.025f);
			FadeIn[i].color = c;
		}
	}

	/// <summary>
	/// Labels are cleared and FadeOut alpha drops by 0.025 per call; from 0.5 it takes 20 calls to
	/// disappear.
	/// </summary>
	protected virtual void SceneFadeOut() {
		if (TotalPoints)
			TotalPoints.text = string.Empty;
		if (ActiveProfile)
			ActiveProfile.text = string.Empty;
		for (var i = 0; i < FadeOut.Length; i++) {
			if (!FadeOut[i])
				continue;
			var c = FadeOut[i].color;
			c.a = Mathf.MoveTowards(c.a, 0, 0.025f);
			FadeOut[i].color = c;
		}		
	}

	/// <summary>
	/// Three probes, each returning the first match in Buttons order: exact, then shifted one way
	/// by 10 pixels, then the other way, so near misses still count but direct hits win. A pushed
	/// and hovered button is also tested at its sunken offset.
	/// </summary>
	public GUITexture GetButtonHovered(Vector3 pos) {
		var adjPos = pos - new Vector3(-ButtonPressDepth, ButtonPressDepth);
		foreach (var btn in Buttons)
			if (btn.gameObject.active && IsButtonEnabled(btn, LevelSwitchTos[Array.IndexOf(Buttons, btn)]))
				if ((btn == btnLastPushed && btn == btnLastHovered && Array.IndexOf(NoPress, btn) == -1 && btn.HitTest(adjPos)) || btn.HitTest(pos))
					return btn;
		pos.y += 10; // tap hit area extends below all buttons
		adjPos.y += 10;
		foreach (var btn in Buttons)
			if (btn.gameObject.active && IsButtonEnabled(btn, LevelSwitchTos[Array.IndexOf(Buttons, btn)]))
				if ((btn == btnLastPushed && btn == btnLastHovered && Array.IndexOf(NoPress, btn) == -1 && btn.HitTest(adjPos)) || btn.HitTest(pos))
					return btn;
		pos.y -= 20; // tap hit area extends above all buttons
		adjPos.y -= 20;
		foreach (var btn in Buttons)
			if (btn.gameObject.active && IsButtonEnabled(btn, LevelSwitchTos[Array.IndexOf(Buttons, btn)]))
				if ((btn == btnLastPushed && btn == btnLastHovered && Array.IndexOf(NoPress, btn) == -1 && btn.HitTest(adjPos)) || btn.HitTest(pos))
					return btn;
		return null;
	}

	/// <summary>
	/// Turns the screen rect into GUI coordinates with y pointing down; with a screen height of
	/// 480, yMin 100 and height 50, y becomes 330.
	/// </summary>
	public static Rect GetHitarea(GUITexture tex) {
		var rect = tex.GetScreenRect();
		return new Rect(rect.xMin, Screen.height - rect.yMin - rect.height, rect.width, rect.height);
	}

	public virtual float DisabledOpacity {
		get { return 0.1f; }
	}

	/// <summary>
	/// While hovered and enabled, time builds up and the color lerps by the previous time, reaching
	/// the hover color after 1 s because Lerp clamps at 1; otherwise time resets and the color
	/// eases 2.5% per call toward the resting alpha.
	/// </summary>
	public void Bubble(GUITexture tex, bool enabled, bool hovered, bool pushed, Color hoverColor, int pressDepth, Rect origPixelInset, Color origColor, ref float time) {
		var startTime = time;
		var manualFade = Array.IndexOf(ManualFade, tex) != -1;
		if (hovered && enabled) {
			time += Time.deltaTime;
			if (!manualFade)
				tex.color = Color.Lerp(origColor, hoverColor, startTime);
		} else {
			time = 0;
			if (!manualFade) {
				var targetColor = origColor;
				targetColor.a = enabled ? 0.5f : DisabledOpacity;
				tex.color = Color.Lerp(tex.color, targetColor, 0.025f);
			}
		}
		var targetInset = new Vector2(origPixelInset.x, origPixelInset.y);
		var inset = tex.pixelInset;
		var currentInset = new Vector2(inset.x, inset.y);
		if (hovered && pushed && enabled)
			targetInset += new Vector2(pressDepth,-pressDepth);
		// The inset moves at most 1 pixel per call, so a press depth of 5 takes 5 calls to sink
		// fully and 5 to come back.
		currentInset = Vector2.MoveTowards(currentInset, targetInset, 1f);
		inset.x = currentInset.x;
		inset.y = currentInset.y;
		tex.pixelInset = inset;
	}

	protected void PlaySound(AudioClip[] sounds) {
		if (sounds != null && sounds.Length > 0 && PlayerProfile.Current.EnableSoundEffects) {
			// With several clips, one is picked at random.
			var sound = sounds[sounds.Length == 1 ? 0 : UnityEngine.Random.Range(0, sounds.Length)];
			var go = new GameObject();
			go.transform.position = Vector3.zero;
			var ass = go.AddComponent<AudioSource>();
			ass.clip = sound;
			ass.Play();
			// The temporary object survives scene loads and is removed after twice the clip
			// length, so a sound started just before a level switch still plays.
			Destroy(go, sound.length * 2);
			DontDestroyOnLoad(go);
		}
	}

	public const int ScreenMinWidth = 800, ScreenMinHeight = 480, ScreenDownscaleFromWidth = 735, ScreenDownscaleFromHeight = 460;
	public static void DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(out float uiDownScaleX, out float uiDownScaleY, out float uiDownScaleA) { DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(null, out uiDownScaleX, out uiDownScaleY, out uiDownScaleA); }
	public static void DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(Transform scope, out float uiDownScaleX, out float uiDownScaleY, out float uiDownScaleA) {
		LevelControlBase.ProfilerBeginSampleEx(scope ? "DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary_Branch (" + scope.name + ")" : "DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary");
		// Scaling starts below 735 by 460 and is measured against 800 by 480, clamped to between
		// 0.125 and 1; a 480 by 320 screen gives X 0.6, Y about 0.667 and A 0.6.
		uiDownScaleX = Screen.width < ScreenDownscaleFromWidth ? Mathf.Clamp((float)Screen.width / ScreenMinWidth, 0.125f, 1) : 1;
		uiDownScaleY = Screen.height < ScreenDownscaleFromHeight ? Mathf.Clamp((float)Screen.height / ScreenMinHeight, 0.125f, 1) : 1;
		uiDownScaleA = Mathf.Min(uiDownScaleX, uiDownScaleY);
		if (uiDownScaleA < 1) {
			// With a scope, only that transform's children are handled; otherwise every such
			// object in the scene is.
			var guiTextures = scope ? (UnityEngine.Object[])scope.GetComponentsInChildren<GUITexture>() : FindSceneObjectsOfType(typeof(GUITexture));
			foreach (GUITexture tex in guiTextures) {
				if (!tex.texture || uiScaled.ContainsKey(tex.GetInstanceID()))
					continue;
				uiScaled.Add(tex.GetInstanceID(), true);
				// Sizes use the smaller uniform factor to keep their shape, while positions scale
				// per axis; an inset of (100, 50, 64, 32) at X 0.6, Y 0.667 becomes about (60,
				// 33.3, 39, 20).
				var adjWidth = Mathf.Ceil(tex.pixelInset.width * uiDownScaleA);
				var adjHeight = Mathf.Ceil(tex.pixelInset.height * uiDownScaleA);
				var adjX = tex.pixelInset.x - tex.pixelInset.x * (1 - uiDownScaleX);
				var adjY = tex.pixelInset.y - tex.pixelInset.y * (1 - uiDownScaleY);
				tex.pixelInset = new Rect(adjX, adjY, adjWidth + 0.123f, adjHeight); // +0.123f seems to fix a linear filtering bug in Unity 3.3.2 (up to 3.4b1 at least) - or it maps increased screen space to reduced texture space
				tex.texture.filterMode = FilterMode.Bilinear;
			}
			var guiTexts = scope ? (UnityEngine.Object[])scope.GetComponentsInChildren<GUIText>() : FindSceneObjectsOfType(typeof(GUIText));
			var Text14 = (Font)Resources.Load("Fonts/Text14", typeof(Font));
			var Text20 = (Font)Resources.Load("Fonts/Text20", typeof(Font));
			var Text24 = (Font)Resources.Load("Fonts/Text24", typeof(Font));
			var Text30 = (Font)Resources.Load("Fonts/Text30", typeof(Font));
			foreach (GUIText txt in guiTexts) {
				if (uiScaled.ContainsKey(txt.GetInstanceID()))
					continue;
				uiScaled.Add(txt.GetInstanceID(), true);
				var oldClr = txt.material.color;
				// Each listed font is swapped for a smaller one while keeping the material color
				// (both Text24 and Text30 become Text20); Text14 and unknown fonts keep their font
				// but still get a scaled offset.
				switch (txt.font.name) {
					case "Text14": default: break;
					case "Text20": txt.font = Text14; txt.material = Text14.material; txt.material.color = oldClr; break;
					case "Text24": txt.font = Text20; txt.material = Text20.material; txt.material.color = oldClr; break;
					case "Text30": txt.font = Text20; txt.material = Text20.material; txt.material.color = oldClr; break;
					case "Text36": txt.font = Text24; txt.material = Text24.material; txt.material.color = oldClr; break;
					case "Text48": txt.font = Text30; txt.material = Text30.material; txt.material.color = oldClr; break;
				}
				// Offsets scale per axis and are floored to whole pixels.
				txt.pixelOffset = new Vector2(Mathf.Floor(txt.pixelOffset.x - txt.pixelOffset.x * (1 - uiDownScaleX)), Mathf.Floor(txt.pixelOffset.y - txt.pixelOffset.y * (1 - uiDownScaleY)));
			}
		}
		LevelControlBase.ProfilerEndSampleEx(scope ? "DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary_Branch (" + scope.name + ")" : "DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary");
	}
}
