namespace RoguelikeUnlimitedLevelProgression.Core;

public static class XpCurve
{
    public const int VanillaCapLevel = 20;
    /// <summary>XP threshold ceiling used for the safety bound.</summary>
    public const double FloatSafeXpCeiling = 1e30;
    /// <summary>Largest exact float32 integer: 2^24.</summary>
    public const int FloatExactIntegerLimit = 1 << 24;

    /// <summary>Finiteness check (NaN/Inf rejected).</summary>
    public static bool IsUsableNumber(double v)
        => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Usable iff floor20, transition, floor20+transition are finite
    /// double, floor20 ≥ 0, transition > 0, sum > floor20.
    /// </summary>
    public static bool CurveUsable(double floor20, double transition)
    {
        if (!IsUsableNumber(floor20) || !IsUsableNumber(transition))
            return false;
        if (floor20 < 0)
            return false;
        if (transition <= 0)
            return false;
        // The sum must exceed floor20, since a transition too small to change floor20 would make
        // every level share one threshold.
        double nextBelow = floor20 + transition;
        if (!IsUsableNumber(nextBelow))
            return false;
        if (!(nextBelow > floor20))
            return false;
        return true;
    }

    /// <summary>
    /// Example: floor20 1000, transition 500, level 23 gives 1000 + 500*3 = 2500.
    /// </summary>
    public static double Floor(double floor20, double transition, int level)
        => floor20 + transition * (level - VanillaCapLevel);

    /// <summary>
    /// XP needed per level past the vanilla cap; constant for every level.
    /// </summary>
    public static double Transition(double transition, int level)
        => transition;

    /// <summary>
    /// Real-valued level for XP on the linear curve:
    /// 20+(xp-Floor20)/Transition.
    /// </summary>
    public static double LevelFromXp(double floor20, double transition, double xp)
        => VanillaCapLevel + (xp - floor20) / transition;

    /// <summary>
    /// Integer level index: Floor(LevelFromXp), raised by one if the next
    /// threshold is already reached, then lowered while above the vanilla
    /// cap and its threshold exceeds XP.
    /// </summary>
    public static int LevelIndexFromXp(double floor20, double transition, double xp)
    {
        // Floating division can land just below a whole level; the next steps correct the index
        // against the exact thresholds.
        int idx = (int)System.Math.Floor(LevelFromXp(floor20, transition, xp));
        if (Floor(floor20, transition, idx + 1) <= xp)
            idx++;
        // The loop never goes below 20, so XP under floor20 still yields a level of at least 20
        // here.
        while (idx > VanillaCapLevel && Floor(floor20, transition, idx) > xp)
            idx--;
        return idx;
    }

    /// <summary>
    /// Safety bound level: the smallest of the level reached at
    /// FloatSafeXpCeiling, 1 + 2147483645/pointsPerLevel (int points) and
    /// 1 + 16777216/pointsPerLevel (float32 gauge), at least 21.
    /// </summary>
    public static int SafetyBoundLevel(double floor20, double transition, int pointsPerLevel)
    {
        // Example: floor20 0, transition 1e28 gives 20 + 100 = 120.
        int byXp = ClampToInt(VanillaCapLevel
                              + (FloatSafeXpCeiling - floor20) / transition);
        int byPointLimit = pointsPerLevel <= 0
            ? int.MaxValue - 2
            : ClampToInt(1 + 2147483645.0 / pointsPerLevel);
        int byGaugeLimit = pointsPerLevel <= 0
            ? int.MaxValue - 2
            : ClampToInt(1 + FloatExactIntegerLimit / (double)pointsPerLevel);
        int b = System.Math.Min(byXp, System.Math.Min(byPointLimit, byGaugeLimit));
        // The bound is never below 21, so at least one level past the vanilla cap is always
        // allowed.
        if (b < VanillaCapLevel + 1)
            b = VanillaCapLevel + 1;
        return b;
    }

    static int ClampToInt(double v)
    {
        // NaN maps to 21, the lowest bound SafetyBoundLevel permits.
        if (double.IsNaN(v))
            return VanillaCapLevel + 1;
        if (v >= int.MaxValue - 2)
            return int.MaxValue - 2;
        if (v <= 0)
            return 1;
        return (int)System.Math.Floor(v);
    }
}
