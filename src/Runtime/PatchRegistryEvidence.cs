namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Evidencia de ownership capturada de dentro do primeiro hook instalado.
internal static class PatchRegistryEvidence
{
    private static bool _seen;
    public static void FirstHook(string origin)
    {
        if (_seen) return;
        _seen = true;
        Log.Info($"hook vivo (antes das guardas): {origin}; grupo={PluginState.GameplayGroupApplied}");
        Patches.PatchRegistry.LogOwnership("primeiro-hook");
    }
}
