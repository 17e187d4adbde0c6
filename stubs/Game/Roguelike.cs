// Stand-in for the game's roguelike rewards and UI classes: only the members the plug-in and the
// example use, behaving as plain vanilla code. Nothing is drawn; the UI classes keep their values.
using System.Collections.Generic;
using System.Linq;

public class RoguelikeManager
{
    public static RoguelikeManager? instance;

    // Pools follow the queried level with no upper end: each level has its own skills and items.
    private static readonly string[] Skills = { "Golpe", "Escudo", "Foco" };
    private static readonly string[] Items = { "Espada", "Elmo", "Anel" };

    public readonly Dictionary<Character, SkillSelectWindow> OpenWindows = new();

    public int GetRoguelikeLevelsNeededCount(Character character)
        => System.Math.Max(0, character.Level - character.RewardedLevel);

    public List<string> GetSkillChoices(Character character, int level) => SkillPool(character, level).Take(2).ToList();

    public List<string> RerollSkill(Character character, int level) => SkillPool(character, level).TakeLast(2).ToList();

    public List<string> GetItemChoices(Character character, int level) => Items.Select(i => i + " nv" + level).ToList();

    private static IEnumerable<string> SkillPool(Character character, int level)
        => Skills.Select(s => s + " nv" + level).Where(s => !character.LearnedSkills.Contains(s));

    /// <summary>The window queries skills and items at the character's level.</summary>
    public SkillSelectWindow OpenSkillSelectWindow(Character character)
    {
        var window = new SkillSelectWindow
        {
            SkillChoices = GetSkillChoices(character, character.Level),
            ItemChoices = GetItemChoices(character, character.Level),
        };
        OpenWindows[character] = window;
        return window;
    }

    public void CloseSkillSelectWindow(Character character) => OpenWindows.Remove(character);

    public void RerollSkillChoices(Character character)
    {
        if (OpenWindows.TryGetValue(character, out SkillSelectWindow? window))
            window.SkillChoices = RerollSkill(character, character.Level);
    }

    /// <summary>Takes the first skill offered; the window opens again while rewards are owed.</summary>
    public string? PickFirstSkill(Character character)
    {
        if (!OpenWindows.TryGetValue(character, out SkillSelectWindow? window) || window.SkillChoices.Count == 0) return null;
        string skill = window.SkillChoices[0];
        character.LearnedSkills.Add(skill);
        character.RewardedLevel++;
        CloseSkillSelectWindow(character);
        if (GetRoguelikeLevelsNeededCount(character) > 0) OpenSkillSelectWindow(character);
        return skill;
    }
}

public class SkillSelectWindow
{
    public List<string> SkillChoices = new();
    public List<string> ItemChoices = new();
}

public class InventoryManager
{
    public Character? Character;
    public float ExpBarFill;

    public void RefreshHealthbars() => ExpBarFill = Skillbar.ExpFill(Character!);
}

public class Skillbar
{
    public Character? Character;
    public float ExpBarFill;

    public void UpdateExpBar() => ExpBarFill = ExpFill(Character!);

    // The bar shows the character's XP within its level, from the static curve queries.
    internal static float ExpFill(Character c)
        => (c.Experience - Character.GetExperienceFloorForLevel(c.Level)) / Character.GetExperienceForNextLevel(c.Level);
}
