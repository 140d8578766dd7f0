/*
 * Runs a bestiary menu scene that shows one creature at a time on a spinning platform, grouped
 * into five themed sets. Awake packs the per-set inspector fields into parallel arrays, picks a
 * starting set from the player's recent level, and calls MoveNext to show the first entry. The
 * "DN" and "UP" scene actions call MoveNext and MovePrevious. These hide the current creature,
 * locks and titles, step the shared set/item cursor with wraparound, then call UpdateInfo.
 * UpdateInfo shows the selected creature, or a lock when that set's level is locked outside Arcade
 * mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BestiaryMenuControl : MenuControlBase
{
	public const string BestiaryLevelName = "X_Menu_Bestiary";

	public float RotationDegPerSec = 10;

	public Transform Showcase;
	public Transform Platform;

	public BestiaryItem[] BestiarySunny;
	public BestiaryItem[] BestiaryNight;
	public BestiaryItem[] BestiarySea;
	public BestiaryItem[] BestiaryMedieval;
	public BestiaryItem[] BestiaryWinter;

	public Material PlatformSunny;
	public Material PlatformNight;
	public Material PlatformSea;
	public Material PlatformMedieval;
	public Material PlatformWinter;

	public GUITexture TitleSunny;
	public GUITexture TitleNight;
	public GUITexture TitleSea;
	public GUITexture TitleMedieval;
	public GUITexture TitleWinter;

	public Transform LockNight;
	public Transform LockSea;
	public Transform LockMedieval;
	public Transform LockWinter;

	public GUIText InfoName;
	public GUIText InfoDescription;

	public Transform[] CameraFacing;

	/// <summary>
	/// Parallel arrays indexed by set number; set n is checked against Level n+1 for unlocking.
	/// </summary>
	protected BestiaryItem[][] bestiaries;
	protected Material[] mats;
	protected GUITexture[] titles;
	protected Transform[] locks;

	protected int bestiary;
	/// <summary>
	/// -1 means no creature is selected, either before the first MoveNext or when the current set
	/// is empty.
	/// </summary>
	protected int bestiaryItem = -1;

	/// <summary>Indicates whether the bestiary menu came from the play menu, 
	/// and will go back to the play menu on exit</summary>
	public static bool CameFromPlayMenu = false;

	#region Menu controller implementation

	public override bool IsStandaloneScene { get { return true; } }
	public override int SleepTimeoutInSeconds { get { return 60; } }

	// Awake()
	/// <summary>Initialize all data structures</summary>
	protected override void Awake()
	{
		// Stops a repeated Awake from rebuilding the arrays and resetting the cursor.
		if (base.initialized)
		{
			return;
		}

		base.Awake();

		this.bestiaries = new BestiaryItem[][] { this.BestiarySunny, this.BestiaryNight, this.BestiarySea, this.BestiaryMedieval, this.BestiaryWinter };
		this.mats = new Material[] { this.PlatformSunny, this.PlatformNight, this.PlatformSea, this.PlatformMedieval, this.PlatformWinter };
		this.titles = new GUITexture[] { this.TitleSunny, this.TitleNight, this.TitleSea, this.TitleMedieval, this.TitleWinter };
		// Slot 0 holds no lock, and the hiding loops in MoveNext and MovePrevious start at index 1
		// to skip it.
		this.locks = new Transform[] { null, this.LockNight, this.LockSea, this.LockMedieval, this.LockWinter };

		// Shrinks the showcase on large screens but never enlarges it; e.g. 1024x768 gives
		// max(0.78, 0.625) = 0.78, while 480x320 gives 1.67, clamped to 1.
		float RetinaScale = Mathf.Min(1.0f, Mathf.Max(800.0f / Screen.width, 480.0f / Screen.height));
		this.Showcase.localScale = new Vector3(RetinaScale, RetinaScale, RetinaScale);

		Level FirstLevel = PlayerProfile.Current.RecentLevel;
		// Levels from Bonus1 onward are shifted down by 6 before a set is chosen from them.
		if ((int)FirstLevel >= (int)Level.Bonus1)
		{
			FirstLevel = (Level)((int)FirstLevel - 6);
		}

		// E.g. a level value of 3 selects set 2; out-of-range values clamp to 0..4. The -1 item
		// makes the following MoveNext land on item 0.
		this.bestiary = Mathf.Clamp((int)FirstLevel - 1, 0, this.bestiaries.Length - 1);
		this.bestiaryItem = -1;

		this.MoveNext();
	}

	// Update()
	/// <summary>Rotates the platform and rescales the showcase</summary>
	protected override void Update()
	{
		this.Platform.localRotation *= Quaternion.AngleAxis(this.RotationDegPerSec * Time.deltaTime, Vector3.up);

		// Replaces Awake's clamped scale every frame with 480 / screen height; e.g. a height of
		// 960 gives 0.5.
		float RetinaScale = 480.0f / Screen.height;
		this.Showcase.localScale = new Vector3(RetinaScale, RetinaScale, RetinaScale);

		base.Update(); //Any further processing of the scene control class occurs here
	}

	protected virtual void LateUpdate()
	{
		if (Camera.main == null)
		{
			return;
		}

		Quaternion CameraRotation = Camera.main.transform.localRotation;

		// Each listed transform copies the camera's local rotation as its world rotation, so it
		// keeps facing the camera.
		for (int i = 0; i < this.CameraFacing.Length; i++)
		{
			this.CameraFacing[i].rotation = CameraRotation;
		}
	}

	#endregion
	#region Menu logic

	public void MoveNext()
	{
		for (int i = 1; i < this.locks.Length; i++)
		{
			GameObject lockObject = this.locks[i].gameObject;
			lockObject.animation.Stop();
			lockObject.SetActiveRecursively(false);
		}

		for (int i = 0; i < this.titles.Length; i++)
		{
			this.titles[i].gameObject.SetActiveRecursively(false);
		}

		if (this.bestiaryItem != -1)
		{
			GameObject ItemObject = this.bestiaries[bestiary][bestiaryItem].Entity.gameObject;
			ItemObject.animation.Stop();
			ItemObject.SetActiveRecursively(false);

			// In a locked set, moving on jumps straight to the next set with item -1. A locked set
			// therefore takes a single step of the cycle, whatever its size.
			if (PlayerProfile.Current.IsUnlocked((Level)(this.bestiary + 1)) == false && PlayerProfile.Current.Mode != GameMode.Arcade)
			{
				this.bestiary = (this.bestiary + 1) % this.bestiaries.Length;
				this.bestiaryItem = -1;
			}
		}

		// Stepping past the last item moves to the next set (wrapping 4 to 0) at item 0, or -1 if
		// that set is empty.
		if (++this.bestiaryItem >= this.bestiaries[bestiary].Length)
		{
			if (++this.bestiary > (this.bestiaries.Length - 1))
			{
				this.bestiary = 0;
			}

			this.bestiaryItem = (this.bestiaries[bestiary].Length > 0 ? 0 : -1);
		}

		this.UpdateInfo();
	}

	public void MovePrevious()
	{
		for (int i = 1; i < this.locks.Length; i++)
		{
			GameObject lockObject = this.locks[i].gameObject;
			lockObject.animation.Stop();
			lockObject.SetActiveRecursively(false);
		}

		for (int i = 0; i < this.titles.Length; i++)
		{
			this.titles[i].gameObject.SetActiveRecursively(false);
		}

		if (this.bestiaryItem != -1)
		{
			GameObject ItemObject = this.bestiaries[bestiary][bestiaryItem].Entity.gameObject;
			ItemObject.animation.Stop();
			ItemObject.SetActiveRecursively(false);

			if (PlayerProfile.Current.IsUnlocked((Level)(this.bestiary + 1)) == false && PlayerProfile.Current.Mode != GameMode.Arcade)
			{
				// A locked set is left backwards; the item is set to the previous set's length so
				// the decrement below lands on its last item (length 4 gives 3).
				if (--this.bestiary < 0)
				{
					this.bestiary = this.bestiaries.Length - 1;
				}

				this.bestiaryItem = this.bestiaries[bestiary].Length;
			}
		}

		// Stepping before item 0 moves to the previous set's last item; for an empty set that is
		// -1.
		if (--this.bestiaryItem < 0)
		{
			if (--this.bestiary < 0)
			{
				this.bestiary = this.bestiaries.Length - 1;
			}

			this.bestiaryItem = this.bestiaries[bestiary].Length - 1;
		}

		this.UpdateInfo();
	}

	#endregion
	#region Scene logic

	private void UpdateInfo()
	{
		// Platform material and title always follow the current set, even when it is locked.
		this.Platform.renderer.sharedMaterial = this.mats[this.bestiary];
		this.titles[this.bestiary].gameObject.SetActiveRecursively(true);

		// Arcade mode shows every set regardless of unlocks.
		if (PlayerProfile.Current.IsUnlocked((Level)(this.bestiary + 1)) || PlayerProfile.Current.Mode == GameMode.Arcade)
		{
			if (this.bestiaryItem != -1)
			{
				BestiaryItem item = this.bestiaries[bestiary][bestiaryItem];

				item.Entity.gameObject.SetActiveRecursively(true);
				// Turns the creature 160 degrees about the vertical axis relative to the showcase.
				item.Entity.rotation = Showcase.rotation * Quaternion.AngleAxis(160, Vector3.up);
				item.Entity.animation.Play();

				// Text keys are built from the entity's object name, and the inspector text is
				// passed as the second argument.
				this.InfoName.text = Localized.Get("Bestiary_Name_" + item.Entity.name, item.Name);
				this.InfoDescription.text = Localized.Get("Bestiary_Desc_" + item.Entity.name, item.Description);
			}
			else
			{
				this.InfoName.text = this.InfoDescription.text = string.Empty;
			}
		}
		else
		{
			this.InfoName.text = Localized.Get(ResItem.LockedHeadline);
			this.InfoDescription.text = Localized.Get(ResItem.LockedInfo);

			// Shows and animates the lock for the current set; the creature itself stays hidden.
			this.locks[bestiary].gameObject.SetActiveRecursively(true);
			this.locks[bestiary].animation.Play();
		}
	}

	// BestiaryAll
	/// <summary>Returns an enumerable of all of the bestiary items</summary>
	protected IEnumerable<BestiaryItem> BestiaryAll
	{
		// Yields items lazily in set order, Sunny through Winter.
		get
		{
			foreach (BestiaryItem item in this.BestiarySunny)
			{
				yield return item;
			}
			foreach (BestiaryItem item in this.BestiaryNight)
			{
				yield return item;
			}
			foreach (BestiaryItem item in this.BestiarySea)
			{
				yield return item;
			}
			foreach (BestiaryItem item in this.BestiaryMedieval)
			{
				yield return item;
			}
			foreach (BestiaryItem item in this.BestiaryWinter)
			{
				yield return item;
			}

			yield break;
		}
	}

	#endregion
	#region Scene events

	protected override void SceneFadeOut()
	{
		base.SceneFadeOut();

		Platform.animation.Stop();
		// Moves the platform only 2.5% of the way toward x = 3 on each call.
		this.Platform.localPosition = Vector3.Lerp(this.Platform.localPosition, new Vector3(3, this.Platform.localPosition.y,
			this.Platform.localPosition.z), 2.5f * 0.01f);

		this.InfoName.text = string.Empty;
		this.InfoDescription.text = string.Empty;
	}

	// SceneAction()
	/// <summary>Handles scene actions</summary>
	/// <param name="action">The action</param>
	/// <param name="deltatime">The time since the last frame</param>
	protected internal override bool SceneAction(string action, float deltatime)
	{
		switch (action)
		{
			// Navigation returns false; only a scene switch decides the return for EXIT.
			case "UP": this.MovePrevious(); return false;
			case "DN": this.MoveNext(); return false;
			case "EXIT":
				// Returns to the play menu with the switch's own result, otherwise goes to the
				// main menu and reports true.
				if (BestiaryMenuControl.CameFromPlayMenu)
				{
					return this.SceneSwitch("X_Menu_Play", deltatime, false);
				}
				else
				{
					this.SceneSwitch("X_Menu_Main", deltatime, false);
					return true;
				}

			default: return base.SceneAction(action, deltatime);
		}
	}

	#endregion
}

/// <summary>
/// Serializable so the inspector can fill the per-set arrays with entity, name and description.
/// </summary>
[Serializable]
public class BestiaryItem
{
	public Transform Entity;
	public string Name;
	public string Description;
}
