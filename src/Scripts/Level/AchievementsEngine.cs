/// <summary>
/// Maps the combo counters in the statistics to achievement flags, combining one flag from each
/// counter. Points combos of exactly 6, 10 or 15 count, as do hit combos of exactly 3, 6, 9 or 12,
/// where 9 and 12 both give Alpha_Dog. Any other values add nothing, so the result can be None.
/// </summary>
public static class AchievementsEngine
{
    public static Achievements Check(Statistics s)
    {
        Achievements ret = Achievements.None;

        switch (s.PointsCombo)
        {
            case 6:
                ret |= Achievements.Fast_Scorer;
                break;
            case 10:
                ret |= Achievements.Star_Hunter;
                break;
            case 15:
                ret |= Achievements.Scoring_Champion;
                break;
        }

        switch (s.HitsScoredCombo)
        {
            case 3:
                ret |= Achievements.Strong_Hand;
                break;
            case 6:
                ret |= Achievements.Iron_Fist;
                break;
            case 9:
            case 12:
                ret |= Achievements.Alpha_Dog;
                break;
        }

        return ret;
    }
}
