using System;

namespace RoguelikeUnlimitedLevelProgression.Core
{
    /// <summary>
    /// Pure numeric heart of the beyond-20 XP extension. No game references: every function
    /// operates on plain doubles/ints so it is ready-to-run unit-testable.
    ///
    /// All level and XP boundary arithmetic is performed in double.
    /// </summary>
    public static class XpCurve
    {
        public const int VanillaCapLevel = 20;

        /// <summary>
        /// Per-level floors are represented as float; anything at or above this cumulative XP
        /// total is not safely representable and is not written as a break floor.
        /// </summary>
        public const double FloatSafeXpCeiling = 1.0e30;

        /// <summary>
        /// float's exact integer representation limit (2^24).
        /// </summary>
        public const int FloatExactIntegerLimit = 16777216; // 2^24

        /// <summary>
        /// Curve is usable iff both inputs are finite numbers and transition is strictly
        /// positive. Everything else (including NaN, infinity, 0 or negative transition)
        /// falls back to vanilla behaviour.
        /// </summary>
        public static bool CurveUsable(double floor20, double transition)
        {
            if (!IsUsableNumber(floor20) || !IsUsableNumber(transition)) return false;
            if (floor20 < 0.0) return false;
            if (transition <= 0.0) return false;

            // Also rejects a transition too small to change floor20 at double precision. Example:
            // 1e20 + 1 equals 1e20, so it is unusable.
            var floor21 = floor20 + transition;
            if (!IsUsableNumber(floor21)) return false;
            if (!(floor21 > floor20)) return false;

            return true;
        }

        public static bool IsUsableNumber(double v)
        {
            return !(double.IsNaN(v) || double.IsInfinity(v));
        }

        /// <summary>
        /// Cumulative XP floor for entering character level <paramref name="level"/> (P).
        /// floor(P) = floor(20) + transition * (P - 20). Performed in double; never
        /// truncates a negative fraction toward zero.
        /// </summary>
        public static double Floor(double floor20, double transition, int level)
        {
            // Levels below 20 extrapolate below floor20. Example: floor20 1000, transition 50,
            // level 23 gives 1150.
            return floor20 + transition * (level - VanillaCapLevel);
        }

        /// <summary>
        /// Per-level XP cost for leaving level <paramref name="level"/>. Constant at
        /// <paramref name="transition"/> across the entire extended range.
        /// </summary>
        public static double Transition(double transition, int level)
        {
            // The level is ignored; every extended level costs the same.
            return transition;
        }

        /// <summary>
        /// Inverse of <see cref="Floor(double,double,int)"/>: the level an XP total P sits
        /// at, as a continuous value: 20 + (xp - floor20) / transition.
        /// </summary>
        public static double LevelFromXp(double floor20, double transition, double xp)
        {
            // Needs a usable curve: a transition of 0 divides to infinity or NaN.
            return VanillaCapLevel + (xp - floor20) / transition;
        }

        /// <summary>
        /// Integer level index for XP total <paramref name="xp"/>: the level whose band
        /// contains xp. Corrected upward/downward against floor() to absorb float rounding
        /// at band boundaries.
        /// </summary>
        public static int LevelIndexFromXp(double floor20, double transition, double xp)
        {
            // Example: floor20 1000, transition 50, xp 1149 gives 22.98, so 22; floor(23) is 1150,
            // above xp, so no nudge up.
            var candidate = (int)Math.Floor(LevelFromXp(floor20, transition, xp));

            // Nudge up once if the next level's floor is already reached.
            if (Floor(floor20, transition, candidate + 1) <= xp)
            {
                candidate++;
            }
            // Nudge down while this candidate's floor exceeds xp.
            while (candidate > VanillaCapLevel && Floor(floor20, transition, candidate) > xp)
            {
                candidate--;
            }
            return candidate;
        }

        /// <summary>
        /// Smallest integer safety bound P0 across these limits:
        ///   - cumulative XP beyond FloatSafeXpCeiling
        ///   - float exact-integer limit divided by pointsPerLevel
        ///   - int range divided by pointsPerLevel
        /// Every returned bound is kept at or above VanillaCapLevel + 1 so the companion
        /// requires at least one strictly beyond-20 advance.
        /// </summary>
        public static int SafetyBoundLevel(double floor20, double transition, int pointsPerLevel)
        {
            // Largest P with floor(P) <= FloatSafeXpCeiling:
            //   floor(20) + transition*(P-20) <= ceiling  =>  P <= 20 + (ceiling - floor(20))/transition
            int xpRangeBound = ClampToInt(
                VanillaCapLevel + (FloatSafeXpCeiling - floor20) / transition);

            // Bound from the float exact-integer limit per point of level.
            int multiplierBound = pointsPerLevel > 0
                ? ClampToInt(1.0 + (double)FloatExactIntegerLimit / pointsPerLevel)
                : int.MaxValue - 2;

            // Bound from the int range per point of level.
            int exactRepresentationBound = pointsPerLevel > 0
                ? ClampToInt(1.0 + (double)(int.MaxValue - 2) / pointsPerLevel)
                : int.MaxValue - 2;

            // Example: floor20 1000, transition 50, 10 points per level: the XP bound saturates,
            // the float bound is 1677722, the int bound 214748365, so the result is 1677722.
            int p0 = Math.Min(xpRangeBound, Math.Min(multiplierBound, exactRepresentationBound));
            // Never collapse below vanilla-cap + 1: P nominally reaching 21 is the smallest meaningful bound.
            if (p0 < VanillaCapLevel + 1) p0 = VanillaCapLevel + 1;
            return p0;
        }

        private static int ClampToInt(double v)
        {
            // NaN maps to 21 and values at or below 0 to 1; the caller lifts any result under 21
            // to 21. Large values saturate at int.MaxValue - 2.
            if (double.IsNaN(v)) return VanillaCapLevel + 1;
            if (v >= int.MaxValue - 2) return int.MaxValue - 2;
            if (v <= 0.0) return 1;
            return (int)Math.Floor(v);
        }
    }
}
