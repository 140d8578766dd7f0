/*
 * Shared behaviour for in-level message screens such as pause, continue and game over. On enable
 * it finds the level controller and builds a list of stat rows, with the time of this run put
 * first, and shows the first row. Update then cycles through the rows with a fade, timed on real
 * time. Button actions close the screen, resume and revive, chain to the Next screen, leave to the
 * play menu or restart the level. Subclasses override OnEnable or SceneAction and call the base to
 * keep this flow.
 */
using System.Collections.Generic;
using UnityEngine;
using DieReason = LevelControlBase.DieReason;

public abstract class GUIMessageBase : MenuControlBase
{
    public GUIText StatsScoreValue;
    public GUIText StatsScoreUnit;
    public GUIText StatsTotalPoints;
    public GUIText StatsTotalPointsUnit;
    /// <summary>
    /// Screen shown by NEXT; when it is unset or points to this screen, NEXT behaves as CONTINUE.
    /// </summary>
    public GUIMessageBase Next;

    protected LevelControlBase level;
    protected float enabledTime;
    /// <summary>
    /// Rows of (value, unit) text shown in turn; it stays null until OnEnable runs with both score
    /// labels assigned, and Update checks for that.
    /// </summary>
    private List<KeyValuePair<string, string>> scores;
    private int scoreIndex;
    private float nextScoreTime;
    private Color clrBlendValue, clrBlendUnit, clrTransparent;

    protected LevelControlBase Level
    {
        get
        {
            // Looks the controller up once and caches it in level; a null result is looked up
            // again on the next access.
            return level ?? (level = FindObjectOfType(typeof(LevelControlBase)) as LevelControlBase);
        }
    }

    public override bool IsStandaloneScene
    {
        get
        {
            return false;
        }
    }
    protected override void Awake()
    {
        // Returns early once initialized is set, so the setup below runs once.
        if (initialized)
            return;

        ButtonPressDepth = 2;
        // Colours are taken from the materials before any fade changes them, so Update can lerp
        // back to the authored colours; a missing label falls back to black.
        clrBlendValue = StatsScoreValue ? StatsScoreValue.material.color : Color.black;
        clrBlendUnit = StatsScoreUnit ? StatsScoreUnit.material.color : Color.black;
        clrTransparent = new Color(0, 0, 0, 0);

        base.Awake();
        Localized.LocalizeSceneElements(transform);
        DownscaleAllSceneGuiTexturesAndGuiTextsIfNecessary(transform,
            out uiDownScaleX, out uiDownScaleY, out uiDownScaleA);
    }

    protected override void OnEnable()
    {
        // Game time at enabling, which subclasses use to time automatic actions.
        enabledTime = Time.time;
        base.OnEnable();

        if (!this.Level)
            return;

        if (StatsScoreValue && StatsScoreUnit)
        {
            scores = new List<KeyValuePair<string, string>>(this.Level.CurrentStats.GetTable(false, true, true, true));

            // The first row shows this run's time. On a new highscore it is labelled as the best
            // time. Otherwise it is followed by " / " and the saved best when one exists, or shown
            // alone.
            if (level.IsNewHighscore)
            {
                scores.Insert(0, new KeyValuePair<string, string>(
                    LevelControlBase.FormatTimeSpan(this.Level.CurrentStats.TimeSpentInLevel) + " (" + Localized.Get(ResItem.StatsBestTime) + ")",
                    Localized.Get(ResItem.StatsPlayedNow)));
            }
            else
            {
                Statistics savedStats = PlayerProfile.Current.GetHighscore(this.Level.Level);

                if (savedStats.LevelHasBestTime)
                {
                    scores.Insert(0, new KeyValuePair<string, string>(
                        LevelControlBase.FormatTimeSpan(this.Level.CurrentStats.TimeSpentInLevel) + (savedStats.LevelHasBestTime ? " / " + LevelControlBase.FormatTimeSpan(savedStats.LevelBestTime) : string.Empty),
                        Localized.Get(ResItem.StatsPlayedNow)));
                }
                else
                {
                    scores.Insert(0, new KeyValuePair<string, string>(
                        LevelControlBase.FormatTimeSpan(this.Level.CurrentStats.TimeSpentInLevel),
                        Localized.Get(ResItem.StatsPlayedNow)));
                }
            }

            scoreIndex = 0;
            // The first row stays 5 seconds and later rows 4 each (see Update); real time keeps
            // the rotation going while game time is scaled.
            nextScoreTime = Time.realtimeSinceStartup + 5;

            StatsScoreValue.material.color = clrBlendValue;
            StatsScoreUnit.material.color = clrBlendUnit;
            StatsScoreValue.text = scores[scoreIndex].Key;
            StatsScoreUnit.text = scores[scoreIndex].Value;
        }

        if (StatsTotalPoints)
            StatsTotalPoints.text = (PlayerProfile.Current.Coins + this.Level.CurrentStats.Points).ToString();

        if (StatsTotalPointsUnit)
            StatsTotalPointsUnit.text = Localized.Get(ResItem.StatsTotalPoints);
    }

    protected override void Update()
    {
        base.Update();

        if (StatsScoreValue && StatsScoreUnit && scores != null)
        {
            if (Time.realtimeSinceStartup > nextScoreTime)
            {
                nextScoreTime = Time.realtimeSinceStartup + 4;
                // Wraps back to the first row, e.g. with 3 rows the index goes 0, 1, 2, 0.
                scoreIndex = (scoreIndex + 1) % scores.Count;
                StatsScoreValue.text = scores[scoreIndex].Key;
                StatsScoreUnit.text = scores[scoreIndex].Value;
            }

            // During the last 0.5 s before a switch the labels fade toward transparent, then back
            // toward the original colours; lerping 15% per frame makes both changes gradual. With
            // a single row there is no fade.
            bool fadeOut = ((nextScoreTime - Time.realtimeSinceStartup) < 0.5f) && scores.Count > 1;
            StatsScoreValue.material.color = Color.Lerp(StatsScoreValue.material.color, fadeOut ? clrTransparent : clrBlendValue, .15f);
            StatsScoreUnit.material.color = Color.Lerp(StatsScoreUnit.material.color, fadeOut ? clrTransparent : clrBlendUnit, .15f);
        }
    }

    protected internal override bool SceneAction(string action, float deltatime)
    {
        switch (action)
        {
            case "CLOSE":
                gameObject.SetActiveRecursively(false);
                return true;

            case "CONTINUE":
                gameObject.SetActiveRecursively(false);
                // Resumes only when paused, then revives the character.
                if (this.Level.Paused)
                    this.Level.Resume();
                level.ReviveCharacter();
                return true;

            case "NEXT":
                if (Next && Next != this)
                {
                    gameObject.SetActiveRecursively(false);
                    Next.gameObject.SetActiveRecursively(true);
                    return true;
                }
                // Without a distinct Next screen this falls through to CONTINUE.
                return SceneAction("CONTINUE", deltatime);

            case "LEAVE":
                gameObject.SetActiveRecursively(false);
                this.Level.SwitchLevel("X_Menu_Play");
                return true;

            case "RESTART":
                gameObject.SetActiveRecursively(false);
                this.Level.SwitchLevel(this.Level.Level);
                return true;
        }
        // Other actions go to the base menu handling.
        return base.SceneAction(action, deltatime);
    }
}
