using System.Collections.Generic;
using BepInEx.Logging;

namespace RoguelikeUnlimitedLevelProgression.Runtime;

// Logging central unico.
internal static class Log
{
    private static ManualLogSource? _source;

    public static void Attach(ManualLogSource source) => _source = source;

    public static void Info(string msg) => _source?.LogInfo(msg);
    public static void Warn(string msg) => _source?.LogWarning(msg);
    public static void Error(string msg) => _source?.LogError(msg);

    // Mensagens que se repetem por frame caem no diario so uma vez.
    public static void WarnOnce(string msg)
    {
        if (_seen.Add("W:" + msg)) Warn(msg);
    }

    // Unico ponto de recusa/no-op com logging: grava LastDenial e trilha uma vez.
    // Retorna false SEMPRE (contrato do fallback seguro nos call sites).
    public static bool Refuse(string origin, string reason, bool once = true)
    {
        PluginState.LastDenial = $"{origin}: {reason}";
        string m = $"ampliacao recusada [{origin}]: {reason}";
        if (once) WarnOnce(m);
        else Warn(m);
        return false;
    }

    // No-op vanilla: registra a recusa e retorna true.
    public static bool Vanilla(string origin, string reason)
    {
        Refuse(origin, reason);
        return true;
    }

    internal static void ResetSeenForTests() => _seen.Clear();

    public static void InfoOnce(string msg)
    {
        if (_seen.Add("I:" + msg)) Info(msg);
    }

    private static readonly HashSet<string> _seen = new();
}
