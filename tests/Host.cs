using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Burst2Flame;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression;
using RoguelikeUnlimitedLevelProgression.Runtime;
using Xunit;

// Patches and the plug-in's state are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Does what BepInEx and Unity do: config path, plug-in creation, Awake; then a fresh local
/// roguelike session. Patches of an earlier start are removed first, and the log is captured.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    public Host(string config = "")
    {
        ConfigDir = Directory.CreateTempSubdirectory("rulp-").FullName;
        if (config != "") File.WriteAllText(ConfigFile, config);
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        XpBackend.ResetForTests();
        ExtensionScope.ResetForTests();
        Log.ResetSeenForTests();
        Console.SetOut(_log);
        Paths.ConfigPath = ConfigDir;
        Plugin = new Plugin();
        Send("Awake");
        LedgerService.ResetAll();
        Root = Game.StartRoguelikeSession();
    }

    public string ConfigDir { get; }
    public string ConfigFile => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");
    public string ReceiptFile(string saveGuid) => Path.Combine(ConfigDir, Plugin.PluginGuid, "receipts", saveGuid + ".json");
    public Plugin Plugin { get; }
    public Root Root { get; }
    public string Output => _log.ToString();

    public void Send(string message)
        => typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Plugin, null);

    /// <summary>A saved, locally owned roguelike character joins the party.</summary>
    public Character Load(string name, float level)
    {
        var c = new Character(name);
        c.LoadFromSaveFile(new CharacterSaveFile { Guid = "save-" + name, ExperienceLevel = level });
        GameLogic.instance!.AddCharacter(c);
        return c;
    }

    /// <summary>Whether the plug-in's Harmony id holds a patch on the method.</summary>
    public static bool PatchedByMod(MethodBase method)
        => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.PluginGuid) == true;

    public void Battle(bool victory, int times = 1)
    {
        for (int i = 0; i < times; i++) Root.SendGameCompleteFromServer(victory);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(ConfigDir, true);
    }
}
