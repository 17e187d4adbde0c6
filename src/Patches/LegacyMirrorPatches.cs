using System;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    public static class LegacyMirrorPatches
    {
        // Prefixo do espelho legado. Para nível > 20 dentro do escopo da
        // sessão, grava OldExperience limitado ao nível 20, agenda o save do personagem
        // e pula o corpo vanilla.
        public static bool Prefix(Character __instance, float val)
        {
            // Harmony runs the vanilla body only when this returns true, so whatever Log.Vanilla
            // returns decides that.
            if ((object)__instance == null) return Log.Vanilla("CharacterOwner", "character=null");
            if (val <= XpCurve.VanillaCapLevel) return Log.Vanilla("Mirror", "nivel <= 20 (mirror vanilla)");  // comportamento original
            bool networked;
            if (!ExtensionScope.TryGetSession(__instance, out networked))
            {
                // With no session, the vanilla body always runs unchanged.
                return true;   // fora do escopo da sessão, NUNCA mexe
            }
            try
            {
                // In a networked session with a character that isn't owned, vanilla is skipped and
                // nothing is written or saved.
                if (networked && !__instance.Owned) return false;   // personagem não possuído: pula
                // Unloaded characters skip the OldExperience write but still get a save queued.
                if (__instance.IsLoaded)
                {
                    // OldExperience limitado ao nível 20, independente de XpBackend.Ready.
                    __instance.OldExperience = OldExperienceConverter.GetOldExperienceFromLevel(XpCurve.VanillaCapLevel);
                }
                __instance.QueueCharacterSave(false);
                if (PluginState.Verbose) Log.Info("Mirror legado limitado ao nivel 20 para " + __instance.CharacterName + " (ExperienceLevel=" + val.ToString("R") + ")");
                return false;
            }
            catch (Exception ex)
            {
                Log.WarnOnce("Mirror legado falhou para " + __instance.CharacterName + ": " + ex.GetType().Name + ": " + ex.Message + " (executando o corpo vanilla)");
                // Vanilla runs after a failure even if OldExperience was already written.
                return true;
            }
        }
    }
}
