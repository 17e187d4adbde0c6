using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;
using UnityEngine;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /// <summary>
    /// Harmony prefixes for the static XP queries on Character. Returning false skips the original
    /// and hands back __result. Every fallback returns whatever Log.Vanilla gives, and that value
    /// decides whether the original runs.
    /// </summary>
    public static class XpStaticPatches
    {
        public static bool PrefixFloor(int level, ref float __result)
        {
            // Suppressed is checked before the scope, so the backend can reach the original curve
            // even while a character scope is active.
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double value;
            if (!XpBackend.TryFloor(level, out value))
            {
                // The reason is inferred here from Ready and the level, not reported by TryFloor.
                // Any other failure is logged as a non-finite floor.
                return Log.Vanilla("XP.Floor", !XpBackend.Ready ? "backend nao pronto" : level <= 20 ? "nivel <= 20 (curva vanilla)" : "piso calculado nao finito");
            }
            // Computed in double and narrowed to float only at the end, to match the original's
            // return type.
            __result = (float)value;
            return false;
        }

        public static bool PrefixNext(int level, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double value;
            if (!XpBackend.TryTransition(level, out value))
            {
                return Log.Vanilla("XP.Next", !XpBackend.Ready ? "backend nao pronto" : level <= 20 ? "nivel <= 20 (curva vanilla)" : "transicao calculada invalida");
            }
            __result = (float)value;
            return false;
        }

        public static bool PrefixLevelFromXp(float experience, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double value;
            if (!XpBackend.TryLevelFromXp(experience, out value))
            {
                return Log.Vanilla("XP.LevelFromXp", !XpBackend.Ready ? "backend nao pronto" : !XpCurve.IsUsableNumber(experience) ? "XP nao finito" : experience < XpBackend.Floor20 ? "XP abaixo de F20 (curva vanilla)" : "inversa calculada nao finita");
            }
            __result = (float)value;
            return false;
        }

        public static bool PrefixXpFromLevel(float level, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            if (!XpCurve.IsUsableNumber(level)) return Log.Vanilla("XP.XpFromLevel", "nivel nao finito");
            // Levels up to and including 20 keep the original curve; only levels strictly above 20
            // reach the backend.
            if (level <= 20f) return Log.Vanilla("XP.XpFromLevel", "nivel <= 20 (curva vanilla)");
            if (!XpBackend.Ready) return Log.Vanilla("XP", "backend nao pronto");
            double value = XpBackend.XpFromLevel(level);
            if (!XpCurve.IsUsableNumber(value)) return Log.Vanilla("XP.XpFromLevel", "XP calculado nao finito");
            __result = (float)value;
            return false;
        }

        public static bool PrefixLevelIndex(float experience, ref int __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            if (!XpBackend.Ready) return Log.Vanilla("XP", "backend nao pronto");
            double exp = experience;
            if (!XpCurve.IsUsableNumber(exp)) return Log.Vanilla("XP.LevelIndex", "XP nao finito");
            // Below the level-20 floor the original answers. Above it, the index depends only on
            // Floor20, Transition20 and the XP.
            if (exp < XpBackend.Floor20) return Log.Vanilla("XP.LevelIndex", "XP abaixo de F20 (curva vanilla)");
            __result = XpCurve.LevelIndexFromXp(XpBackend.Floor20, XpBackend.Transition20, exp);
            return false;
        }
    }
}
