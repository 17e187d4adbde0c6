/*
 * Checks how a build-code import keeps a declared level above the vanilla cap of 20. It does this
 * end to end through CreateCharacter on a running host, and rule by rule through
 * BuildCodePolicyCore.ShouldPreserve, whose denials must come out in a fixed order.
 */
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

namespace Tests;

public class BuildCodeTests
{
    [Fact]
    public void Import_KeepsADeclaredLevelAboveTwenty_ButNotInMultiplayer()
    {
        using var host = new Host();

        Character a = new BuildCode { CharacterName = "A", ExperienceLevel = 35 }.CreateCharacter();
        Character b = new BuildCode { CharacterName = "B", ExperienceLevel = 12 }.CreateCharacter();
        // Multiplayer is switched on only after A and B are created, so only M is clamped back to
        // 20, which leaves NetworkUnavailable as the last denial.
        host.Root.PlayingMultiplayer = true;
        Character m = new BuildCode { CharacterName = "M", ExperienceLevel = 35 }.CreateCharacter();

        Assert.Equal((35, 12, 20), (a.Level, b.Level, m.Level));
        Assert.Contains("ExperienceLevel do build code restaurado de 20 para 35", host.Output);
        Assert.Contains("NetworkUnavailable", PluginState.LastDenial);
    }

    /// <summary>
    /// Inputs that pass every rule: a level-35 import that the game assigned 20, inside a cap and a
    /// bound of 500.
    /// </summary>
    private static BuildCodeLevelInputs Preservable() => new()
    {
        ModEnabled = true, TargetsPresent = true, CurveUsable = true, NetworkKnown = true, IsRoguelikeMode = true,
        VanillaCap = 20, VoluntaryCap = 500, SafetyBound = 500, BuildCodeLevel = 35, AssignedLevel = 20,
    };

    [Fact]
    public void ShouldPreserve_DeniesInOrder_RejectsNonFiniteLevels_AndKeepsTheBoundInclusive()
    {
        BuildCodeLevelInputs i = Preservable();
        // ModDisabled is reported despite the NaN level, so the switch is checked before the
        // numbers.
        i.ModEnabled = false; i.BuildCodeLevel = double.NaN;
        Assert.False(BuildCodePolicyCore.ShouldPreserve(in i, out BuildCodeDenial d));
        Assert.Equal(BuildCodeDenial.ModDisabled, d);
        // With the mod on, the NaN level yields NumericGuard even though the network is also
        // unknown, so the numeric check comes first.
        i.ModEnabled = true; i.NetworkKnown = false;
        Assert.False(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        Assert.Equal(BuildCodeDenial.NumericGuard, d);

        i = Preservable();
        // A cap of 20 denies a level of 20. Lifting the cap leaves NoClamp, because the level
        // already equals the assigned 20.
        i.VoluntaryCap = 20; i.BuildCodeLevel = 20;
        Assert.False(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        Assert.Equal(BuildCodeDenial.VoluntaryCap, d);
        i.VoluntaryCap = 500;
        Assert.False(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        Assert.Equal(BuildCodeDenial.NoClamp, d);

        // A level of 500 equals the safety bound and passes, also with the cap at 0, which means
        // no cap; 501 is refused.
        i.BuildCodeLevel = 500;
        Assert.True(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        Assert.Equal(BuildCodeDenial.None, d);
        i.VoluntaryCap = 0;
        Assert.True(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        i.BuildCodeLevel = 501;
        Assert.False(BuildCodePolicyCore.ShouldPreserve(in i, out d));
        Assert.Equal(BuildCodeDenial.SafetyBound, d);
    }
}
