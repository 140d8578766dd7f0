/*
 * Message screen that lets the player edit the level's configuration text and, on RESTART, stores
 * it before the level restarts.
 */
using UnityEngine;

public class GUIMessageConfig : GUIMessageBase
{
    public override int SleepTimeoutInSeconds
    {
        get
        {
            return 120;
        }
    }

    protected string config;
    public Rect TextArea = new Rect(2, 0, 380, 200);

    protected override void OnEnable()
    {
        base.OnEnable();
        config = PlayerProfile.Current.GetConfiguration(this.Level.Level);
    }

    protected override void OnGUI()
    {
        base.OnGUI();
        // Draws a centred text area shifted by TextArea.x/y; e.g. on an 800x600 screen the default
        // rect starts at (212, 200).
        config = GUI.TextArea(new Rect(Screen.width / 2 - TextArea.width / 2 + TextArea.x,
            Screen.height / 2 - TextArea.height / 2 + TextArea.y, TextArea.width, TextArea.height), config);
    }

    protected internal override bool SceneAction(string action, float deltatime)
    {
        if (action == "RESTART")
        {
            // Saved before the base RESTART reloads the level, so the new text is in place for the
            // restart.
            PlayerProfile.Current.ResetConfiguration(this.Level.Level, config);
        }
        return base.SceneAction(action, deltatime);
    }
}
