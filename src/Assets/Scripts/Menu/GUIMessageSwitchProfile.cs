/*
 * Game-mode chooser. It highlights the current mode's label and locks the arcade button until the
 * default normal profile has unlocked the end scene. On a mode action it switches the profile and
 * reloads the current scene. A call with a short deltatime only previews the choice.
 */
using UnityEngine;

public class GUIMessageSwitchProfile : GUIMessageBase
{
    [HideInInspector]
    public MenuControlBase ParentMenu;

    public GUITexture LabelNormal, LabelNormalActive;
    public GUITexture LabelArcade, LabelArcadeActive;
    public GUITexture LabelBeginner, LabelBeginnerActive;
    public GUITexture HardModeLock;
    protected bool isHardModeUnlocked;

    protected override void OnEnable()
    {
        base.OnEnable();
        UpdateInfo(PlayerProfile.Current.Mode);
    }

    protected virtual void UpdateInfo(GameMode mode)
    {
        // Hard mode counts as unlocked once the default normal profile has the end scene unlocked.
        isHardModeUnlocked = PlayerProfile.DefaultNormal.IsUnlocked(global::Level.EndScene);
        HardModeLock.gameObject.SetActiveRecursively(!isHardModeUnlocked);
        // Each mode has a plain and an active label, and exactly one of each pair is shown.
        LabelNormalActive.gameObject.SetActiveRecursively(mode == GameMode.Normal);
        LabelNormal.gameObject.SetActiveRecursively(!(mode == GameMode.Normal));
        LabelArcadeActive.gameObject.SetActiveRecursively(mode == GameMode.Arcade);
        LabelArcade.gameObject.SetActiveRecursively(!(mode == GameMode.Arcade));
        LabelBeginnerActive.gameObject.SetActiveRecursively(mode == GameMode.Beginner);
        LabelBeginner.gameObject.SetActiveRecursively(!(mode == GameMode.Beginner));
    }

    protected override bool IsButtonEnabled(GUITexture btn, string lvl)
    {
        if (lvl.ToUpperInvariant() == "#MODE_ARCADE")
        {
            return isHardModeUnlocked;
        }
        return base.IsButtonEnabled(btn, lvl);
    }

    protected internal override bool SceneAction(string action, float deltatime)
    {
        // Starts as the current mode; any non-mode action leaves through the default branch before
        // anything changes.
        GameMode newMode = PlayerProfile.Current.Mode;

        switch (action)
        {
            case "MODE_ARCADE": newMode = GameMode.Arcade; break;
            case "MODE_NORMAL": newMode = GameMode.Normal; break;
            case "MODE_BEGINNER": newMode = GameMode.Beginner; break;
            default: return base.SceneAction(action, deltatime);
        }

        if (PlayerProfile.Current.Mode != newMode)
        {
            UpdateInfo(newMode);

            if (ParentMenu)
            {
                // Marks the parent menu to quit and drops its modal dialog reference.
                ParentMenu.quit = true;
                ParentMenu.modalDialog = null;
            }

            // The switch and reload happen only when deltatime exceeds 0.3. E.g. 0.1 updates the
            // labels and the parent menu but keeps the profile's mode, so a later call with 0.4
            // commits it.
            if (deltatime > 0.3f)
            {
                PlayerProfile.SwitchMode(newMode);
                Application.LoadLevelAsync(Application.loadedLevel);
                base.SceneAction("CLOSE", deltatime);
            }
        }
        else
            base.SceneAction("CLOSE", deltatime);

        return true;
    }
}
