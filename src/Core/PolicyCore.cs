namespace RoguelikeUnlimitedLevelProgression.Core
{
    /// <summary>
    /// Reasons an advance is denied. Distinct values for distinct observable causes.
    /// </summary>
    public enum AdvanceDenial
    {
        None = 0,
        VanillaScope = 1,           // out of scope: enemy, non-roguelike character, solo roguelike, etc.
        ModDisabled = 2,
        WrongCharacterScope = 3,
        VoluntaryCap = 5,
        NumericGuard = 6,
        SafetyBound = 7,
        TargetMissing = 8,
    }

    public struct AdvanceInputs
    {
        public bool ModEnabled;
        public bool IsAi;
        public bool IsRoguelikeCharacter;   // RoguelikeMode script present OR lives under scene Roguelike
        public bool NetworkKnown;           // not a networked/multiplayer instance
        public bool IsMultiplayer;
        public bool IsRoguelikeMode;        // the campaign-wide mode itself
        public int Level;                   // current character level P
        public int VanillaCap;              // 20
        public int VoluntaryCap;            // 0 = no cap requested
        public int SafetyBound;             // 0 = unbounded / not yet computed
        public double VanillaMaxLevel;      // 20.0
        public bool IsLoading;
        public double SavedLoadLevel;       // 0 when absent
        public bool CurveUsable;            // floor(20) and transition usable, transition > 0
        public bool NextLevelRepresentable; // the level P+1 is a usable in-range level
        public bool StatBudgetOk;           // PointsPerLevel > 0
        public bool TargetsPresent;         // receiver + originals present
    }

    public static class PolicyCore
    {
        /// <summary>Whether the extended progression applies to this character.</summary>
        public static bool InExtendedScope(in AdvanceInputs i)
        {
            return i.ModEnabled && !i.IsAi && i.IsRoguelikeCharacter && i.IsRoguelikeMode
                   && !i.IsMultiplayer;   // networked instance implies multiplayer -> excluded
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the denial. Out of scope, the
        /// denial stays VanillaScope even when the vanilla gate returns true, so callers must test
        /// the return value.
        /// </summary>
        public static bool CanAdvance(in AdvanceInputs i, out AdvanceDenial denial)
        {
            if (!InExtendedScope(i))
            {
                denial = AdvanceDenial.VanillaScope;
                // Vanilla scope: basic XP cap 20 gate preserved.
                return i.Level < i.VanillaCap;
            }
            if (!i.TargetsPresent) { denial = AdvanceDenial.TargetMissing; return false; }
            if (!i.CurveUsable) { denial = AdvanceDenial.NumericGuard; return false; }
            if (!i.NextLevelRepresentable || !i.StatBudgetOk) { denial = AdvanceDenial.NumericGuard; return false; }
            // A voluntary cap of 0 means none. It is tested before the safety bound, so a level at
            // both limits reports VoluntaryCap.
            if (i.VoluntaryCap > 0 && i.Level >= i.VoluntaryCap) { denial = AdvanceDenial.VoluntaryCap; return false; }
            if (i.SafetyBound > 0 && i.Level >= i.SafetyBound) { denial = AdvanceDenial.SafetyBound; return false; }

            denial = AdvanceDenial.None;
            return true;
        }

        /// <summary>
        /// Effective max level used by the stat multipliers' clamp.
        /// Never below the current/loaded level P.
        /// </summary>
        public static double EffectiveMaxLevel(in AdvanceInputs i)
        {
            double raw = i.SafetyBound > 0 ? i.SafetyBound
                         : (i.VanillaMaxLevel > 0 ? i.VanillaMaxLevel : XpCurve.VanillaCapLevel);
            // The voluntary cap can only lower the bound. Safety falls back to VanillaMaxLevel,
            // then to 20.
            if (i.VoluntaryCap > 0 && i.VoluntaryCap < raw) raw = i.VoluntaryCap;

            // The result never drops below the current level, or below a larger saved level while
            // loading. Example: safety 30, cap 25, level 27 gives 27.
            double floor = i.Level;
            if (i.IsLoading && XpCurve.IsUsableNumber(i.SavedLoadLevel) && i.SavedLoadLevel > floor)
                floor = i.SavedLoadLevel;

            return raw > floor ? raw : floor;
        }
    }
}
