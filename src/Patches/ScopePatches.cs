/*
 * Harmony prefix and finalizer that open an ExtensionScope around a Character method when it
 * applies, using __state to tell the finalizer whether a push happened.
 */
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    public static class ScopePatches
    {
        public static bool PrefixCharacterOwner(Character __instance, out bool __state)
        {
            // Starts false so early returns leave nothing for the finalizer to pop.
            __state = false;
            if (__instance == null) return Log.Vanilla("CharacterOwner", "character=null");
            if (!ExtensionScope.AppliesTo(__instance)) return true;
            __state = ExtensionScope.Push(__instance);
            return true;
        }

        public static void FinalizerCharacterOwner(bool __state)
        {
            // Pops only after a successful Push, keeping pushes and pops balanced even when the
            // patched method throws.
            if (__state) ExtensionScope.Pop();
        }
    }
}
