/*
 * Starts the plug-in under a Host and checks what it does at start: defaults written to the config
 * file, config values normalised with a warning, no patches when switched off, and all-or-nothing
 * patching. The last test patches PatchRegistry.TryBuildPlans itself with Harmony, so the final
 * plan carries a handler that can't be bound. It then expects every earlier patch to be undone and
 * the mod to stay inactive.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression;
using RoguelikeUnlimitedLevelProgression.Patches;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

namespace Tests;

public class PluginStartTests
{
    [Fact]
    public void FirstStart_WritesDefaults_AppliesEveryTarget_AndLogsTheLifeCycle()
    {
        using var host = new Host();

        string cfg = File.ReadAllText(host.ConfigFile);
        Assert.Contains("Enabled = True", cfg);
        // MaxLevel 0 is the default and means no voluntary cap.
        Assert.Contains("MaxLevel = 0", cfg);
        Assert.Contains("RewardQueryLevel = 20", cfg);
        Assert.Contains("Verbose = False", cfg);
        Assert.True(PluginState.GameplayGroupApplied);
        Assert.Contains("Grupo de gameplay aplicado: 20 alvos", host.Output);
        Assert.Contains("ownership [Awake]: gameplay=20/20", host.Output);
        // The receipt ledger lives in a receipts folder under a subfolder named after the plug-in
        // GUID.
        Assert.Equal(Path.Combine(host.ConfigDir, Plugin.PluginGuid, "receipts"), LedgerService.Store!.Directory);

        // After OnDestroy the gameplay patches remain in place, still 20 of 20.
        host.Send("OnDestroy");
        Assert.Contains("OnDestroy do host; patches de sessao PRESERVADOS; grupo=True", host.Output);
        Assert.Contains("ownership [OnDestroy]: gameplay=20/20", host.Output);
    }

    /// <summary>
    /// A MaxLevel of 5 is rejected and becomes 0, while 21 is kept; RewardQueryLevel is clamped
    /// into 1..30, so 45 becomes 30 and 0 becomes 1.
    /// </summary>
    [Theory]
    [InlineData("[Progression]\nMaxLevel = 5\n[Rewards]\nRewardQueryLevel = 45\n", 0, 30, "Progression.MaxLevel=5 invalido")]
    [InlineData("[Progression]\nMaxLevel = 21\n[Rewards]\nRewardQueryLevel = 0\n", 21, 1, "Rewards.RewardQueryLevel=0 fora de 1..30; adotando 1")]
    public void Configuration_IsNormalisedAtStart(string config, int cap, int query, string warning)
    {
        using var host = new Host(config);

        Assert.Equal(cap, PluginState.MaxLevelConfig);
        Assert.Equal(query, PluginState.RewardQueryLevel);
        Assert.Contains(warning, host.Output);
    }

    [Fact]
    public void SwitchedOff_AppliesNoPatch_AndTheGameStaysVanilla()
    {
        using var host = new Host("[General]\nEnabled = false\n");
        Character ana = host.Load("Ana", 20);

        host.Battle(victory: true);

        Assert.False(Host.PatchedByMod(typeof(PostBattleManager).GetMethod("OpenPostBattleMenu")!));
        Assert.False(PluginState.GameplayGroupApplied);
        Assert.Equal(20, ana.Level);
    }

    [Fact]
    public void PatchFailingMidway_UndoesEveryPatchAndLeavesTheModInactive()
    {
        var tests = new Harmony("tests.corrupt-plan");
        // The postfix runs after TryBuildPlans and edits the plan list that the method returns
        // through its out parameter.
        tests.Patch(AccessTools.Method(typeof(PatchRegistry), nameof(PatchRegistry.TryBuildPlans)),
            postfix: new HarmonyMethod(typeof(PluginStartTests), nameof(BreakLastPlan)));
        try
        {
            using var host = new Host();

            Assert.False(PluginState.GameplayGroupApplied);
            Assert.Contains("mod INATIVO: falha ao aplicar Character.SyncCharacterToPreset", host.Output);
            Assert.False(Host.PatchedByMod(typeof(PostBattleManager).GetMethod("OpenPostBattleMenu")!));
        }
        finally
        {
            // Removes only this test's patches, selected by its Harmony id.
            tests.UnpatchAll(tests.Id);
        }
    }

    /// <summary>
    /// Harmony binds this parameter by its name, outPlans, to the patched method's out parameter;
    /// the last plan is then given the handler that can't be bound.
    /// </summary>
    private static void BreakLastPlan(ref List<PatchRegistry.Plan> outPlans)
    {
        if (outPlans != null) outPlans[^1].Postfix = AccessTools.Method(typeof(PluginStartTests), nameof(HandlerWithUnknownParameter));
    }

    /// <summary>
    /// No parameter of the patched target is named noSuchParameter, so Harmony can't apply this
    /// handler and the apply step fails on the last target.
    /// </summary>
    private static void HandlerWithUnknownParameter(int noSuchParameter) { }
}
