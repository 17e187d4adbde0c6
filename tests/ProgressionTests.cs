/*
 * Exercises level progression past 20 on the extended curve, which adds a fixed step D20 per level
 * above F20, while levels up to 20 keep the quadratic vanilla curve. End-to-end tests run battles
 * through a Host. Unit tests drive PolicyCore, XpCurve and XpBackend directly with chosen inputs
 * and expect the denial named for the first rule that fails.
 */
using System;
using Burst2Flame;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

namespace Tests;

public class ProgressionTests
{
    // The stand-in's vanilla curve: F20 = 100*19^2 and D20 = F21 - F20.
    private const float F20 = 36100f, D20 = 3900f;

    [Fact]
    public void WonBattles_LevelBeyondTwentyOnTheExtendedCurve_AndLostOnesGrantNothing()
    {
        using var host = new Host();
        Character ana = host.Load("Ana", 20), bruno = host.Load("Bruno", 23), caio = host.Load("Caio", 12);

        // Three wins raise everyone three levels: Ana from 20 to 23, Bruno from 23 to 26, Caio
        // from 12 to 15. The loss that follows adds nothing.
        host.Battle(victory: true, times: 3);
        Assert.Contains(bruno, PostBattleManager.instance!.LeveledCharacters);
        // Saves are counted before the lost battle so the test can show that a loss queues no
        // save.
        int savesBefore = bruno.SavesQueued;
        host.Battle(victory: false);

        Assert.Equal((23, 26, 15), (ana.Level, bruno.Level, caio.Level));
        // Level 26 sits six steps above level 20: 36100 + 3900 * 6 = 59500, and each further level
        // costs the flat 3900.
        Assert.Equal(F20 + D20 * 6, bruno.Experience);
        Assert.Equal(D20, bruno.ExpForNextLevel);
        // Above 20, MaxLevel reports the safety bound, while OldExperience stays at the level-20
        // value.
        Assert.Equal(XpBackend.SafetyBound, bruno.MaxLevel);
        Assert.Equal(OldExperienceConverter.GetOldExperienceFromLevel(20f), bruno.OldExperience);
        Assert.Equal(savesBefore, bruno.SavesQueued);
        Assert.True(savesBefore > 1);
        // Below 20 the vanilla curve still holds: level 15 starts at 100 * 14^2 = 19600.
        Assert.Equal(100f * 14 * 14, caio.Experience);
    }

    [Fact]
    public void VoluntaryCap_StopsLevelUps_AndASaveAboveItKeepsItsLevel()
    {
        // A voluntary cap of 25 stops Ana at 25 after two wins, yet a save loaded at 30 keeps
        // level 30 and reports a MaxLevel of 30.
        using var host = new Host("[Progression]\nMaxLevel = 25\n");
        Character ana = host.Load("Ana", 24);

        host.Battle(victory: true, times: 2);
        Character zeca = host.Load("Zeca", 30);

        Assert.Equal(25, ana.Level);
        Assert.Contains("VoluntaryCap", PluginState.LastDenial);
        Assert.Equal(30, zeca.Level);
        Assert.Equal(30f, zeca.MaxLevel);
    }

    [Fact]
    public void Multiplayer_AndAnUnreadableNetwork_AreRefusedWithTheirReason()
    {
        using var host = new Host();
        Character ana = host.Load("Ana", 20);

        host.Root.PlayingMultiplayer = true;
        host.Battle(victory: true);
        Assert.Equal(20, ana.Level);
        Assert.Contains("ampliacao recusada [rede]: Root.PlayingMultiplayer=True", host.Output);

        // With no networking manager the session is treated as multiplayer, so Ana stays at 20.
        NetworkingManager.Instance = null;
        host.Battle(victory: true);
        Assert.Equal(20, ana.Level);
        Assert.Equal("pos-batalha: sessao de rede indeterminada", PluginState.LastDenial);
        Assert.Contains("NetworkingManager.Instance=null; multiplayer efetivo=True (fail-closed)", host.Output);
    }

    [Fact]
    public void ExtensionScope_StaysBalancedWhenTheOriginalThrows()
    {
        using var host = new Host();
        Character ana = host.Load("Ana", 21);
        // Clearing the settings manager makes GiveExperience throw while the extension scope is
        // open.
        GlobalSettingsManager.instance = null;

        Assert.Throws<NullReferenceException>(() => ana.GiveExperience(100f, false));

        // A depth of 0 shows that the scope was closed on the exception path.
        Assert.Equal(0, ExtensionScope.Depth);
    }

    private static AdvanceInputs Extendable() => new()
    {
        ModEnabled = true, IsRoguelikeCharacter = true, IsRoguelikeMode = true, Level = 30, VanillaCap = 20,
        CurveUsable = true, NextLevelRepresentable = true, StatBudgetOk = true, TargetsPresent = true,
    };

    [Fact]
    public void PolicyCore_ReportsTheFirstFailingRule()
    {
        AdvanceInputs i = Extendable();
        Assert.True(PolicyCore.CanAdvance(in i, out AdvanceDenial d));
        Assert.Equal(AdvanceDenial.None, d);

        // Each step adds a failing rule while the earlier ones still fail, and the newly reported
        // denial shows the order of precedence: TargetMissing, then NumericGuard, then
        // VoluntaryCap before SafetyBound.
        i.VoluntaryCap = 30; i.SafetyBound = 30;
        Assert.False(PolicyCore.CanAdvance(in i, out d));
        Assert.Equal(AdvanceDenial.VoluntaryCap, d);
        // A cap of 0 means no voluntary cap, so level 30 at a bound of 30 is stopped by
        // SafetyBound instead.
        i.VoluntaryCap = 0;
        Assert.False(PolicyCore.CanAdvance(in i, out d));
        Assert.Equal(AdvanceDenial.SafetyBound, d);
        i.StatBudgetOk = false;
        Assert.False(PolicyCore.CanAdvance(in i, out d));
        Assert.Equal(AdvanceDenial.NumericGuard, d);
        i.TargetsPresent = false;
        Assert.False(PolicyCore.CanAdvance(in i, out d));
        Assert.Equal(AdvanceDenial.TargetMissing, d);

        // Out of scope the vanilla gate answers, and the denial says so even when it allows.
        i = Extendable();
        // Multiplayer at level 12 is out of scope, so the vanilla gate answers and allows the
        // advance.
        i.IsMultiplayer = true; i.Level = 12;
        Assert.True(PolicyCore.CanAdvance(in i, out d));
        Assert.Equal(AdvanceDenial.VanillaScope, d);
    }

    [Fact]
    public void EffectiveMaxLevel_NeverDropsBelowTheLevelOrTheSavedLevelWhileLoading()
    {
        // Traced results: level 27 above the cap of 25 gives 27, and level 22 gives the cap of 25.
        // While loading, a saved 40 wins over the bound of 30. With a NaN saved level and both
        // limits at 0, the level 22 stands, and level 3 is lifted to the vanilla 20.
        var i = new AdvanceInputs { SafetyBound = 30, VoluntaryCap = 25, Level = 27, VanillaMaxLevel = 20 };
        Assert.Equal(27, PolicyCore.EffectiveMaxLevel(in i));
        i.Level = 22;
        Assert.Equal(25, PolicyCore.EffectiveMaxLevel(in i));
        i.IsLoading = true; i.SavedLoadLevel = 40;
        Assert.Equal(40, PolicyCore.EffectiveMaxLevel(in i));
        i.SavedLoadLevel = double.NaN; i.SafetyBound = 0; i.VoluntaryCap = 0;
        Assert.Equal(22, PolicyCore.EffectiveMaxLevel(in i));
        i.Level = 3;
        Assert.Equal(20, PolicyCore.EffectiveMaxLevel(in i));
    }

    [Fact]
    public void XpCurve_IndexInverseAndSafetyBound()
    {
        // Floor(23) = 36100 + 3 * 3900 = 47800. Just below it the index is 22, and half a step
        // above it gives 23.5.
        double f23 = XpCurve.Floor(F20, D20, 23);
        Assert.Equal(23, XpCurve.LevelIndexFromXp(F20, D20, f23));
        Assert.Equal(22, XpCurve.LevelIndexFromXp(F20, D20, f23 - 0.001));
        Assert.Equal(23.5, XpCurve.LevelFromXp(F20, D20, f23 + D20 / 2));
        // The safety bound shrinks as the step grows: with a zero floor it allows 120 levels for a
        // step of 1e28 and only 21 for a step of 1e300. A huge floor or a zero step makes the
        // curve unusable.
        Assert.Equal(5592406, XpCurve.SafetyBoundLevel(F20, D20, 3));
        Assert.Equal(120, XpCurve.SafetyBoundLevel(0, 1e28, 1));
        Assert.Equal(21, XpCurve.SafetyBoundLevel(0, 1e300, 1));
        Assert.False(XpCurve.CurveUsable(1e20, 1));
        Assert.False(XpCurve.CurveUsable(F20, 0));
    }

    [Fact]
    public void XpBackend_RefusesLevelsAndBudgetsPastTheirLimits()
    {
        try
        {
            Assert.True(XpBackend.PrimeForTests(F20, D20, 3));
            Assert.True(XpBackend.NextLevelRepresentable(20, out _));
            // Near int.MaxValue the next level index is out of range.
            Assert.False(XpBackend.NextLevelRepresentable(int.MaxValue - 2, out string detail));
            Assert.Contains("fora de faixa", detail);

            // With floor 1e308 and step 1e307, checking level 26 evaluates F(28) = 1e308 + 8 *
            // 1e307 = 1.8e308, which is past the largest double. Level 25 needs only F(27) =
            // 1.7e308, which is still finite.
            Assert.True(XpBackend.PrimeForTests(1e308, 1e307, 1));
            Assert.True(XpBackend.NextLevelRepresentable(25, out _));
            Assert.False(XpBackend.NextLevelRepresentable(26, out detail));
            Assert.Equal("F(28) nao finito", detail);

            // A budget of 16777217 passes and 16777218 fails at the 2^24 limit named in the
            // detail; int.MaxValue with 2 fails with an int32 message, and 0 is refused.
            Assert.True(XpBackend.StatBudgetOk(16777217, 1, out _));
            Assert.False(XpBackend.StatBudgetOk(16777218, 1, out detail));
            Assert.Contains("2^24", detail);
            Assert.False(XpBackend.StatBudgetOk(int.MaxValue, 2, out detail));
            Assert.Contains("int32", detail);
            Assert.False(XpBackend.StatBudgetOk(0, 1, out _));
        }
        finally
        {
            // ResetForTests runs in finally so the primed curves are undone even when an assertion
            // fails.
            XpBackend.ResetForTests();
        }
    }
}
