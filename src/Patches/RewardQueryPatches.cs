using System;
using System.Collections.Generic;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Consultas de recompensa acima do nivel 20: o nivel consultado vira Rewards.RewardQueryLevel,
       e o original roda nesse patamar em vez de extrapolar as curvas. */
    public static class RewardQueryPatches
    {
        public static void PrefixSkillChoices(Character character, ref int level)
        {
            Substitute("skills", character, ref level);
        }

        public static void PrefixItemChoices(Character character, ref int level, out bool __state)
        {
            __state = Substitute("itens", character, ref level);
        }

        /// <summary>
        /// Reports only when the prefix substituted the level; level holds the value it put in.
        /// </summary>
        public static void PostfixItemChoices(int level, List<string> __result, bool __state)
        {
            if (!__state) return;
            string msg = "itens: consulta no nivel " + level + " devolveu " + (__result == null ? 0 : __result.Count) + " itens";
            if (PluginState.Verbose) Log.Info(msg);
            else Log.InfoOnce(msg);
        }

        /// <summary>
        /// Each skipped-skill receipt stands for a level-up whose reward is consumed, so it no longer
        /// counts as pending. Never below 0.
        /// </summary>
        public static void PostfixNeededCount(Character character, ref int __result)
        {
            try
            {
                if (!ExtensionScope.AppliesTo(character)) return;
                __result = Math.Max(0, __result - LedgerService.ReceiptCount(character));
            }
            catch (Exception exc)
            {
                Log.Refuse("pendentes", "falha " + exc.GetType().Name + ": " + exc.Message + "; contagem vanilla mantida", false);
            }
        }

        /// <summary>
        /// Puts XpBackend.CapLevelForQueries() in place of a level above 20 for an extended
        /// character. Returns whether it did; otherwise the level is untouched and the refusal is
        /// logged.
        /// </summary>
        internal static bool Substitute(string origin, Character character, ref int level)
        {
            if (level <= XpCurve.VanillaCapLevel) return Log.Refuse(origin, "nivel " + level + " <= 20 (consulta vanilla)");
            if (!ExtensionScope.AppliesTo(character)) return false;
            level = XpBackend.CapLevelForQueries();
            return true;
        }
    }
}
