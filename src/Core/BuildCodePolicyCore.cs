namespace RoguelikeUnlimitedLevelProgression.Core
{
    /// <summary>
    /// Reasons a build-code-initiated apply does not preserve the decoded level.
    /// </summary>
    public enum BuildCodeDenial
    {
        None = 0,                 // preservation applies
        ModDisabled = 1,          // mod switch off: never enters extended progression
        TargetMissing = 2,
        NumericGuard = 3,         // bounded curve unusable / non-finite / invalid level values
        NetworkUnavailable = 4,   // multiplayer instance / no trustworthy network answer
        WrongMode = 5,            // the non-roguelike campaign mode
        VoluntaryCap = 6,         // no extended range above the vanilla cap
        NoClamp = 7,              // decoded level not above the assigned level
        SafetyBound = 8,          // no safety bound, or decoded level beyond it
    }

    public struct BuildCodeLevelInputs
    {
        public bool ModEnabled;
        public bool TargetsPresent;
        public bool CurveUsable;
        public bool NetworkKnown;          // deterministic IsMultiplayer() == false
        public bool IsRoguelikeMode;        // the campaign-wide mode itself
        public int VanillaCap;              // 20
        public int VoluntaryCap;            // 0 = no cap requested
        public int SafetyBound;             // 0 = unbounded / not yet computed
        public double BuildCodeLevel;       // decoded characters[*].Value.level
        public double AssignedLevel;        // level already applied
    }

    public static class BuildCodePolicyCore
    {
        /// <summary>
        /// Decides whether the decoded build-code level is kept rather than the assigned one.
        /// </summary>
        public static bool ShouldPreserve(in BuildCodeLevelInputs i, out BuildCodeDenial denial)
        {
            // The first failing check sets the denial, so reordering changes which reason is
            // reported.
            if (!i.ModEnabled) { denial = BuildCodeDenial.ModDisabled; return false; }
            if (!i.TargetsPresent) { denial = BuildCodeDenial.TargetMissing; return false; }
            // Non-finite levels are rejected here, before the comparisons below, where a NaN
            // decoded level would pass every test.
            if (!i.CurveUsable || !XpCurve.IsUsableNumber(i.BuildCodeLevel) || !XpCurve.IsUsableNumber(i.AssignedLevel))
            {
                denial = BuildCodeDenial.NumericGuard;
                return false;
            }
            if (!i.NetworkKnown) { denial = BuildCodeDenial.NetworkUnavailable; return false; }
            if (!i.IsRoguelikeMode) { denial = BuildCodeDenial.WrongMode; return false; }
            // A voluntary cap of 0 means none; only a cap at or under the vanilla one denies.
            if (i.VoluntaryCap > 0 && i.VoluntaryCap <= i.VanillaCap) { denial = BuildCodeDenial.VoluntaryCap; return false; }
            // Only a strict rise is preserved; a decoded level equal to the assigned one is
            // NoClamp.
            if (i.BuildCodeLevel <= i.AssignedLevel) { denial = BuildCodeDenial.NoClamp; return false; }
            // A decoded level equal to the bound is kept. Example: bound 500 keeps 500 and denies
            // 501; a bound of 0 denies all.
            if (i.SafetyBound <= 0 || i.BuildCodeLevel > i.SafetyBound) { denial = BuildCodeDenial.SafetyBound; return false; }

            denial = BuildCodeDenial.None;
            return true;
        }
    }
}
