using System;
using UnityEngine;
#if NETFX_CORE
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
#endif

public class GUIMessageBox : GUIMessageBase
{
    public string actionOK, actionCancel;
    public Action ActionOK, ActionCancel;

    protected internal override bool SceneAction(string action, float deltatime)
    {
        if (!string.IsNullOrEmpty(actionOK) && action.ToUpperInvariant() == actionOK.ToUpperInvariant() && ActionOK != null)
        {
            ActionOK();
        }
        else if (!string.IsNullOrEmpty(actionCancel) && action.ToUpperInvariant() == actionCancel.ToUpperInvariant() && ActionCancel != null)
        {
            ActionCancel();
        }
        return base.SceneAction(action, deltatime);
    }
}
