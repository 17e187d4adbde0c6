using System;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Sincronizacao com preset: Harmony so roda o postfix quando o original terminou, e a
       recriacao vira uma run nova no ledger. */
    public static class PresetSyncPatches
    {
        public static void Postfix(Character __instance, string presetGuid)
        {
            try
            {
                LedgerService.OnPresetSyncSuccess(__instance, presetGuid);
            }
            catch (Exception exc)
            {
                Log.Refuse("preset", "falha " + exc.GetType().Name + ": " + exc.Message + "; ledger mantido", false);
            }
        }
    }
}
