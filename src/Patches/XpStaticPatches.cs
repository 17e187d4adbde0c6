/*
 * Harmony prefixes that replace the game's experience-curve queries with XpBackend results. Each
 * one checks XpBackend.Suppressed, then ExtensionScope.Active, then whether the value lies past
 * the vanilla range. A failed check returns Log.Vanilla's result with a reason. Otherwise the
 * prefix writes __result and returns false, so the original is skipped.
 */
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Consultas de XP: acima do nível 20 o backend responde; nos demais casos a curva
       vanilla segue intocada. */
    public static class XpStaticPatches
    {
        public static bool PrefixFloor(int level, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double result;
            // TryFloor gives no reason on failure, so the reason is rebuilt afterwards: not Ready
            // first, then a level at or below VanillaCapLevel, otherwise a non-finite value. A
            // level-15 query with the backend ready logs the vanilla-curve reason.
            if (!XpBackend.TryFloor(level, out result))
                return Log.Vanilla("XP.Floor", !XpBackend.Ready
                    ? "backend nao pronto"
                    : level <= XpCurve.VanillaCapLevel ? "nivel <= 20 (curva vanilla)" : "piso calculado nao finito");
            // The backend works in double; the result is narrowed to float to fit the original
            // return type.
            __result = (float)result;
            return false;
        }

        public static bool PrefixNext(int level, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double result;
            if (!XpBackend.TryTransition(level, out result))
                return Log.Vanilla("XP.Next", !XpBackend.Ready
                    ? "backend nao pronto"
                    : level <= XpCurve.VanillaCapLevel ? "nivel <= 20 (curva vanilla)" : "transicao calculada invalida");
            __result = (float)result;
            return false;
        }

        public static bool PrefixLevelFromXp(float experience, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            double result;
            // Failure reasons are picked in order: not Ready, non-finite experience, experience
            // below Floor20, otherwise a non-finite inverse.
            if (!XpBackend.TryLevelFromXp(experience, out result))
                return Log.Vanilla("XP.LevelFromXp", !XpBackend.Ready
                    ? "backend nao pronto"
                    : !XpCurve.IsUsableNumber(experience)
                        ? "XP nao finito"
                        : experience < XpBackend.Floor20
                            ? "XP abaixo de F20 (curva vanilla)" : "inversa calculada nao finita");
            __result = (float)result;
            return false;
        }

        public static bool PrefixXpFromLevel(float level, ref float __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            // Here the checks run before the backend is called: a finite level, then one above
            // VanillaCapLevel, then Ready. A fractional level just past the cap, such as the cap
            // plus 0.5, is extended, while exactly the cap stays vanilla.
            if (!XpCurve.IsUsableNumber(level))
                return Log.Vanilla("XP.XpFromLevel", "nivel nao finito");
            if (level <= XpCurve.VanillaCapLevel)
                return Log.Vanilla("XP.XpFromLevel", "nivel <= 20 (curva vanilla)");
            if (!XpBackend.Ready) return Log.Vanilla("XP", "backend nao pronto");
            double result = XpBackend.XpFromLevel(level);
            if (!XpCurve.IsUsableNumber(result))
                return Log.Vanilla("XP.XpFromLevel", "XP calculado nao finito");
            __result = (float)result;
            return false;
        }

        /// <summary>
        /// Checks Ready before reading Floor20. It then computes the int level index directly
        /// through XpCurve.LevelIndexFromXp, using the backend's Floor20 and Transition20.
        /// </summary>
        public static bool PrefixLevelIndex(float experience, ref int __result)
        {
            if (XpBackend.Suppressed) return Log.Vanilla("XP", "consulta vanilla suprimida pelo backend");
            if (!ExtensionScope.Active) return Log.Vanilla("XP", "escopo de personagem inativo");
            if (!XpBackend.Ready) return Log.Vanilla("XP", "backend nao pronto");
            double xp = experience;
            if (!XpCurve.IsUsableNumber(xp))
                return Log.Vanilla("XP.LevelIndex", "XP nao finito");
            if (xp < XpBackend.Floor20)
                return Log.Vanilla("XP.LevelIndex", "XP abaixo de F20 (curva vanilla)");
            __result = XpCurve.LevelIndexFromXp(XpBackend.Floor20, XpBackend.Transition20, xp);
            return false;
        }
    }
}
