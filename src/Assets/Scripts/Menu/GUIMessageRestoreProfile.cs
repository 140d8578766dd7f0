/*
 * Confirmation box that restores the profile backup chosen by History and then reloads the first
 * scene.
 */
using UnityEngine;

public class GUIMessageRestoreProfile : GUIMessageBox
{
    public int History;

    protected internal override bool SceneAction(string action, float deltatime)
    {
        switch (action)
        {
            case "RESTOREPROFILE":
            case "RESTOREBACKUP":
                // Does nothing once quit is set, but the action is still consumed.
                if (!quit)
                {
                    PlayerProfile.RestoreBackup(History);
                    Application.LoadLevel(0);
                }
                return true;
        }
        return base.SceneAction(action, deltatime);
    }
}
