using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /// <summary>
    /// Collects the Harmony targets and applies them as one group: either every gameplay patch
    /// stays or the whole Harmony ID is removed.
    /// </summary>
    internal static class PatchRegistry
    {
        // Monta o plano SEM tocar no Harmony: coleta todos os alvos e, se algum faltar, devolve a lista
        // de ausentes sem ter modificado nada. O chamador decide o que fazer; ninguem grava patch parcial.
        internal static bool TryBuildPlans(out List<Plan> outPlans, out List<string> outMissing)
        {
            List<Plan> plans = new List<Plan>();
            List<string> missing = new List<string>();
            Type character = typeof(Character);
            Type inventory = typeof(InventoryManager);
            Type skillbar = typeof(Skillbar);
            Type manager = typeof(RoguelikeManager);
            // This transpiler is the critical one. ApplyAll checks
            // BattleResultTranspiler.LastApplied after the loop and rolls everything back if it
            // refused.
            Add("Root.SendGameCompleteFromServer", Reflect.Method(typeof(Root), "SendGameCompleteFromServer"), null, null, Reflect.Method(typeof(BattleResultPatches), "Transpiler"));

            Add("Character.get_MaxLevel", Reflect.PropertyGetter(character, "MaxLevel"), null, Reflect.Method(typeof(MaxLevelPatches), "Postfix"), null);

            Add("Character.ExperienceLevelDidSet", Reflect.Method(character, "ExperienceLevelDidSet", typeof(float)), Reflect.Method(typeof(LegacyMirrorPatches), "Prefix"), null, null);

            Add("Character.GetExperienceFloorForLevel", Reflect.Method(character, "GetExperienceFloorForLevel", typeof(int)), Reflect.Method(typeof(XpStaticPatches), "PrefixFloor"), null, null);
            Add("Character.GetExperienceForNextLevel", Reflect.Method(character, "GetExperienceForNextLevel", typeof(int)), Reflect.Method(typeof(XpStaticPatches), "PrefixNext"), null, null);
            Add("Character.GetExperienceLevelFromExperience", Reflect.Method(character, "GetExperienceLevelFromExperience", typeof(float)), Reflect.Method(typeof(XpStaticPatches), "PrefixLevelFromXp"), null, null);
            Add("Character.GetExperienceFromExperienceLevel", Reflect.Method(character, "GetExperienceFromExperienceLevel", typeof(float)), Reflect.Method(typeof(XpStaticPatches), "PrefixXpFromLevel"), null, null);
            Add("Character.GetLevelFromExperience", Reflect.Method(character, "GetLevelFromExperience", typeof(float)), Reflect.Method(typeof(XpStaticPatches), "PrefixLevelIndex"), null, null);

            MethodInfo scopePrefix = Reflect.Method(typeof(ScopePatches), "PrefixCharacterOwner");
            MethodInfo scopeFinalizer = Reflect.Method(typeof(ScopePatches), "FinalizerCharacterOwner");
            // The shared scope prefix and finalizer wrap these getters and GiveExperience, so the
            // XP prefixes can see an active ExtensionScope while they run. The finalizer goes in
            // the sixth slot, and the nulls keep the positional order prefix, postfix, transpiler,
            // finalizer.
            Add("Character.get_Experience", Reflect.PropertyGetter(character, "Experience"), scopePrefix, null, null, scopeFinalizer);
            Add("Character.get_ExpForNextLevel", Reflect.PropertyGetter(character, "ExpForNextLevel"), scopePrefix, null, null, scopeFinalizer);
            Add("Character.get_MaxExperience", Reflect.PropertyGetter(character, "MaxExperience"), scopePrefix, null, null, scopeFinalizer);
            Add("Character.GiveExperience", Reflect.Method(character, "GiveExperience", typeof(float), typeof(bool)), scopePrefix, null, null, scopeFinalizer);

            Add("InventoryManager.RefreshHealthbars", Reflect.Method(inventory, "RefreshHealthbars"), Reflect.Method(typeof(InventoryManagerPatches), "Prefix"), Reflect.Method(typeof(InventoryManagerPatches), "Postfix"), null, Reflect.Method(typeof(InventoryManagerPatches), "Finalizer"));
            Add("Skillbar.UpdateExpBar", Reflect.Method(skillbar, "UpdateExpBar"), Reflect.Method(typeof(SkillbarPatches), "Prefix"), null, null, Reflect.Method(typeof(SkillbarPatches), "Finalizer"));

            Add("RoguelikeManager.GetSkillChoices", Reflect.Method(manager, "GetSkillChoices"), Reflect.Method(typeof(RewardQueryPatches), "PrefixSkillChoices"), null, null);
            Add("RoguelikeManager.GetItemChoices", Reflect.Method(manager, "GetItemChoices"), Reflect.Method(typeof(RewardQueryPatches), "PrefixItemChoices"), Reflect.Method(typeof(RewardQueryPatches), "PostfixItemChoices"), null);
            Add("RoguelikeManager.GetRoguelikeLevelsNeededCount", Reflect.Method(manager, "GetRoguelikeLevelsNeededCount"), null, Reflect.Method(typeof(RewardQueryPatches), "PostfixNeededCount"), null);
            Add("RoguelikeManager.OpenSkillSelectWindow", Reflect.Method(manager, "OpenSkillSelectWindow"), null, Reflect.Method(typeof(LevelUpStagePatches), "PostfixOpenSkillSelectWindow"), null);
            Add("RoguelikeManager.RerollSkill", Reflect.Method(manager, "RerollSkill"), Reflect.Method(typeof(RerollPatches), "PrefixRerollSkill"), null, null);

            Add("Character.SyncCharacterToPreset", Reflect.Method(character, "SyncCharacterToPreset"), null, Reflect.Method(typeof(PresetSyncPatches), "Postfix"), null);

            // On any gap outPlans is null, so callers must check the return value before using it.
            if (missing.Count > 0) { outPlans = null; outMissing = missing; return false; }
            outPlans = plans;
            outMissing = missing;
            return true;

            // A resolved target with no resolved handler is reported as id#handler, so an
            // unresolved patch method also blocks the whole group.
            void Add(string id, MethodBase target, MethodInfo prefix = null, MethodInfo postfix = null, MethodInfo transpiler = null, MethodInfo finalizer = null)
            {
                if (target == null) { missing.Add(id); return; }
                if (prefix == null && postfix == null && transpiler == null && finalizer == null) { missing.Add(id + "#handler"); return; }
                plans.Add(new Plan
                {
                    Id = id,
                    Target = target,
                    Prefix = prefix,
                    Postfix = postfix,
                    Transpiler = transpiler,
                    Finalizer = finalizer
                });
            }
        }

        private static string MissingError(List<string> missing)
        {
            return "alvos Harmony ausentes nesta DLL: " + string.Join(", ", missing.ToArray()) + " - NENHUM patch do mod foi aplicado (fail-closed)";
        }

        public static bool ApplyAll(Harmony harmony, out string error)
        {
            error = null;
            List<Plan> plans;
            List<string> missing;
            // Nothing has been patched yet when this returns false.
            if (!TryBuildPlans(out plans, out missing)) { error = MissingError(missing); return false; }
            List<Plan> applied = new List<Plan>();
            foreach (Plan plan in plans)
            {
                try
                {
                    PatchProcessor processor = harmony.CreateProcessor(plan.Target);
                    if (plan.Prefix != null) processor.AddPrefix(new HarmonyMethod(plan.Prefix));
                    if (plan.Postfix != null) processor.AddPostfix(new HarmonyMethod(plan.Postfix));
                    if (plan.Transpiler != null) processor.AddTranspiler(new HarmonyMethod(plan.Transpiler));
                    if (plan.Finalizer != null) processor.AddFinalizer(new HarmonyMethod(plan.Finalizer));
                    // The transpiler runs during Patch(), which is why LastApplied is only
                    // meaningful after the loop.
                    processor.Patch();
                    applied.Add(plan);
                }
                catch (Exception exception)
                {
                    error = "falha ao aplicar " + plan.Id + ": " + exception.GetType().Name + ": " + exception.Message;
                    // Rollback removes every patch under the mod's Harmony ID, not only the plans
                    // applied so far.
                    Rollback(harmony, applied.Count);
                    return false;
                }
            }
            if (!BattleResultTranspiler.LastApplied)
            {
                // Transpiler critico recusado: grupo de gameplay inteiro volta atras.
                error = "transpiler critico do resultado recusou o alvo (" + (BattleResultTranspiler.LastFailure ?? "motivo desconhecido") + "); grupo de gameplay revertido inteiro";
                Rollback(harmony, applied.Count);
                return false;
            }
            // The post-battle failsafe sits outside the gameplay group. If it cannot be resolved
            // or patched, this only warns and still returns true. It is patched after the
            // transpiler check, so a refused transpiler never leaves it applied on its own.
            try
            {
                MethodInfo closeMenu = Reflect.Method(typeof(PostBattleManager), "OpenPostBattleMenu");
                MethodInfo failsafe = Reflect.Method(typeof(PostBattleFailsafePatches), "Prefix");
                if (closeMenu != null && failsafe != null)
                {
                    PatchProcessor failsafeProcessor = harmony.CreateProcessor(closeMenu);
                    failsafeProcessor.AddPrefix(new HarmonyMethod(failsafe));
                    failsafeProcessor.Patch();
                    Log.Info("failsafe de pos-batalha aplicado em PostBattleManager.OpenPostBattleMenu");
                }
                else
                {
                    Log.Warn("failsafe de pos-batalha NAO aplicado: " + (closeMenu == null ? "PostBattleManager.OpenPostBattleMenu" : "PostBattleFailsafePatches.Prefix") + " nao resolvido (sem efeito; grupo critico intacto)");
                }
            }
            catch (Exception exception)
            {
                Log.Warn("failsafe de pos-batalha NAO aplicado (" + exception.GetType().Name + ": " + exception.Message + "); grupo critico intacto");
            }
            Log.Info("Grupo de gameplay aplicado: " + applied.Count + " alvos; janela estrutural encontrada " + BattleResultTranspiler.LastMatchCount + "x");
            return true;
        }

        /// <summary>
        /// Diagnostic only: rebuilds the plan list to reach the targets and logs which ones carry a
        /// patch from the mod's Harmony ID. Exceptions are logged and swallowed, since the
        /// post-battle prefix calls this before its own checks.
        /// </summary>
        internal static void LogOwnership(string origin)
        {
            try
            {
                List<Plan> plans;
                List<string> missing;
                if (!TryBuildPlans(out plans, out missing)) { Log.Refuse("ownership/" + origin, MissingError(missing), true); return; }
                int owned = 0;
                foreach (Plan plan in plans)
                {
                    HarmonyLib.Patches info = Harmony.GetPatchInfo(plan.Target);
                    // Owners holds Harmony IDs, so this matches only if the instance given to
                    // ApplyAll was created with this same string. The same literal is used in
                    // Rollback.
                    if (info != null && info.Owners.Contains("com.obberix.roguelikeunlimitedlevelprogression")) owned++; else Log.Refuse("ownership/" + origin, "owner ausente em " + plan.Id, true);
                }
                MethodInfo closeMenu = Reflect.Method(typeof(PostBattleManager), "OpenPostBattleMenu");
                HarmonyLib.Patches closeInfo = closeMenu == null ? null : Harmony.GetPatchInfo(closeMenu);
                // Checks the failsafe prefix by its declaring type as well as its owner, so
                // another prefix from the mod on this method does not count.
                bool failsafeInPlace = closeInfo != null && closeInfo.Prefixes.Any(p => p.owner == "com.obberix.roguelikeunlimitedlevelprogression" && p.PatchMethod.DeclaringType == typeof(PostBattleFailsafePatches));
                MethodInfo lootTarget = Reflect.Method(typeof(GameLogic), "GetCharacterLootDropModifier");
                HarmonyLib.Patches lootInfo = lootTarget == null ? null : Harmony.GetPatchInfo(lootTarget);
                // Only reports whether the debugger's Harmony ID has patched the loot modifier;
                // nothing here depends on it.
                bool debugger = lootInfo != null && lootInfo.Owners.Contains("com.obberix.roguelikedebugger");
                Log.Info("ownership [" + origin + "]: gameplay=" + owned + "/" + plans.Count + " failsafePrefix=" + failsafeInPlace + " debuggerLootModifier=" + debugger + " assembly=" + typeof(Root).Assembly.Location + " mvid=" + typeof(Root).Module.ModuleVersionId);
                if (!failsafeInPlace) Log.Refuse("ownership/" + origin, "prefix failsafe ausente AGORA", true);
            }
            catch (Exception exception)
            {
                Log.Warn("ownership [" + origin + "] NAO CONFERIDO: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void Rollback(Harmony harmony, int count)
        {
            try
            {
                Harmony.UnpatchID("com.obberix.roguelikeunlimitedlevelprogression");
            }
            catch (Exception exception)
            {
                Log.Error("rollback falhou: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// One target with up to four handlers; null handlers are skipped when applying.
        /// </summary>
        internal sealed class Plan
        {
            public string Id;
            public MethodBase Target;
            public MethodInfo Prefix;
            public MethodInfo Postfix;
            public MethodInfo Transpiler;
            public MethodInfo Finalizer;
        }
    }
}
