// The host's part and no more: BepInEx points the config path at a folder and creates the
// plug-in, Unity calls its Awake; then game actions are read from standard input, one a line, and
// what the game now shows is printed. OnDestroy at the end of input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using Burst2Flame;
using RoguelikeUnlimitedLevelProgression;

// Exactly one argument, the config folder, is accepted; anything else prints the usage line and
// exits with code 2 before any plug-in code runs.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example CONFIG_FOLDER < actions.txt");
    return 2;
}
// The config path is set before the plug-in is created and sent Awake, so Awake already sees the
// given folder.
Paths.ConfigPath = args[0];
var plugin = new Plugin();
Send(plugin, "Awake");

Root root = Game.StartRoguelikeSession();
var party = new Dictionary<string, Character>();
// The reward manager is captured once and then used by pick, reroll and Show; the null-forgiving
// operator assumes the session start has set the instance.
RoguelikeManager rewards = RoguelikeManager.instance!;

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are skipped without being echoed.
    if (w.Length == 0 || w[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    Character? c = null;
    // These five actions name a party member in the second word. A missing or unknown name is
    // reported and the line is skipped, so the cases below can use c! without a null check.
    if (w[0] is "pick" or "reroll" or "inventory" or "skillbar" or "sync"
        && (w.Length < 2 || !party.TryGetValue(w[1], out c)))
    {
        Console.WriteLine("unknown character: " + (w.Length < 2 ? "(none)" : w[1]));
        continue;
    }
    switch (w[0])
    {
        // Because of the when guards, a load or buildcode line with the wrong word count falls to
        // the default branch and is reported as an unknown action.
        case "load" when w.Length == 3:
            c = new Character(w[1]);
            // The save GUID is "save-" plus the name, so loading Ana gives save-Ana.
            c.LoadFromSaveFile(new CharacterSaveFile { Guid = "save-" + w[1], ExperienceLevel = Level(w[2]) });
            Join(c);
            break;
        case "buildcode" when w.Length == 3:
            // A build-code import goes through CreateCharacter, so the level that Join prints is
            // the one the import kept.
            Join(new BuildCode { CharacterName = w[1], ExperienceLevel = Level(w[2]) }.CreateCharacter());
            break;
        case "win":
        case "lose":
            root.SendGameCompleteFromServer(w[0] == "win");
            // After the result is sent, this lists the characters that the post-battle manager
            // records as having leveled.
            Console.WriteLine("level-up: " + string.Join(", ", PostBattleManager.instance!.LeveledCharacters.Select(x => x.CharacterName)));
            break;
        case "pick":
            Console.WriteLine(c!.CharacterName + " took: " + (rewards.PickFirstSkill(c) ?? "(no skill offered)"));
            break;
        case "reroll":
            rewards.RerollSkillChoices(c!);
            Show(c!);
            break;
        case "inventory":
            var inventory = new InventoryManager { Character = c };
            inventory.RefreshHealthbars();
            Console.WriteLine($"{c!.CharacterName} inventory xp bar: {inventory.ExpBarFill.ToString("0.####", CultureInfo.InvariantCulture)}");
            break;
        case "skillbar":
            var skillbar = new Skillbar { Character = c };
            skillbar.UpdateExpBar();
            Console.WriteLine($"{c!.CharacterName} skillbar xp bar: {skillbar.ExpBarFill.ToString("0.####", CultureInfo.InvariantCulture)}");
            break;
        case "sync":
            // Without a third word the preset is the empty string.
            c!.SyncCharacterToPreset(w.Length > 2 ? w[2] : "");
            Show(c);
            break;
        case "multiplayer" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
            root.PlayingMultiplayer = w[1] == "on";
            break;
        case "show":
            foreach (Character member in party.Values) Show(member);
            break;
        default:
            Console.WriteLine("unknown action: " + line.Trim());
            break;
    }
}
Send(plugin, "OnDestroy");
return 0;

void Join(Character character)
{
    // The party is keyed by name, so a name loaded twice replaces its earlier party entry, while
    // the game logic is also given the new character.
    party[character.CharacterName] = character;
    GameLogic.instance!.AddCharacter(character);
    Show(character);
}

void Show(Character x)
{
    string window = rewards.OpenWindows.TryGetValue(x, out SkillSelectWindow? open)
        ? $"skills=[{string.Join(", ", open.SkillChoices)}] items=[{string.Join(", ", open.ItemChoices)}]"
        : "no window";
    // The invariant culture makes level 23.5 print as 23.5 on any locale; the 0.## format drops
    // trailing zeros, so a whole level prints as, for example, level=20.
    Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
        $"{x.CharacterName}: level={x.ExperienceLevel:0.##} xp={x.Experience} next={x.ExpForNextLevel} max={x.MaxLevel} " +
        $"pending={rewards.GetRoguelikeLevelsNeededCount(x)} old_xp={x.OldExperience} saves={x.SavesQueued} {window}"));
}

// The text is parsed with the invariant culture, so the decimal separator is always a dot.
static float Level(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Unity calls a component's Awake and OnDestroy messages by name, private or not.
static void Send(object component, string message)
    => component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(component, null);
