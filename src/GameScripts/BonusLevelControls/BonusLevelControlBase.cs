/*
 * Turns every character death in a bonus level into an end-of-game result: KillCharacter ignores
 * its arguments and calls EndGame, which reports the run as won if a new highscore was reached and
 * lost otherwise. Point and quest hooks do nothing or return None.
 */
using UnityEngine;

public abstract class BonusLevelControlBase : LevelControlBase
{
	protected override void Awake()
	{
		if (this.initialized)
		{
			return;
		}
		base.Awake();
	}

	protected virtual void EndGame()
	{
		// Calls the base version directly, because calling the overridden KillCharacter here would
		// call EndGame again and never stop.
		base.KillCharacter(null, (!this.IsNewHighscore) ? LevelControlBase.DieReason.GameOver_MissionLost : LevelControlBase.DieReason.GameOver_MissionWon);
	}

	public override void KillCharacter(Transform origin, LevelControlBase.DieReason reason)
	{
		this.EndGame();
	}

	public override void ReviveCharacter()
	{
		// Reviving a character that is still alive does nothing.
		if (!this.charDead)
		{
			return;
		}
		base.ReviveCharacter();
		this.lastDieReason = LevelControlBase.DieReason.GameOver_MissionWon;
		this.stats.IsImmune = false;
	}

	public override void GainPoint(Transform origin)
	{
	}

	public override void GainPoints(int total, Transform origin, bool countCombo)
	{
	}

	public override void StartQuest()
	{
	}

	public override void AnnounceQuestItem(LevelControlBase.QuestEntityType type, Transform entity, bool allowDifferent)
	{
	}

	public override LevelControlBase.QuestEntityType GetQuestEntityType(Transform hit)
	{
		return LevelControlBase.QuestEntityType.None;
	}

	protected override LevelControlBase.QuestEntityType NextRandomQuestItem
	{
		get
		{
			return LevelControlBase.QuestEntityType.None;
		}
	}
}
