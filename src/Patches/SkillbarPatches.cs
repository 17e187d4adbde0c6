using System;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Barra de XP da skillbar: mesmo escopo por personagem que o inventario. */
    public static class SkillbarPatches
    {
        public static void Prefix(Skillbar __instance, out bool __state)
        {
            Character? c = __instance.Character;
            __state = ExtensionScope.AppliesTo(c) && ExtensionScope.Push(c);
        }

        /// <summary>
        /// Harmony runs the finalizer on a normal return and when the original throws, so it alone
        /// closes what Prefix opened.
        /// </summary>
        public static void Finalizer(bool __state)
        {
            if (__state) ExtensionScope.Pop();
        }
    }
}
