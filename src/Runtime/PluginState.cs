using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Estado de plugin resetado no Awake.
// Campos publicos e mutaveis baratos, nunca objetos de jogo vivos.
internal static class PluginState
{
    // Interruptor geral: false = nenhum patch aplicado (vanilla integral).
    public static bool Enabled = true;

    // MaxLevel voluntario lido do BepInEx config. 0 = sem teto de gameplay
    // configurado. Reduzir o valor NAO rebaixa personagens ja salvos.
    public static int MaxLevelConfig;

    // Consulta secundaria fixa para chance de skill e pool de equipamento.
    // 20 = patamar vanilla; valores fora de 1..30 sao limitados e logados.
    public static int RewardQueryLevel = XpCurve.VanillaCapLevel;

    // Diagnostico verboso (carga, primeira chamada da politica, nunca por frame).
    public static bool Verbose;

    // Grupo de gameplay aplicado de verdade pelo Harmony neste ciclo de Awake.
    public static bool GameplayGroupApplied;

    // Ultima razao registrada de recusa/no-op da ampliacao, para leitura
    // sob demanda sem Verbose e sem spam por frame.
    public static string? LastDenial;

    // Reset de sessao no Awake: volta tudo ao default seguro.
    public static void Reset()
    {
        Enabled = true;
        MaxLevelConfig = 0;
        RewardQueryLevel = XpCurve.VanillaCapLevel;
        Verbose = false;
        GameplayGroupApplied = false;
        LastDenial = null;
    }
}
