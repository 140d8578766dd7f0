/*
 * Sets up the main menu scene. On the first entry in a run where the UI is scaled down, it shows a
 * warning that the screen is too small, and on every entry it hides the market link and the demo
 * tag.
 */
using UnityEngine;



// This class handles the main menu.

public class MainMenuControl : MenuControlBase
{
	public const string MainMenuLevelName 	= "X_Menu_Main";
	
	/// <summary>
	/// Static, so it keeps its value across scene loads and the warning is shown at most once per
	/// run.
	/// </summary>
	public static bool displayedScreenTooSmall = false;
	public GUIMessageBox WarningScreenTooSmall;
	public GUITexture MarketLink;
	public GUITexture DemoTag;

    #region MenuControlBase Interface

    public override bool IsStandaloneScene
	{
		get
		{
			return true;
		}
	}

    protected override void Awake ()
    {
        if (initialized)
            return;

        base.Awake();

        // Coming here resets the flag so that the bestiary does not behave as if it was opened
        // from the play menu.
        BestiaryMenuControl.CameFromPlayMenu = false;
		
		if (uiDownScaleA < 1.0f && WarningScreenTooSmall && !displayedScreenTooSmall)
		{
			displayedScreenTooSmall = true;
			WarningScreenTooSmall.gameObject.SetActiveRecursively(true);
		}

		MarketLink.gameObject.SetActiveRecursively(false);
		DemoTag.gameObject.SetActiveRecursively(false);
    }

    #endregion
}
