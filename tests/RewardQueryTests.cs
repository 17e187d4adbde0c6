/*
 * Checks that skill and item choices for a character above 20 are queried at the configured
 * RewardQueryLevel instead of the real level. Levels up to 20, multiplayer sessions and AI
 * characters keep the real-level query.
 */
using Xunit;

namespace Tests;

public class RewardQueryTests
{
    [Fact]
    public void RewardsAboveTwenty_AreQueriedAtTheConfiguredLevel_AndAtTheRealOneOtherwise()
    {
        using var host = new Host("[Rewards]\nRewardQueryLevel = 30\n");
        RoguelikeManager rewards = RoguelikeManager.instance!;
        Character ana = host.Load("Ana", 25), caio = host.Load("Caio", 14);

        // Ana reaches 26 and is offered level-30 choices, while Caio at 15 is offered choices at
        // his own level.
        host.Battle(victory: true);
        SkillSelectWindow anaWindow = rewards.OpenWindows[ana];
        Assert.Equal(new[] { "Golpe nv30", "Escudo nv30" }, anaWindow.SkillChoices);
        Assert.Equal(new[] { "Espada nv30", "Elmo nv30", "Anel nv30" }, anaWindow.ItemChoices);
        Assert.Equal(new[] { "Golpe nv15", "Escudo nv15" }, rewards.OpenWindows[caio].SkillChoices);
        Assert.Contains("itens: consulta no nivel 30 devolveu 3 itens", host.Output);
        // The reroll drops Golpe and brings in Foco from the same level-30 pool.
        rewards.RerollSkillChoices(ana);
        Assert.Equal(new[] { "Escudo nv30", "Foco nv30" }, anaWindow.SkillChoices);

        // In multiplayer the reroll falls back to Ana's real level, 26.
        host.Root.PlayingMultiplayer = true;
        rewards.RerollSkillChoices(ana);
        Assert.Equal(new[] { "Escudo nv26", "Foco nv26" }, anaWindow.SkillChoices);
    }

    [Fact]
    public void Substitution_LeavesLevelsUpToTwentyAndCharactersOutsideTheExtension()
    {
        using var host = new Host();
        RoguelikeManager rewards = RoguelikeManager.instance!;
        Character ana = host.Load("Ana", 26);
        var enemy = new Character("Inimigo") { IsAI = true };

        // With the default query level of 20, a query at 26 returns level-20 skills, while a query
        // at 18 is made as is.
        Assert.Equal("Golpe nv20", rewards.GetSkillChoices(ana, 26)[0]);
        Assert.Equal("Golpe nv18", rewards.GetSkillChoices(ana, 18)[0]);
        Assert.Contains("ampliacao recusada [skills]: nivel 18 <= 20 (consulta vanilla)", host.Output);
        // An AI character is out of scope: its item query stays at 26 and no substitution is
        // logged.
        Assert.Equal("Espada nv26", rewards.GetItemChoices(enemy, 26)[0]);
        Assert.Equal("escopo: IsAI=True", RoguelikeUnlimitedLevelProgression.Runtime.PluginState.LastDenial);
        Assert.DoesNotContain("itens: consulta", host.Output);
    }
}
