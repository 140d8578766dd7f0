/*
 * Pause screen that uses the shared message behaviour with a 60-second sleep timeout.
 */
using UnityEngine;

public class GUIMessagePause : GUIMessageBase
{
    public override int SleepTimeoutInSeconds
    {
        get
        {
            return 60;
        }
    }
}
