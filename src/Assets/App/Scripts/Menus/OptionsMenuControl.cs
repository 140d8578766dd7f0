/*
 * Runs the options menu. Button presses reach SceneAction, which writes the music, sound,
 * vibration, control-mode, tilt, hand and quality settings into PlayerProfile.Current.
 * IsButtonEnabled shows only the switch that would change the current state. UpdateModeUI
 * refreshes which preview widgets and highlight overlays are visible. Update animates a live
 * control preview each frame: a dot inside the calibration ring follows device tilt, or a joystick
 * knob follows the first touch. Awake caches the rest positions and radii that Update offsets
 * from, so it must run before the first Update.
 */
using System;
using UnityEngine;

public class OptionsMenuControl : MenuControlBase
{
	
	public const string OptionsLevelName = "X_Menu_Options";

	public GUITexture SwitchMusicOn;
	public GUITexture SwitchMusicOff;
	
	public GUITexture SwitchSfxOn;
	public GUITexture SwitchSfxOff;
	
	public GUITexture SwitchVibrationOn;
	public GUITexture SwitchVibrationOff;
	
	public GUITexture SwitchAcceleratorOn;
	public GUITexture SwitchAcceleratorOff;
	
	public GUITexture QualityLow;
	public GUITexture QualityNormal;
	public GUITexture QualityHigh;

	public GUITexture Calibration;
	public GUITexture CalibrationCenter;

	public GUITexture JoystickBase;
	public GUITexture JoyStick;

	public GUITexture JoystickLefthand;
	public GUITexture JoystickLefthandLabel;
	public GUITexture JoystickRighthand;
	public GUITexture JoystickRighthandLabel;
	
	public GUITexture BaseTiltAngleLabel;
	public GUIText BaseTiltAngle;
	
	public GUIText QualityHint;
	
	public GUIMessageBox MsgRestart;

	public override float DisabledOpacity
	{
		get
		{
			return 0.0f;
		}
	}

	public override bool IsStandaloneScene
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Rest positions and travel radii cached by Awake: xo/yo/r for the tilt dot, xo2/yo2/r2 for
	/// the joystick knob.
	/// </summary>
	float xo, yo, r;
	float xo2, yo2, r2;
	protected override void Awake()
	{
		if (initialized)
		{
			return;
		}
		base.Awake();
		
		xo = CalibrationCenter.pixelInset.x;
		yo = CalibrationCenter.pixelInset.y;
		r = Calibration.pixelInset.width / 2f;
		
		xo2 = JoyStick.pixelInset.x;
		yo2 = JoyStick.pixelInset.y;
		// The knob travels only a third of the base width; a 192 px base gives r2 = 64 px.
		r2 = JoystickBase.pixelInset.width / 2f / 1.5f;
		
		UpdateModeUI();
	}

	protected void UpdateModeUI()
	{
		// Base tilt is stored as a fraction of 90 degrees, so 0.5 shows as "45°".
		BaseTiltAngle.text = Mathf.RoundToInt(PlayerProfile.Current.AcceleratorBaseTilt * 90f) + "°";
		
		// Accelerator mode shows the calibration widgets and hides every joystick widget; joystick
		// mode does the reverse.
		BaseTiltAngle.enabled = BaseTiltAngleLabel.enabled = CalibrationCenter.enabled = Calibration.enabled = PlayerProfile.Current.EnableAcceleratorControl;
		JoystickRighthandLabel.enabled = JoystickRighthand.enabled =
			JoystickLefthandLabel.enabled = JoystickLefthand.enabled =
		JoyStick.enabled = JoystickBase.enabled = !PlayerProfile.Current.EnableAcceleratorControl;
		
		// Extended effects are tested first because the high tier also sets EnableVisualEffects.
		// The chosen tier's overlay gets alpha 0.5 and the other two get 0.
		if (PlayerProfile.Current.EnableExtendedVisualEffects)
		{
			QualityLow.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
			QualityNormal.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
			QualityHigh.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
		}
		else if (PlayerProfile.Current.EnableVisualEffects)
		{
			QualityLow.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
			QualityNormal.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
			QualityHigh.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
		}
		else
		{
			QualityLow.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
			QualityNormal.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
			QualityHigh.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
		}
		
		// Only in joystick mode, because in accelerator mode the line above has already hidden
		// these widgets. The label shown is the one for the side that is not selected.
		if (!PlayerProfile.Current.EnableAcceleratorControl)
		{
			if (PlayerProfile.Current.EnableRighthandControl)
			{
				JoystickLefthand.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
				JoystickRighthand.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
				
				JoystickLefthandLabel.enabled = true;
				JoystickRighthandLabel.enabled = false;
			}
			else
			{
				JoystickLefthand.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
				JoystickRighthand.color = new Color(0.5f, 0.5f, 0.5f, 0.0f);
				
				JoystickLefthandLabel.enabled = false;
				JoystickRighthandLabel.enabled = true;
			}
		}
	}

	protected override void Update()
	{
		base.Update();
		
		if (PlayerProfile.Current.EnableAcceleratorControl)
		{
			var a = Input.acceleration;
			// The player's base tilt shifts the neutral position before the reading is mapped onto
			// the preview.
			a.x += PlayerProfile.Current.AcceleratorBaseTilt;
			
			// The device y axis drives horizontal motion and the x axis drives vertical motion.
			// Each is doubled, so half a g gives full deflection, and the vertical axis flips with
			// the sign of z when the screen faces down. ClampMagnitude then keeps the dot inside
			// the unit circle, so (1, 1) becomes about (0.707, 0.707).
			var calibratedClampedTilt = Vector2.ClampMagnitude(
			new Vector2(Mathf.Clamp((-a.y) * 2f, -1f, 1f),
				        Mathf.Clamp(-a.x * 2f * Mathf.Sign(a.z), -1f, 1f)), 1f);
			
			CalibrationCenter.pixelInset = new Rect(xo + calibratedClampedTilt.x * r, yo + calibratedClampedTilt.y * r, 
			                                        CalibrationCenter.pixelInset.width, CalibrationCenter.pixelInset.height);
		}
		else
		{
			// With no qualifying touch this stays zero, so the knob returns to its rest position.
			var a = Vector3.zero;
			
			if (Input.touchCount > 0)
			{
				var touch = Input.GetTouch(0);
				var fresrect = JoystickBase.GetScreenRect();
				// Touches up to 96 px outside the base still count, so a finger sliding off the
				// edge keeps steering.
				var biggerfreshrect = fresrect;
				biggerfreshrect.xMin -= 96;
				biggerfreshrect.yMin -= 96;
				biggerfreshrect.xMax += 96;
				biggerfreshrect.yMax += 96;
				
				if (biggerfreshrect.Contains(touch.position))
				{
					// The offset from the base centre is normalised by the half-size, scaled by
					// the shared joystick sensitivity and clamped. On a 100 px wide base centred
					// at x = 200, a touch at x = 230 gives 30 / 50 = 0.6 times the sensitivity.
					a.x += Mathf.Clamp(((touch.position.x) - (fresrect.xMin + fresrect.width / 2)) / (fresrect.width / 2) * LevelControlBase.CharacterControllerJoystickTiltSensitivity, -1f, 1f);
					a.y += Mathf.Clamp(((touch.position.y) - (fresrect.yMin + fresrect.height / 2)) / (fresrect.height / 2) * LevelControlBase.CharacterControllerJoystickTiltSensitivity, -1f, 1f);
				}
			}
			
			var calibratedClampedTilt = Vector2.ClampMagnitude(
			new Vector2(Mathf.Clamp(a.x * 1f, -1f, 1f),
				        Mathf.Clamp(a.y * 1f, -1f, 1f)), 1f);
			
			JoyStick.pixelInset = new Rect(xo2 + calibratedClampedTilt.x * r2, yo2 + calibratedClampedTilt.y * r2, 
			                                        JoyStick.pixelInset.width, JoyStick.pixelInset.height);
		}
	}

	/// <summary>
	/// Each "on" switch is enabled only while its setting is off, and each "off" switch only while
	/// it is on. Tilt buttons apply only in accelerator mode and hand buttons only in joystick
	/// mode.
	/// </summary>
	protected override bool IsButtonEnabled(GUITexture btn, string lvl)
	{
		switch (lvl)
		{
			case "#music_on":
				return !PlayerProfile.Current.EnableMusic;
			case "#music_off":
				return PlayerProfile.Current.EnableMusic;
			case "#sfx_on":
				return !PlayerProfile.Current.EnableSoundEffects;
			case "#sfx_off":
				return PlayerProfile.Current.EnableSoundEffects;
			case "#vibration_on":
				return !PlayerProfile.Current.EnableVibration;
			case "#vibration_off":
				return PlayerProfile.Current.EnableVibration;
			case "#accelerator_on":
				return !PlayerProfile.Current.EnableAcceleratorControl;
			case "#accelerator_off":
				return PlayerProfile.Current.EnableAcceleratorControl;
			
			case "#tilt_up":
				return PlayerProfile.Current.EnableAcceleratorControl;
			case "#tilt_dn":
				return PlayerProfile.Current.EnableAcceleratorControl;
			
			case "#joystick_left":
				return !PlayerProfile.Current.EnableAcceleratorControl;
			
			case "#joystick_right":
				return !PlayerProfile.Current.EnableAcceleratorControl;
			
			default:
				return base.IsButtonEnabled(btn, lvl);
		}
	}

	/// <summary>
	/// Returns false for every action handled here; unknown actions go to the base class.
	/// </summary>
	protected internal override bool SceneAction(string action, float deltatime)
	{
		switch (action)
		{
			case "MUSIC_ON":
				PlayerProfile.Current.EnableMusic = true;
				break;
				
			case "MUSIC_OFF":
				PlayerProfile.Current.EnableMusic = false;
				// Turning music off also calls BackgroundMusic.Update straight away.
				BackgroundMusic.Update();
				break;
			
			case "SFX_ON":
				PlayerProfile.Current.EnableSoundEffects = true;
				break;
				
			case "SFX_OFF":
				PlayerProfile.Current.EnableSoundEffects = false;
				break;
			
			case "VIBRATION_ON":
				PlayerProfile.Current.EnableVibration = true;
				break;
				
			case "VIBRATION_OFF":
				PlayerProfile.Current.EnableVibration = false;
				break;
				
			case "ACCELERATOR_ON":
				PlayerProfile.Current.EnableAcceleratorControl = true;
				UpdateModeUI();
				break;
				
			case "ACCELERATOR_OFF":
				PlayerProfile.Current.EnableAcceleratorControl = false;
				UpdateModeUI();
				break;
			
			case "TILT_UP":
				// One step is 1/90, so the label changes by one degree per press.
				PlayerProfile.Current.AcceleratorBaseTilt += 1f / 90f;
				BaseTiltAngle.text = Mathf.RoundToInt(PlayerProfile.Current.AcceleratorBaseTilt * 90f) + "°";
				break;
				
			case "TILT_DN":
				PlayerProfile.Current.AcceleratorBaseTilt -= 1f / 90f;
				BaseTiltAngle.text = Mathf.RoundToInt(PlayerProfile.Current.AcceleratorBaseTilt * 90f) + "°";
				break;
				
			case "QUALITY_LOW":
			case "QUALITY_NORMAL":
			case "QUALITY_HIGH":
				// Snapshot of the three quality flags, so that Cancel in the restart dialog can
				// put them back.
				var restore = new bool[] {
					PlayerProfile.Current.EnableVisualEffects,
					PlayerProfile.Current.EnableExtendedVisualEffects,
					PlayerProfile.Current.EnablePostEffects,
				};
			
				// Low clears all three flags, Normal sets visual and post effects, and High sets
				// all three.
				PlayerProfile.Current.EnableVisualEffects = action == "QUALITY_NORMAL" || action == "QUALITY_HIGH";
				PlayerProfile.Current.EnableExtendedVisualEffects = action == "QUALITY_HIGH";
				PlayerProfile.Current.EnablePostEffects = action == "QUALITY_NORMAL" || action == "QUALITY_HIGH";
			
				// The dialog opens only when the profile needs a restart for the change and a
				// message box is assigned. OK applies the settings and quits; Cancel restores the
				// snapshot and refreshes the highlights.
				if (PlayerProfile.Current.RequiresRestartToApplyQualitySettings && MsgRestart)
				{
					MsgRestart.ActionCancel = () => {
						PlayerProfile.Current.EnableVisualEffects =restore[0];
						PlayerProfile.Current.EnableExtendedVisualEffects  =restore[1];
						PlayerProfile.Current.EnablePostEffects  =restore[2];
						UpdateModeUI();
					};
					MsgRestart.ActionOK = () => {
						PlayerProfile.Current.ApplyQualitySettings(true);
						Application.Quit();
					};
					MsgRestart.gameObject.SetActiveRecursively(true);
				}
				
				// Runs right away, so the highlight shows the new tier even while the dialog is
				// open.
				UpdateModeUI();
				break;
			
			
			case "JOYSTICK_LEFT":
				PlayerProfile.Current.EnableRighthandControl = false;
				UpdateModeUI();
				break;
				
			case "JOYSTICK_RIGHT":
				PlayerProfile.Current.EnableRighthandControl = true;
				UpdateModeUI();
				break;
				
			default:
				return base.SceneAction(action, deltatime);
		}
		return false;
	}

	protected override void SceneFadeOut()
	{
		// The labels are cleared before the base fade-out runs.
		BaseTiltAngle.text = string.Empty;
		QualityHint.text = string.Empty;
		
		base.SceneFadeOut();
	}
}
