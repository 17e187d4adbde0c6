using System;
using System.Collections.Generic;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /// <summary>
    /// Prefix on PostBattleManager.OpenPostBattleMenu, with parameters bound by name to the
    /// original's. It returns void, so the original always runs after it.
    /// </summary>
    public static class PostBattleFailsafePatches
    {
        private static void Deny(string reason)
        {
            Log.Refuse("pos-batalha", reason, false);
        }

        public static void Prefix(bool victory, List<Character> roguelikeCharactersToLevel)
        {
            try
            {
                Log.Info("pos-batalha: hook entrou; victory=" + victory + " lista=" + (roguelikeCharactersToLevel == null ? "null" : roguelikeCharactersToLevel.Count.ToString()) + " enabled=" + PluginState.Enabled + " grupo=" + PluginState.GameplayGroupApplied);
                PatchRegistryEvidence.FirstHook("PostBattleManager.OpenPostBattleMenu");
                PatchRegistry.LogOwnership("pos-batalha");
                // Each guard returns before any XP is given, so a denied battle changes nothing.
                if (!victory) { Deny("victory=False"); return; }
                if (roguelikeCharactersToLevel == null) { Deny("roguelikeCharactersToLevel=null"); return; }
                if (!PluginState.Enabled) { Deny("General.Enabled=False"); return; }
                if (!PluginState.GameplayGroupApplied) { Deny("GameplayGroupApplied=False"); return; }
                if (!GameState.IsRoguelikeMode()) { Deny("IsRoguelikeMode=False"); return; }
                if (GameState.IsMultiplayer()) { Deny("IsMultiplayer=True (inclui rede incerta)"); return; }
                GameLogic logic = GameLogic.instance;
                if (logic == null) { Deny("GameLogic.instance=null"); return; }
                System.Collections.Generic.IEnumerable<Character> enumerable = logic.ControlledCharacters;
                if (enumerable == null) { Deny("ControlledCharacters=null"); return; }
                // Iterates a copy, so the loop does not enumerate ControlledCharacters itself
                // while XP is being given.
                List<Character> characters = new System.Collections.Generic.List<Character>(enumerable);
                if (characters.Count == 0) { Deny("ControlledCharacters vazio"); return; }
                RoguelikeSettings settings = GameState.Settings();
                foreach (Character character in characters)
                {
                    if (character == null) { Deny("character=null na lista controlada"); continue; }
                    Log.Info("pos-batalha: personagem=" + character.CharacterName + " nivel=" + character.Level + " IsAI=" + character.IsAI + " IsRoguelikeCharacter=" + character.IsRoguelikeCharacter);
                    if (character.IsAI) { Deny("IsAI=True: " + character.CharacterName); continue; }
                    if (!character.IsRoguelikeCharacter) { Deny("IsRoguelikeCharacter=False: " + character.CharacterName); continue; }
                    // Characters the original already levels are skipped, so no one gets two
                    // levels from one battle.
                    if (roguelikeCharactersToLevel.Contains(character)) { Deny("nivel adicional nao concedido: ja na lista vanilla: " + character.CharacterName); continue; }
                    if (!Policy.CanAdvance(character, settings)) { Deny("Policy.CanAdvance=False: " + character.CharacterName + "; " + PluginState.LastDenial); continue; }
                    int before = character.Level;
                    // Gives exactly the XP still needed for the next level. Both calls go through
                    // the scope patches, so ExtensionScope can be active for them. Adding the
                    // character to the list lets the menu that opens next treat it as leveled.
                    character.GiveExperience(character.ExpForNextLevel, false);
                    roguelikeCharactersToLevel.Add(character);
                    Log.Info("pos-batalha (failsafe): nivel estendido concedido a " + character.CharacterName + " (" + before + " -> " + character.Level + "); janela vanilla nao havia promovido");
                }
            }
            catch (Exception exception)
            {
                // An exception leaves the original flow in place, but characters handled before it
                // keep their XP.
                Deny("falha " + exception.GetType().Name + ": " + exception.Message + "; fluxo vanilla mantido");
            }
        }
    }
}
