namespace RoguelikeUnlimitedLevelProgression.Core;

public static class PolicyCore
{
    /// <summary>
    /// Effective max level: the safety bound (or vanilla max level when no
    /// bound is set), lowered to the voluntary cap, but never below the
    /// current level or, while loading, the saved level.
    /// </summary>
    public static double EffectiveMaxLevel(in AdvanceInputs i)
    {
        // A nonpositive safety bound means none is set; vanilla max level is the next fallback,
        // then 20.
        double ceiling = i.SafetyBound > 0 ? i.SafetyBound
            : (i.VanillaMaxLevel > 0 ? i.VanillaMaxLevel : XpCurve.VanillaCapLevel);
        if (i.VoluntaryCap > 0 && i.VoluntaryCap < ceiling)
            ceiling = i.VoluntaryCap;
        double level = i.Level;
        if (i.IsLoading && XpCurve.IsUsableNumber(i.SavedLoadLevel) && i.SavedLoadLevel > level)
            level = i.SavedLoadLevel;
        // Returning the current or saved level when higher keeps a loaded character from exceeding
        // the maximum it reports.
        return ceiling > level ? ceiling : level;
    }

    public static bool InExtendedScope(in AdvanceInputs i)
        => i.ModEnabled && !i.IsAi && i.IsRoguelikeCharacter
           && i.IsRoguelikeMode && !i.IsMultiplayer;

    public static bool CanAdvance(in AdvanceInputs i, out AdvanceDenial denial)
    {
        if (!InExtendedScope(i))
        {
            denial = AdvanceDenial.VanillaScope;
            // Outside the extended scope only the vanilla cap applies; the denial reason is still
            // reported even when advancing is allowed.
            return i.Level < i.VanillaCap;
        }
        // Checks run in a fixed order, so the first failing rule decides the reported denial.
        if (!i.TargetsPresent) { denial = AdvanceDenial.TargetMissing; return false; }
        if (!i.CurveUsable)
        {
            denial = AdvanceDenial.NumericGuard;
            return false;
        }
        if (!i.NextLevelRepresentable || !i.StatBudgetOk)
        {
            denial = AdvanceDenial.NumericGuard;
            return false;
        }
        // The voluntary cap is checked before the safety bound, so when both stop a level the
        // voluntary cap is reported.
        if (i.VoluntaryCap > 0 && i.Level >= i.VoluntaryCap)
        {
            denial = AdvanceDenial.VoluntaryCap;
            return false;
        }
        if (i.SafetyBound > 0 && i.Level >= i.SafetyBound)
        {
            denial = AdvanceDenial.SafetyBound;
            return false;
        }
        denial = AdvanceDenial.None;
        return true;
    }
}

public enum AdvanceDenial
{
    None,
    VanillaScope,
    ModDisabled,
    WrongCharacterScope,
    Multiplayer,
    VoluntaryCap,
    NumericGuard,
    SafetyBound,
    TargetMissing
}

/// <summary>
/// Caller fills every field; a nonpositive cap or bound means that limit is disabled.
/// </summary>
public struct AdvanceInputs
{
    public bool ModEnabled;
    public bool IsAi;
    public bool IsRoguelikeCharacter;
    public bool IsMultiplayer;
    public bool IsRoguelikeMode;
    public int Level;
    public int VanillaCap;
    public int VoluntaryCap;
    public int SafetyBound;
    /// <summary>
    /// Vanilla max level as a real number; 20 is used if nonpositive.
    /// </summary>
    public double VanillaMaxLevel;
    /// <summary>
    /// True while a save is being loaded.
    /// </summary>
    public bool IsLoading;
    /// <summary>
    /// Level read from the save while loading; ignored unless finite.
    /// </summary>
    public double SavedLoadLevel;
    public bool CurveUsable;
    public bool NextLevelRepresentable;
    public bool StatBudgetOk;
    public bool TargetsPresent;
}
