/*
 * Keeps one level's statistics for one game mode, used both as a live session record and as a
 * stored record that sessions are folded into. Gameplay events call the Announce, Gain and Score
 * methods, which bump counters, keep decaying per-minute rates and combos timed with Time.time,
 * and run CheckAchievements; new achievement bits are pushed to PlayerProfile.Current through
 * Merge. Merge with ended set moves session totals into the receiving record and zeroes them in
 * the session. ToObjectArray and the object[] constructor persist the record with a fixed slot
 * order, and GetTable renders it as value and caption pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Resembles the result of one game session regarding one specific level.</summary>
public class Statistics
{
    #region enums
    /// <summary>
    /// Chooses how AnnounceCustom combines a new value with a stored custom record; the function
    /// stored when the record is first created is the one applied afterwards, not the one passed on
    /// later calls.
    /// </summary>
    public enum MergeFunction
    {
        Reset = 0,
        Add = 1,
        Max = 2,
        Min = 3
    }
    #endregion

    #region member fiels
    /// <summary>The level this is good for.</summary>
    protected readonly Level level;

    /// <summary>The gane mode that was chosen when playing.</summary>
    protected readonly GameMode mode;

    /// <summary>
    /// Best points of a single session: Merge keeps the maximum, while totalPoints accumulates
    /// across ended sessions.
    /// </summary>
    protected int points;

    protected int totalPoints;

    /// <summary>
    /// Decaying points-per-minute gauge: it loses one sixtieth of its value per second since
    /// lastTime_Point and gains each award. Fields marked NonSerialized are left out of
    /// ToObjectArray.
    /// </summary>
    [NonSerialized]
    protected float delta_Points;

    [NonSerialized]
    protected float lastTime_Point;

    /// <summary>
    /// Length of the current points chain, counted in GainPoints and exposed through PointsCombo.
    /// </summary>
    [NonSerialized]
    protected int combo_Points;

    /// <summary>
    /// Points multiplier, valid for 30 seconds after lastTime_PointMultiplicator; values below 1
    /// read as 1.
    /// </summary>
    [NonSerialized]
    protected int multiplicator_Points;

    [NonSerialized]
    protected float lastTime_PointMultiplicator;

    protected float highestPointsPerMinute;

    protected int highestPointCombo;

    protected int highestQuestLevel;

    protected int totalTimesDied;

    /// <summary>
    /// Time.time until which deaths are not counted; zero or any past time means not immune.
    /// </summary>
    [NonSerialized]
    protected float time_Immune;

    protected int totalKicks;

    protected int totalHits;

    [NonSerialized]
    protected float delta_Hits;

    [NonSerialized]
    protected float lastTime_Hit;

    [NonSerialized]
    protected int combo_Hits;

    protected float highestHitsPerMinute;

    protected int highestHitCombo;

    protected int totalHitsIncurred;

    protected int totalShotsFired;

    protected int totalShotsHit;

    protected float totalMetersWalked;

    /// <summary>Time span the player needed to finish or to fail in total</summary>
    protected float levelTimeSpent;

    /// <summary>
    /// Zero means no best time yet; for Bonus_Sunny Merge keeps the shortest run, for other levels
    /// the longest.
    /// </summary>
    protected float levelBestTime;

    /// <summary>
    /// Time.realtimeSinceStartup at the previous AnnounceLevel call.
    /// </summary>
    [NonSerialized]
    protected float lastTime_Level;

    protected int levelTimesPlayed;

    /// <summary>
    /// Throttles the unlock check in AnnounceLevel to roughly once per second.
    /// </summary>
    [NonSerialized]
    private float lastTime_unlockChecked;

    /// <summary>
    /// Bit set of earned achievements, persisted as a ulong in slot 19.
    /// </summary>
    protected Achievements achievements;

    /// <summary>
    /// Achievements gained in the latest burst, shown by LatestAchievements for five seconds.
    /// </summary>
    [NonSerialized]
    protected Achievements lastAchievements;

    [NonSerialized]
    protected float lastTime_achievement;

    /// <summary>Custom statistical information that a level may record.</summary>
    protected Dictionary<string, object[]> custom = new Dictionary<string, object[]>();
    #endregion

    #region construction code
    public Statistics(Level level, GameMode mode)
    {
        this.level = level;
        this.mode = mode;
    }

    /// <summary>
    /// Rebuilds a record from ToObjectArray output. Slot order must match it exactly, and each slot
    /// must hold the boxed type written there, since unboxing casts throw InvalidCastException
    /// otherwise. The custom dictionary is taken over by reference.
    /// </summary>
    protected internal Statistics(object[] serialization)
    {
        this.level = (Level)(int)serialization[0];
        this.mode = (GameMode)(int)serialization[1];
        this.points = (int)serialization[2];
        this.totalPoints = (int)serialization[3];
        this.highestPointsPerMinute = (float)serialization[4];
        this.highestPointCombo = (int)serialization[5];
        this.highestQuestLevel = (int)serialization[6];
        this.totalTimesDied = (int)serialization[7];
        this.totalHits = (int)serialization[8];
        this.totalKicks = (int)serialization[9];
        this.highestHitsPerMinute = (float)serialization[10];
        this.highestHitCombo = (int)serialization[11];
        this.totalHitsIncurred = (int)serialization[12];
        this.totalShotsFired = (int)serialization[13];
        this.totalShotsHit = (int)serialization[14];
        this.totalMetersWalked = (float)serialization[15];
        this.levelTimeSpent = (float)serialization[16];
        this.levelTimesPlayed = (int)serialization[17];
        this.levelBestTime = (float)serialization[18];
        this.achievements = (Achievements)(ulong)serialization[19];
        this.custom = (Dictionary<string, object[]>)serialization[20];
    }

    /// <summary>
    /// Produces the persisted form: enums as int, achievements as ulong, and the live custom
    /// dictionary itself rather than a copy. Timing, combo and multiplier fields are not included.
    /// </summary>
    protected internal object[] ToObjectArray()
    {
        return new object[] {
            (int)level,
            (int)mode,
            points,
            totalPoints,
            highestPointsPerMinute,
            highestPointCombo,
            highestQuestLevel,
            totalTimesDied,
            totalHits,
            totalKicks,
            highestHitsPerMinute,
            highestHitCombo,
            totalHitsIncurred,
            totalShotsFired,
            totalShotsHit,
            totalMetersWalked,
            levelTimeSpent,
            levelTimesPlayed,
            levelBestTime,
            (ulong)achievements,
            this.custom
        };
    }
    #endregion

    #region properties
    /// <summary>The level this is good for.</summary>
    public Level ForLevel
    {
        get { return this.level; }
    }

    /// <summary>The gane mode that was chosen when playing.</summary>
    public GameMode Difficulty
    {
        get { return this.mode; }
    }

    public int Points
    {
        get { return this.points; }
    }

    public int LevelTotalPoints
    {
        get { return this.totalPoints; }
    }

    public float PointsPerMinute
    {
        get
        {
            // Applies the same linear decay as GainPoints without adding anything: 30 points last
            // scored 20 seconds ago read as 30 - 30/60*20 = 20, and zero after 60 seconds.
            float passedSeconds = Time.time - this.lastTime_Point;
            return Mathf.Max(0, this.delta_Points - this.delta_Points / 60 * passedSeconds);
        }
    }

    public float HighestPointsPerMinute
    {
        get { return this.highestPointsPerMinute; }
    }

    public int PointsCombo
    {
        get
        {
            // A chain counts as live for one second here, though GainPoints keeps extending it for
            // up to two seconds.
            return (Time.time - this.lastTime_Point) < 1 ? this.combo_Points : 0;
        }
    }

    /// <summary>Some object scored points that is multiplying the points. This value is multiplied by one (normal case) to get a more dynamical game.</summary>
    public int PointsMultiplicator
    {
        get
        {
            // Within 30 seconds of the last AddPointMultiplicator the stored value applies, at
            // least 1.
            if ((Time.time - this.lastTime_PointMultiplicator) < 30)
            {
                return Mathf.Max(1, this.multiplicator_Points);
            }
            {
                // Once expired, the getter itself resets the stored multiplier to 1, so reading it
                // has a side effect.
                if (this.multiplicator_Points != 1)
                {
                    this.multiplicator_Points = 1;
                }
                return 1;
            }
        }
    }

    public int HighestPointsCombo
    {
        get { return this.highestPointCombo; }
    }

    public int HighestQuestLevel
    {
        get { return this.highestQuestLevel; }
    }

    public int TotalTimesDied
    {
        get { return this.totalTimesDied; }
    }

    /// <summary>You are immune yet, because you were hit recently.</summary>
    public bool IsImmune
    {
        get
        {
            return this.time_Immune > Time.time;
        }
        // Any assignment, true or false, clears immunity by zeroing the end time.
        set
        {
            this.time_Immune = 0;
        }
    }

    public int TotalKicks
    {
        get { return this.totalKicks; }
    }

    public int TotalHitsScored
    {
        get { return this.totalHits; }
    }

    public int TotalKicksFailed
    {
        get { return this.totalKicks - this.totalHits; }
    }

    public float KickHitRatio
    {
        // Returns 0 instead of dividing by zero when nothing was kicked.
        get { return this.totalKicks == 0 ? 0 : (float)this.totalHits / this.totalKicks; }
    }

    public float HitsScoredPerMinute
    {
        get
        {
            float passedSeconds = Time.time - this.lastTime_Hit;
            // Same decay as PointsPerMinute, applied to hits since lastTime_Hit.
            return Mathf.Max(0, this.delta_Hits - this.delta_Hits / 60 * passedSeconds);
        }
    }

    public float HighestHitsScoredPerMinute
    {
        get { return this.highestHitsPerMinute; }
    }

    public int HitsScoredCombo
    {
        get
        {
            // Hit chain shows as live for three seconds; ScoreHits extends it for up to four.
            return (Time.time - this.lastTime_Hit) < 3 ? this.combo_Hits : 0;
        }
    }

    public int HighestHitsScoredCombo
    {
        get { return this.highestHitCombo; }
    }

    public int TotalHitsIncurred
    {
        get { return this.totalHitsIncurred; }
    }

    public int TotalShotsFired
    {
        get { return this.totalShotsFired; }
    }

    public int TotalShotsHit
    {
        get { return this.totalShotsHit; }
    }

    public int TotalShotsFailed
    {
        get { return this.totalShotsFired - this.totalShotsHit; }
    }

    public float ShotHitRatio
    {
        get { return this.totalShotsFired == 0 ? 0 : (float)this.totalShotsHit / this.totalShotsFired; }
    }

    public float TotalMetersWalked
    {
        get { return this.totalMetersWalked; }
    }

    /// <summary>Time span the player needed to finish or to fail in total</summary>
    public TimeSpan TimeSpentInLevel
    {
        // Whole seconds only; the int cast truncates, so 59.9 seconds show as 59.
        get { return new TimeSpan(0, 0, (int)this.levelTimeSpent); }
    }

    /// <summary>Time to unlock next level at highest level state.</summary>
    public TimeSpan TimeToUnlockNextLevel
    {
        // Delegates to the profile for this level and mode; seconds are truncated the same way.
        get { return new TimeSpan(0, 0, (int)PlayerProfile.GetPlayTimeToUnlockNextLevel(this.level, this.mode)); }
    }

    public int TimesLevelPlayed
    {
        get { return this.levelTimesPlayed; }
    }

    public bool LevelHasBestTime
    {
        // Zero marks an unset best time, so a zero-length run cannot be stored as one.
        get { return this.levelBestTime != 0; }
    }

    public TimeSpan LevelBestTime
    {
        get { return new TimeSpan(0, 0, (int)this.levelBestTime); }
    }

    public Achievements LevelAchievements
    {
        get { return this.achievements; }
    }

    public Achievements LatestAchievements
    {
        get
        {
            // Lets the interface show freshly earned achievements for five seconds after the
            // latest one.
            return (Time.time - this.lastTime_achievement) < 5 ? this.lastAchievements : Achievements.None;
        }
    }

    /// <summary>Custom statistical information that a level may record.</summary>
    public float GetCustomRecordValue(string key)
    {
        // NaN signals a missing key; otherwise slot 0 of the record holds the float value.
        return this.custom.ContainsKey(key) ? (float)this.custom[key][0] : float.NaN;
    }
    #endregion

    #region internal methods
    /// <summary>
    /// Takes the achievement bits currently met, keeps only those not yet owned, and records them:
    /// with 0b0101 owned and 0b0110 met, the new set is 0b0010.
    /// </summary>
    internal void AnnounceAchievement(Achievements currentAchievements)
    {
        if ((ulong)currentAchievements != 0)
        {
            // An empty set is first seeded from the profile, so achievements already earned
            // elsewhere are not announced again.
            if ((ulong)this.achievements == 0)
            {
                this.achievements = PlayerProfile.Current.Achievements;
            }
            Achievements newArchievements = (Achievements)(~(ulong)this.achievements & (ulong)currentAchievements);
            if ((ulong)newArchievements != 0)
            {
                // A new burst starts after five quiet seconds; within that window bits pile up so
                // they are shown together.
                if ((Time.time - this.lastTime_achievement) > 5)
                {
                    this.lastAchievements = newArchievements;
                }
                else
                {
                    this.lastAchievements = this.lastAchievements | newArchievements;
                }

                this.lastTime_achievement = Time.time;
                this.achievements = this.achievements | newArchievements;

                // Pushes only maxima and achievement bits into the profile; with ended false no
                // totals are moved.
                PlayerProfile.Current.Merge(this, false, false);
            }
        }
    }

    internal void ResetLatestAchievement()
    {
        this.lastAchievements = Achievements.None;
    }

    internal int GainPoint()
    {
        return this.GainPoint(true);
    }

    internal int GainPoint(bool allowCombo)
    {
        // With combos allowed, the award grows with the chain: at PointsCombo 2 this scores 3
        // points before the multiplier.
        return this.GainPoints(allowCombo ? this.PointsCombo + 1 : 1, allowCombo);
    }

    internal int GainPoints(int number, bool countCombo)
    {
        // Zero or negative amounts are ignored and report 0 awarded.
        if (number <= 0)
        {
            return 0;
        }

        // The multiplier is applied before anything is recorded, so totals, rate and return value
        // all include it.
        number *= this.PointsMultiplicator;

        this.points += number;
        this.totalPoints += number;

        float now = Time.time;
        float passedSeconds = now - this.lastTime_Point;
        // Points within two seconds extend the chain only when countCombo is set; after a longer
        // gap the chain restarts at 0.
        if (passedSeconds < 2)
        {
            if (countCombo)
            {
                this.highestPointCombo = Mathf.Max(this.highestPointCombo, ++this.combo_Points);
            }
        }
        else
        {
            this.combo_Points = 0;
        }

        // Decays the rate by elapsed time, then adds the award: 30 points decayed over 20 seconds
        // is 20, plus 5 gives 25.
        this.delta_Points = Mathf.Max(0f, this.delta_Points - this.delta_Points / 60 * passedSeconds) + number;
        this.highestPointsPerMinute = Mathf.Max(this.delta_Points, this.highestPointsPerMinute);
        this.lastTime_Point = now;

        // Point awards also check level unlocks, unlike quest and hit updates.
        this.CheckAchievements(true);
        return number;
    }

    internal void AddPointMultiplicator()
    {
        // Builds on the effective multiplier, so an expired one restarts at 2 rather than
        // continuing from the stale value.
        this.multiplicator_Points = this.PointsMultiplicator + 1;
        this.lastTime_PointMultiplicator = Time.time;
    }

    internal void AnnounceQuestLevel(int level)
    {
        this.highestQuestLevel = Mathf.Max(this.highestQuestLevel, level);

        this.CheckAchievements(false);
    }

    internal void AnnounceDied()
    {
        // Deaths during the immunity window are not counted; each counted death grants five
        // seconds of immunity.
        if (!this.IsImmune)
        {
            this.totalTimesDied++;

            this.SetImmune(5);
        }
    }

    internal void SetImmune(float deltatime)
    {
        this.time_Immune = Time.time + deltatime;
    }

    internal void AnnounceKick()
    {
        this.totalKicks++;
    }

    internal void ScoreHit()
    {
        this.ScoreHits(this.HitsScoredCombo + 1);
    }

    internal void ScoreHits(int number)
    {
        if (number <= 0)
        {
            return;
        }

        this.totalHits += number;

        float now = Time.time;
        float passedSeconds = now - this.lastTime_Hit;
        // Unlike GainPoints, every hit within four seconds extends the chain.
        if (passedSeconds < 4)
        {
            this.combo_Hits++;
            this.highestHitCombo = Mathf.Max(this.highestHitCombo, this.combo_Hits);
        }
        else
        {
            this.combo_Hits = 0;
        }

        this.delta_Hits = Mathf.Max(0f, this.delta_Hits - this.delta_Hits / 60 * passedSeconds) + number;
        this.highestHitsPerMinute = Mathf.Max(this.delta_Hits, this.highestHitsPerMinute);
        this.lastTime_Hit = now;

        this.CheckAchievements(false);
    }

    internal void IncurHit()
    {
        this.totalHitsIncurred++;
    }

    internal void AnnounceShotFired()
    {
        this.totalShotsFired++;
    }

    internal void AnnounceShotHit(bool announceHitScored)
    {
        this.totalShotsHit++;

        if (announceHitScored)
        {
            this.ScoreHit();
        }
    }

    internal void AnnounceTravel(float meters)
    {
        // Direction is ignored; negative distances count as positive.
        this.totalMetersWalked += Mathf.Abs(meters);
    }

    internal void AnnounceLevel()
    {
        // Uses real time, which Time.timeScale does not affect.
        float passed = Time.realtimeSinceStartup;
        float passedSeconds = passed - this.lastTime_Level;
        // Only gaps under one second are counted, so the first call and any longer stall add
        // nothing; the first counted step marks the level as played once.
        if (passedSeconds > 0 && passedSeconds < 1)
        {
            this.levelTimeSpent += passedSeconds;

            if (this.levelTimesPlayed == 0)
            {
                this.levelTimesPlayed = 1;
            }
        }
        this.lastTime_Level = passed;

        // Every second check for level unlocking
        if ((passed - this.lastTime_unlockChecked) > 1)
        {
            this.lastTime_unlockChecked = passed;

            this.CheckAchievements(true);
        }
    }

    internal bool AnnounceCustom(string key, float value, MergeFunction mergeFunc, string unit = null, string caption = null)
    {
        return this.AnnounceCustom(key, value, mergeFunc, unit, caption, null);
    }

    /// <summary>
    /// Records a custom value and reports whether the stored value changed. Unit and caption are
    /// only taken when the record is created; later calls replace the value and display text.
    /// </summary>
    internal bool AnnounceCustom(string key, float value, MergeFunction mergeFunc, string unit, string caption, string displayValue)
    {
        if (this.custom.ContainsKey(key))
        {
            object[] record = this.custom[key];

            float prevValue = (float)record[0];
            // A stored NaN or infinity is always overwritten, whatever the merge function.
            if (float.IsNaN(prevValue) || float.IsInfinity(prevValue))
            {
                record[0] = value;
                record[4] = displayValue;
                return true;
            }
            switch ((MergeFunction)(int)record[1])
            {
                case MergeFunction.Reset:
                // Stored function values outside the enum fall back to Reset behaviour.
                default:
                    record[0] = value;
                    record[4] = displayValue;
                    return true;

                case MergeFunction.Add:
                    record[0] = prevValue + value;
                    record[4] = displayValue;
                    return true;

                case MergeFunction.Max:
                    // Ties count as an update, so an equal value still replaces the display text
                    // and returns true.
                    if (prevValue <= value)
                    {
                        record[0] = value;
                        record[4] = displayValue;
                        return true;
                    }
                    return false;

                case MergeFunction.Min:
                    if (prevValue >= value)
                    {
                        record[0] = value;
                        record[4] = displayValue;
                        return true;
                    }
                    return false;
            }

        }
        // Record layout: value, merge function as int, unit, caption, display value; GetTable and
        // Merge read these slots by index.
        this.custom[key] = new object[] { value, (int)mergeFunc, unit, caption, displayValue };
        return true;
    }

    protected internal void CheckAchievements(bool checkUnlock)
    {
        // Achievements from AchievementsEngine are announced first, whether or not unlocks are
        // checked.
        this.AnnounceAchievement(AchievementsEngine.Check(this));

        if (checkUnlock)
        {
            // Walks the Level enum from EndScene down to Sunny by value; levels in that range
            // without a case announce nothing.
            for (Level i = Level.EndScene; i >= Level.Sunny; i--)
            {
                if (!PlayerProfile.Current.IsUnlocked(i) && PlayerProfile.Current.IsUnlocking(i, this.level, this.Points, this.TimeSpentInLevel))
                {
                    switch (i)
                    {
                        case Level.EndScene:
                            { this.AnnounceAchievement(Achievements.You_Win_The_Game); } break;

                        case Level.Winter:
                            { this.AnnounceAchievement(Achievements.Winter_Unlocked); } break;

                        case Level.Medieval:
                            { this.AnnounceAchievement(Achievements.Medieval_Unlocked); } break;

                        case Level.Seabed:
                            { this.AnnounceAchievement(Achievements.Seabed_Unlocked); } break;

                        case Level.Midnight:
                            { this.AnnounceAchievement(Achievements.Midnight_Unlocked); } break;

                        case Level.Sunny:
                            { this.AnnounceAchievement(Achievements.Sunny_Unlocked); } break;
                    }
                }
            }

            // Each main level from Sunny to Winter has its bonus level six enum values later, and
            // only that one is checked.
            if (this.level >= Level.Sunny && this.level <= Level.Winter)
            {
                Level i = (Level)((int)this.level + 6);
                if (!PlayerProfile.Current.IsUnlocked(i) && PlayerProfile.Current.IsUnlocking(i, this.level, this.Points, this.TimeSpentInLevel))
                {
                    switch (i)
                    {
                        case Level.Bonus_Winter:
                            { this.AnnounceAchievement(Achievements.Bonus_Winter_Unlocked); } break;

                        case Level.Bonus_Medieval:
                            { this.AnnounceAchievement(Achievements.Bonus_Medieval_Unlocked); } break;

                        case Level.Bonus_Seabed:
                            { this.AnnounceAchievement(Achievements.Bonus_Seabed_Unlocked); } break;

                        case Level.Bonus_Midnight:
                            { this.AnnounceAchievement(Achievements.Bonus_Midnight_Unlocked); } break;

                        case Level.Bonus_Sunny:
                            { this.AnnounceAchievement(Achievements.Bonus_Sunny_Unlocked); } break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Folds a session into this stored record; with ended set counters are moved, otherwise only
    /// points, maxima and achievements are merged.
    /// </summary>
    protected internal void Merge(Statistics session, bool ended, bool successfully)
    {
        if (this.level != session.level)
        {
            throw new ArgumentException("Cannot merge stats for different levels.");
        }

        // Keeps the best single session and is read before the session's points are zeroed below.
        this.points = Mathf.Max(this.points, session.points);
        if (ended)
        {
            // Each counter is moved and zeroed in the session, so merging the same session again
            // adds nothing twice.
            this.levelTimesPlayed += session.levelTimesPlayed;
            session.levelTimesPlayed = 0;
            // Because && binds tighter than ||, a best time is updated after a success, or for any
            // level but Bonus_Sunny while none is set yet.
            if (successfully || this.levelBestTime == 0 && this.level != Level.Bonus_Sunny)
            {
                if (session.levelTimeSpent > 0)
                {
                    if (this.level == Level.Bonus_Sunny)
                    {
                        // Bonus_Sunny keeps the shortest run: best 40 and session 35 give 35; a
                        // first run is taken as is.
                        this.levelBestTime = this.levelBestTime == 0 ? session.levelTimeSpent : Mathf.Min(this.levelBestTime, session.levelTimeSpent);
                    }
                    else
                    {
                        // Other levels keep the longest time spent.
                        this.levelBestTime = Mathf.Max(this.levelBestTime, session.levelTimeSpent);
                    }
                }
            }
            this.totalPoints += session.points;
            session.points = 0;
            this.totalMetersWalked += session.totalMetersWalked;
            session.totalMetersWalked = 0;
            this.levelTimeSpent += session.levelTimeSpent;
            session.levelTimeSpent = 0;
            this.totalTimesDied += session.totalTimesDied;
            session.totalTimesDied = 0;
            this.totalKicks += session.totalKicks;
            session.totalKicks = 0;
            this.totalHits += session.totalHits;
            session.totalHits = 0;
            this.totalHitsIncurred += session.totalHitsIncurred;
            session.totalHitsIncurred = 0;
            this.totalShotsFired += session.totalShotsFired;
            session.totalShotsFired = 0;
            this.totalShotsHit += session.totalShotsHit;
            session.totalShotsHit = 0;

            // Custom records go through AnnounceCustom, so each combines with this record's stored
            // merge function.
            foreach (string key in session.custom.Keys)
            {
                object[] record = session.custom[key];
                this.AnnounceCustom(key, (float)record[0], (MergeFunction)(int)record[1], (string)record[2], (string)record[3], (string)record[4]);
            }
            session.custom.Clear();
        }
        // These maxima and the achievement union apply whether or not the session ended.
        this.highestPointsPerMinute = Mathf.Max(this.highestPointsPerMinute, session.highestPointsPerMinute);
        this.highestPointCombo = Mathf.Max(this.highestPointCombo, session.highestPointCombo);
        this.highestQuestLevel = Mathf.Max(this.highestQuestLevel, session.highestQuestLevel);
        this.highestHitsPerMinute = Mathf.Max(this.highestHitsPerMinute, session.highestHitsPerMinute);
        this.highestHitCombo = Mathf.Max(this.highestHitCombo, session.highestHitCombo);
        this.achievements = this.achievements | session.achievements;
    }
    #endregion

    /// <summary>
    /// Returns pairs whose Key is the displayed value and Value the caption, in a fixed display
    /// order; isInGame swaps several captions and drops the best-time row.
    /// </summary>
    public KeyValuePair<string, string>[] GetTable(bool withBestTime, bool extendedInfo, bool withCustom, bool isInGame = false)
    {
        List<KeyValuePair<string, string>> table = new List<KeyValuePair<string, string>>(16);

        if (withCustom)
        {
            // Custom
            foreach (string key in this.custom.Keys)
            {
                object[] record = this.custom[key];
                float value = (float)record[0];
                string unit = (string)record[2];
                string caption = (string)record[3];
                string displayVal = (string)record[4];
                // Custom records without a caption are never shown.
                if (String.IsNullOrEmpty(caption))
                {
                    continue;
                }
                // Preset display text wins; otherwise the value is rounded and suffixed with its
                // unit, and 0 or NaN rows are skipped.
                if (!string.IsNullOrEmpty(displayVal))
                {
                    table.Add(new KeyValuePair<string, string>(displayVal, caption));
                }
                else if (value != 0 && !float.IsNaN(value))
                {
                    table.Add(new KeyValuePair<string, string>(
                        Mathf.RoundToInt(value).ToString() + unit,
                        isInGame ? caption.Replace('\n', ' ') : caption));
                }
            }
        }

        if (withBestTime && !isInGame)
        {
            // Most important facts
            table.Add(new KeyValuePair<string, string>(
                LevelControlBase.FormatTimeSpan((int)this.levelBestTime, Localized.Get(ResItem.NoTimePrefix)),
                Localized.Get(ResItem.StatsBestTime)));
        }

        if (this.points > 0)
        {
            table.Add(new KeyValuePair<string, string>(
                points.ToString(),
                isInGame ? Localized.Get(ResItem.StatsPointsCollected) : Localized.Get(ResItem.StatsPointsBest)));
        }

        if (this.highestQuestLevel > 0)
        {
            table.Add(new KeyValuePair<string, string>(highestQuestLevel.ToString(), Localized.Get(ResItem.StatsQuestLevel)));
        }

        if (extendedInfo)
        {
            if (this.highestPointsPerMinute > 0)
            {
                table.Add(new KeyValuePair<string, string>(
                    Mathf.FloorToInt(highestPointsPerMinute).ToString(),
                    Localized.Get(ResItem.StatsPointsPerMin)));
            }
            if (this.highestPointCombo > 0)
            {
                table.Add(new KeyValuePair<string, string>(highestPointCombo.ToString() + " x", Localized.Get(ResItem.StatsPointCombo)));
            }

            if (this.highestHitsPerMinute > 0)
            {
                table.Add(new KeyValuePair<string, string>(
                    Mathf.FloorToInt(highestHitsPerMinute).ToString(),
                    Localized.Get(ResItem.StatsHitsPerMin)));
            }
            if (this.highestHitCombo > 0)
            {
                table.Add(new KeyValuePair<string, string>(highestHitCombo.ToString() + " x", Localized.Get(ResItem.StatsHitCombo)));
            }
        }

        // Play count and total time appear only after more than one play.
        if (this.levelTimesPlayed > 1)
        {
            table.Add(new KeyValuePair<string, string>(levelTimesPlayed.ToString() + " x", Localized.Get(ResItem.StatsPlayedTimes)));
        }

        if (this.levelTimeSpent > 0 && this.levelTimesPlayed > 1)
        {
            table.Add(new KeyValuePair<string, string>(LevelControlBase.FormatTimeSpan((int)levelTimeSpent, Localized.Get(ResItem.NoTime)), Localized.Get(ResItem.StatsTotalTime)));
        }
        if (this.totalPoints > 0)
        {
            table.Add(new KeyValuePair<string, string>(totalPoints.ToString(), Localized.Get(ResItem.StatsTotalPoints)));
        }
        // Average deaths per play, rounded up: 5 deaths over 2 plays shows 3.
        if (extendedInfo && this.levelTimesPlayed > 1 && this.totalTimesDied > 0)
        {
            table.Add(new KeyValuePair<string, string>(
                levelTimesPlayed == 0 ? "-" : (Mathf.CeilToInt((float)totalTimesDied / (float)levelTimesPlayed)).ToString(),
                isInGame ? Localized.Get(ResItem.StatsTimesDied) : Localized.Get(ResItem.StatsTimesDiedAvg)));
        }

        // Hit rate as a truncated percentage: 7 hits from 10 kicks show 70%.
        if (extendedInfo && this.totalKicks > 0)
        {
            table.Add(new KeyValuePair<string, string>(
                totalKicks == 0 ? "-" : (int)((float)totalHits / (float)totalKicks * 100) + "%",
                Localized.Get(ResItem.StatsHitRateAvg)));
        }

        if (extendedInfo && this.totalHitsIncurred > 0)
        {
            // Shows hits scored against hits incurred, joined by the localized ratio character.
            table.Add(new KeyValuePair<string, string>(totalHits.ToString() + Localized.Get(ResItem.RatioChar) + totalHitsIncurred.ToString(), Localized.Get(ResItem.StatsKickHitRatio)));
        }

        if (extendedInfo && this.totalShotsFired > 0)
        {
            table.Add(new KeyValuePair<string, string>(
                totalShotsFired == 0 ? "-" : (int)((float)totalShotsHit / (float)totalShotsFired * 100) + "%",
                Localized.Get(ResItem.StatsShootingAccuracy)));
        }

        if (extendedInfo && this.TotalMetersWalked > 0)
        {
            table.Add(
                new KeyValuePair<string, string>(
                    Mathf.FloorToInt(this.totalMetersWalked).ToString() + " m",
                    isInGame ? Localized.Get(ResItem.StatsWalked) : Localized.Get(ResItem.StatsWalkedTotal)));
        }

        // Never returns an empty table; total time is the fallback row.
        if (table.Count == 0)
        {
            table.Add(new KeyValuePair<string, string>(
                LevelControlBase.FormatTimeSpan((int)levelTimeSpent, Localized.Get(ResItem.NoTime)),
                Localized.Get(ResItem.StatsTotalTime)));
        }

        return table.ToArray();
    }
}
