using System;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /// <summary>
    /// Mirror legado do nível: até 20 segue exatamente o caminho vanilla; acima de 20, para
    /// personagens no escopo da extensão, o valor legado é limitado ao nível 20 e o corpo
    /// original é pulado. Em falha, o corpo vanilla é executado.
    /// </summary>
    public static class LegacyMirrorPatches
    {
        public static bool Prefix(Character __instance, float val)
        {
            // Returning true runs the original method; false skips it.
            if (ReferenceEquals(__instance, null)) return Log.Vanilla("CharacterOwner", "character=null");
            if (val <= 20f) return Log.Vanilla("Mirror", "nivel <= 20 (mirror vanilla)");
            // Characters outside the extension scope always run the game's original code.
            if (!ExtensionScope.AppliesTo(__instance)) return true;

            try
            {
                if (__instance.IsLoaded)
                    __instance.OldExperience = OldExperienceConverter.GetOldExperienceFromLevel(20f);
                // The save is queued here because the original body, which is skipped, would have
                // handled it.
                __instance.QueueCharacterSave(false);
                if (PluginState.Verbose)
                    Log.Info("Mirror legado limitado ao nivel 20 para " + __instance.CharacterName
                        + " (ExperienceLevel=" + val.ToString("R") + ")");
                return false;
            }
            catch (Exception ex)
            {
                Log.WarnOnce("Mirror legado falhou para " + __instance.CharacterName + ": " + ex.GetType().Name
                    + ": " + ex.Message + " (executando o corpo vanilla)");
                return true;
            }
        }
    }
}
