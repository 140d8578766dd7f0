/*
 * Loads the scene named in ForwardToLevel as soon as the component wakes; a missing name or any
 * exception thrown while loading is logged and the application quits.
 */
using System;
using UnityEngine;

public class SceneRedirect : MonoBehaviour
{
    public string ForwardToLevel;

    protected virtual void Awake()
    {
        try
        {
            if (string.IsNullOrEmpty(ForwardToLevel))
            {
                throw new Exception("No target level to forward to specified.");
            }

            // Any non-empty prefix of the bestiary scene name is expanded to the full name.
            if ("X_Menu_Bestiary".StartsWith(ForwardToLevel))
            {
                ForwardToLevel = "X_Menu_Bestiary";
            }


            Application.LoadLevel(ForwardToLevel);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.Message);
            MonoBehaviour.print(ex.Message);
            Application.Quit();
        }
    }
}
