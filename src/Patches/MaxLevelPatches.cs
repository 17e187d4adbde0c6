/*
 * A Harmony postfix on Character.MaxLevel that records the first hook hit and replaces the result
 * with Policy.EffectiveMaxLevel, cast to float.
 */
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    public static class MaxLevelPatches
    {
        public static void Postfix(Character __instance, ref float __result)
        {
            PatchRegistryEvidence.FirstHook("Character.MaxLevel");
            __result = (float)Policy.EffectiveMaxLevel(__instance, __result);
        }
    }
}
