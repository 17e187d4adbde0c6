/*
 * Boots the mod when BepInEx loads it. Awake resets the shared PluginState, fills it from the
 * config file, points the ledger store at the config folder, and only then applies the Harmony
 * patch group. PluginState.GameplayGroupApplied records whether the whole group went in, and the
 * policy code reads it as the gate for extended progression. OnDestroy leaves every patch in place
 * and only logs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Patches;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.obberix.roguelikeunlimitedlevelprogression";
    public const string PluginName = "Roguelike Unlimited Level Progression";
    public const string PluginVersion = "0.1.2";

    private Harmony? _harmony;

    internal static Plugin? Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        Log.Attach(Logger);
        Log.Info($"{PluginName} {PluginVersion} ({PluginGuid}) carregado.");

        // Reset runs before BindConfiguration so that values from an earlier Awake never survive
        // and freshly bound values are not overwritten afterwards.
        PluginState.Reset();
        BindConfiguration();

        try
        {
            // A ledger setup failure is only logged. Patching still goes ahead, and ledger lookups
            // then see whatever store was set before, or none.
            LedgerService.ConfigureDefault(Paths.ConfigPath);
        }
        catch (System.Exception e)
        {
            Log.Error($"falha ao configurar o ledger: {e.GetType().Name}: {e.Message}");
        }

        // With the switch off, no Harmony instance is created, so GameplayGroupApplied stays false
        // from Reset.
        if (!PluginState.Enabled)
        {
            Log.Warn("General.Enabled=false: nenhum patch aplicado (comportamento vanilla)");
            return;
        }

        _harmony = new Harmony(PluginGuid);
        // A false result means the group is incomplete. Keeping the flag false makes the policy
        // refuse extension, and UnpatchSelf removes whatever this Harmony id did apply, with its
        // exceptions swallowed.
        if (!PatchRegistry.ApplyAll(_harmony, out string result))
        {
            // Apply parcial: o mod fica inativo, fail-closed explicito e loud.
            // Os patches ja aplicados sao desfeitos best-effort.
            PluginState.GameplayGroupApplied = false;
            Log.Error($"mod INATIVO: {result}");
            try { _harmony.UnpatchSelf(); } catch (System.Exception) { }
            return;
        }
        PluginState.GameplayGroupApplied = true;

        PatchRegistry.LogOwnership("Awake");
        Log.Info($"politica efetiva: MaxLevel(config)=" +
            $"{(PluginState.MaxLevelConfig == 0 ? "0 (sem teto voluntario)" : PluginState.MaxLevelConfig.ToString())} " +
            $"RewardQueryLevel={PluginState.RewardQueryLevel} Verbose={PluginState.Verbose} diagnostico=RLP-2 (recusas sempre visiveis)");
        Log.Warn("v0.1 singleplayer: em PlayingMultiplayer a progressao ampliada permanece desligada e saves/ledgers estendidos NAO sao suportados em sessao multiplayer");
    }

    private void BindConfiguration()
    {
        var enabled = Config.Bind(
            "General", "Enabled", true,
            "Liga a progressao ampliada do modo Roguelike. Desligado = comportamento vanilla integral.");
        var maxLevel = Config.Bind(
            "Progression", "MaxLevel", 0,
            "Teto voluntario de nivel. 0 = sem teto de gameplay configurado. Valores positivos precisam ser >= 21. Reduzir NAO rebaixa personagens ja salvos.");
        var queryLevel = Config.Bind(
            "Rewards", "RewardQueryLevel", XpCurve.VanillaCapLevel,
            "Nivel de consulta (1..30) das chances de skill e do pool de equipamento nos level-ups acima de 20. Mantem o patamar configurado em vez de extrapolar as curvas.");
        var verbose = Config.Bind(
            "Diagnostics", "Verbose", false,
            "Log detalhado de carga, alvos e primeira chamada da politica. Sem spam por frame.");

        PluginState.Enabled = enabled.Value;

        int cap = maxLevel.Value;
        // Any nonzero value below 21 falls back to 0. For example, 15 or -5 become 0 with a
        // warning, while 25 is kept.
        if (cap != 0 && cap < 21)
        {
            Log.Warn($"Progression.MaxLevel={cap} invalido (use 0 ou >= 21); adotando 0 (sem teto voluntario)");
            cap = 0;
        }
        PluginState.MaxLevelConfig = cap;

        int query = queryLevel.Value;
        // This clamps into 1..30. For example, 0 becomes 1 and 45 becomes 30, and the warning
        // fires only when the clamped value differs from the configured one.
        if (query < 1) query = 1;
        if (query > 30) query = 30;
        if (query != queryLevel.Value)
            Log.Warn($"Rewards.RewardQueryLevel={queryLevel.Value} fora de 1..30; adotando {query}");
        PluginState.RewardQueryLevel = query;

        PluginState.Verbose = verbose.Value;
    }

    /// <summary>
    /// Patches are deliberately not undone here, so a destroyed host object does not switch the mod
    /// off mid-session.
    /// </summary>
    private void OnDestroy()
    {
        // Os patches de sessao sao preservados; aqui so se registra o ciclo de vida.
        Log.Info($"ciclo de vida: OnDestroy do host; patches de sessao PRESERVADOS; grupo={PluginState.GameplayGroupApplied}");
        PatchRegistry.LogOwnership("OnDestroy");
    }
}
