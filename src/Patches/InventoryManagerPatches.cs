using System;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Barras do inventario: o escopo do personagem exibido fica aberto durante o refresh, para que
       as consultas estaticas de XP respondam com a curva estendida. */
    public static class InventoryManagerPatches
    {
        /// <summary>
        /// __state tells whether this call pushed, so the scope is closed exactly once: by Postfix
        /// on a normal return, by Finalizer only when the original threw.
        /// </summary>
        public static void Prefix(InventoryManager __instance, out bool __state)
        {
            Character? c = __instance.Character;
            __state = ExtensionScope.AppliesTo(c) && ExtensionScope.Push(c);
        }

        public static void Postfix(bool __state)
        {
            if (__state) ExtensionScope.Pop();
        }

        public static void Finalizer(Exception __exception, bool __state)
        {
            if (__exception != null && __state) ExtensionScope.Pop();
        }
    }
}
