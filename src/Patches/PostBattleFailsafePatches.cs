/*
 * Harmony prefix on PostBattleManager.OpenPostBattleMenu that, after a victory, may add local
 * roguelike characters to the list of characters to level, which the original then receives. Each
 * failed guard logs a refusal through Deny and returns. The prefix returns void, so the original
 * always runs, and every exception is caught for the same reason. A character is added only after
 * GiveExperience actually raises its level.
 */
using System;
using System.Collections.Generic;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Failsafe de pós-batalha: de forma estritamente ADITIVA, concede o nível estendido ao
       personagem local que a lista vanilla não promoveu — e só após o XP provar o ganho de
       nível. Toda recusa é registrada e o fluxo vanilla segue. */
    public static class PostBattleFailsafePatches
    {
        /// <summary>
        /// Refusals here pass false as Log.Refuse's third argument, unlike the ownership checks in
        /// PatchRegistry, which pass true.
        /// </summary>
        private static void Deny(string reason)
        {
            Log.Refuse("pos-batalha", reason, false);
        }

        /// <summary>
        /// Parameter names must match the original's so Harmony can inject them. The list is the
        /// instance the original uses, so adding to it changes which characters it levels.
        /// </summary>
        public static void Prefix(bool victory, List<Character> roguelikeCharactersToLevel)
        {
            try
            {
                Log.Info("pos-batalha: hook entrou; victory=" + victory
                    + " lista=" + (roguelikeCharactersToLevel == null ? "null" : roguelikeCharactersToLevel.Count.ToString())
                    + " enabled=" + PluginState.Enabled + " grupo=" + PluginState.GameplayGroupApplied);
                // Evidence and ownership are logged before any guard, so they are recorded even on
                // defeat.
                PatchRegistryEvidence.FirstHook("PostBattleManager.OpenPostBattleMenu");
                PatchRegistry.LogOwnership("pos-batalha");
                if (!victory) { Deny("victory=False"); return; }
                if (roguelikeCharactersToLevel == null)
                {
                    Deny("roguelikeCharactersToLevel=null"); return;
                }
                if (!PluginState.Enabled) { Deny("General.Enabled=False"); return; }
                if (!PluginState.GameplayGroupApplied) { Deny("GameplayGroupApplied=False"); return; }
                if (!GameState.IsRoguelikeMode()) { Deny("IsRoguelikeMode=False"); return; }
                // Only the success of TryGetMultiplayer matters; its out value is discarded.
                if (!GameState.TryGetMultiplayer(out _))
                {
                    Deny("sessao de rede indeterminada"); return;
                }
                var logic = GameLogic.instance;
                if (logic == null) { Deny("GameLogic.instance=null"); return; }
                var controlled = logic.ControlledCharacters;
                if (controlled == null) { Deny("ControlledCharacters=null"); return; }
                var owned = logic.AllMyCharacters;
                if (owned == null) { Deny("AllMyCharacters=null"); return; }
                // Iterates a copy, so changes to ControlledCharacters while experience is granted
                // do not disturb the loop.
                var snapshot = new List<Character>(controlled);
                if (snapshot.Count == 0) { Deny("ControlledCharacters vazio"); return; }
                var settings = GameState.Settings();

                foreach (var character in snapshot)
                {
                    if (ReferenceEquals(character, null)) { Deny("character=null na lista controlada"); continue; }
                    Log.Info("pos-batalha: personagem=" + character.CharacterName
                        + " nivel=" + character.Level + " IsAI=" + character.IsAI
                        + " IsRoguelikeCharacter=" + character.IsRoguelikeCharacter);
                    // Checks run in order, and the first failure is the only reason logged for
                    // that character. Ownership requires both membership in AllMyCharacters and
                    // Owned.
                    if (character.IsAI) Deny("IsAI=True: " + character.CharacterName);
                    else if (!character.IsRoguelikeCharacter) Deny("IsRoguelikeCharacter=False: " + character.CharacterName);
                    else if (!owned.Contains(character) || !character.Owned) Deny("fora da propriedade local (AllMyCharacters / Owned): " + character.CharacterName);
                    else if (roguelikeCharactersToLevel.Contains(character)) Deny("nivel adicional nao concedido: ja na lista vanilla: " + character.CharacterName);
                    else if (!Policy.CanAdvance(character, settings)) Deny("Policy.CanAdvance=False: " + character.CharacterName + "; " + PluginState.LastDenial);
                    else
                    {
                        // Level is compared before and after the grant. For example, 24 before and
                        // 25 after adds the character. If it is still 24 afterwards, a denial is
                        // logged and the character is not added, though the experience already
                        // given is not taken back.
                        int before = character.Level;
                        /* Só depois do nível provado o personagem entra na lista vanilla. */
                        character.GiveExperience(character.ExpForNextLevel, false);
                        if (character.Level <= before)
                        {
                            /* o XP concedido não elevou o nível: sem recompensa adicional. */
                            Deny("XP nao aumentou o nivel; sem recompensa adicional: " + character.CharacterName);
                        }
                        else
                        {
                            // Reached only after the level rise is proven, and only for characters
                            // not already in the list.
                            roguelikeCharactersToLevel.Add(character);
                            Log.Info("pos-batalha (failsafe): nivel estendido concedido a " + character.CharacterName
                                + " (" + before + " -> " + character.Level
                                + "); janela vanilla nao havia promovido");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception ends the loop for the remaining characters; characters already
                // added stay in the list.
                Deny("falha " + exc.GetType().Name + ": " + exc.Message + "; fluxo vanilla mantido");
            }
        }
    }
}
