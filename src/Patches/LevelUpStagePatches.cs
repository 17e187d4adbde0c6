using System;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Janela de level-up sem skill a oferecer acima do nivel 20: a recompensa pulada vira recibo
       duravel no ledger e a janela aberta para ela e fechada. */
    public static class LevelUpStagePatches
    {
        /// <summary>
        /// The window is closed only after the receipt is saved; on any failure the game is left as
        /// it is, so an unusable ledger consumes nothing.
        /// </summary>
        public static void PostfixOpenSkillSelectWindow(RoguelikeManager __instance, Character character, SkillSelectWindow __result)
        {
            try
            {
                if (__result == null || __result.SkillChoices.Count > 0) return;
                if (!ExtensionScope.AppliesTo(character)) return;
                int level = character.Level;
                if (level <= XpCurve.VanillaCapLevel) { Log.Refuse("recibo", "nivel " + level + " <= 20 (janela vanilla)"); return; }
                string? error;
                if (!LedgerService.TryRecordSkippedSkill(character, level, out error))
                {
                    Log.Refuse("recibo", "skill pulada nao registrada para " + character.CharacterName + ": " + error + "; janela mantida", false);
                    return;
                }
                __instance.CloseSkillSelectWindow(character);
            }
            catch (Exception exc)
            {
                Log.Refuse("recibo", "falha " + exc.GetType().Name + ": " + exc.Message + "; janela mantida", false);
            }
        }
    }
}
