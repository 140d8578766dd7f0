/*
 * Continue screen shown after a hurt. It shows the localized reason for the last hurt, counts
 * down, and continues on its own after AutoTimeout seconds.
 */
using UnityEngine;
using DieReason = LevelControlBase.DieReason;

public class GUIMessageContinue : GUIMessageBase
{
    public GUIText HurtReason;
    public GUIText Timeout;
    public float AutoTimeout = 3.0f;

    protected override void OnEnable()
    {
        // Without a level, neither the reason nor the base setup runs.
        if (!this.Level)
            return;

        string reason;
        switch (this.Level.lastDieReason)
        {
            case DieReason.Hurt_FallenFromPlatform: reason = Localized.Get(ResItem.Hurt_FallenFromPlatform); break;
            case DieReason.Hurt_PushedFromPlatform: reason = Localized.Get(ResItem.Hurt_PushedFromPlatform); break;
            case DieReason.Hurt_HitByEnemy: reason = Localized.Get(ResItem.Hurt_HitByEnemy); break;
            case DieReason.Hurt_RolledOverByStone: reason = Localized.Get(ResItem.Hurt_RolledOverByStone); break;
            default: reason = string.Empty; break;
        }

        if (HurtReason)
            HurtReason.text = reason;

        base.OnEnable();
    }

    protected override void OnGUI()
    {
        // A zero or negative AutoTimeout turns off both the countdown and the automatic continue.
        if (AutoTimeout > 0)
        {
            if (Time.time - enabledTime > AutoTimeout)
                SceneAction("CONTINUE", AutoTimeout);

            if (Timeout)
                Timeout.text = Mathf.RoundToInt(0.5f + Mathf.Max(0, AutoTimeout - (Time.time - enabledTime))) + " ..";
        }

        base.OnGUI();
    }
}
