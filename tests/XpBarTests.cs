/*
 * Checks that the inventory and skillbar experience bars above level 20 are filled from the
 * extended curve. It also checks that the extension scope opened around the inventory refresh is
 * closed exactly once, even when the refresh throws.
 */
using System;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

namespace Tests;

public class XpBarTests
{
    [Fact]
    public void InventoryAndSkillbarBars_FollowTheExtendedCurveAboveTwenty()
    {
        using var host = new Host();
        // Bruno at 23.5 holds 36100 + 3.5 * 3900 = 49750 xp, which is half of the flat 3900 step
        // past level 23.
        Character bruno = host.Load("Bruno", 23.5f), caio = host.Load("Caio", 12.25f);

        var inventory = new InventoryManager { Character = bruno };
        var skillbar = new Skillbar { Character = bruno };
        inventory.RefreshHealthbars();
        skillbar.UpdateExpBar();
        var vanilla = new Skillbar { Character = caio };
        vanilla.UpdateExpBar();

        // The vanilla floor and step of level 23 would give (49750 - 48400) / 4500 = 0.3 here.
        Assert.Equal(0.5f, inventory.ExpBarFill, 4);
        Assert.Equal(0.5f, skillbar.ExpBarFill, 4);
        // Caio at 12.25 stays on the vanilla curve and reads a quarter-full bar.
        Assert.Equal(0.25f, vanilla.ExpBarFill, 4);
        Assert.Equal(0, ExtensionScope.Depth);
    }

    [Fact]
    public void InventoryScope_IsClosedOnceWhenTheRefreshThrows()
    {
        using var host = new Host();
        Character bruno = host.Load("Bruno", 23.5f);
        var tests = new Harmony("tests.throwing-refresh");
        // Priority.Last makes this throwing prefix run after prefixes of higher priority, so the
        // throw comes once those have run.
        tests.Patch(AccessTools.Method(typeof(InventoryManager), nameof(InventoryManager.RefreshHealthbars)),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(XpBarTests), nameof(Throw)), Priority.Last));
        try
        {
            Assert.Throws<InvalidOperationException>(() => new InventoryManager { Character = bruno }.RefreshHealthbars());
            // A depth of exactly 0, not below it, shows the scope was closed once and not twice.
            Assert.Equal(0, ExtensionScope.Depth);
        }
        finally
        {
            tests.UnpatchAll(tests.Id);
        }
    }

    private static void Throw() => throw new InvalidOperationException("refresh falhou");
}
