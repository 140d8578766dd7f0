/*
 * Game-over screen. It maps the level's last die reason to a localized message, puts it in the
 * DieReason label and then runs the shared message setup. It also sets a 60-second sleep timeout.
 */
using UnityEngine;

public class GUIMessageGameover : GUIMessageBase
{
    public GUIText DieReason;

    public override int SleepTimeoutInSeconds
    {
        get
        {
            return 60;
        }
    }

    protected override void OnEnable()
    {
        // Without a level, neither the message nor the base setup runs.
        if (!this.Level)
            return;

        string reason;
        switch (this.Level.lastDieReason)
        {
            case LevelControlBase.DieReason.GameOver_PlatformOverturned: reason = Localized.Get(ResItem.GameOver_PlatformOverturned); break;
            case LevelControlBase.DieReason.GameOver_EssentialsLost: reason = Localized.Get(ResItem.GameOver_EssentialsLost); break;
            case LevelControlBase.DieReason.GameOver_KilledByEnemy: reason = Localized.Get(ResItem.GameOver_KilledByEnemy); break;
            case LevelControlBase.DieReason.GameOver_HurtByEnemy: reason = Localized.Get(ResItem.GameOver_HurtByEnemy); break;
            case LevelControlBase.DieReason.GameOver_SmashedByStone: reason = Localized.Get(ResItem.GameOver_SmashedByStone); break;
            case LevelControlBase.DieReason.GameOver_Timeout: reason = Localized.Get(ResItem.GameOver_Timeout); break;
            case LevelControlBase.DieReason.GameOver_MissionLost: reason = Localized.Get(ResItem.GameOver_MissionLost); break;
            case LevelControlBase.DieReason.GameOver_MissionWon: reason = Localized.Get(ResItem.GameOver_MissionWon); break;
            // Reasons outside the game-over set, such as the hurt reasons, leave the label empty.
            default: reason = string.Empty; break;
        }

        if (DieReason)
            DieReason.text = reason;

        base.OnEnable();
    }
}
