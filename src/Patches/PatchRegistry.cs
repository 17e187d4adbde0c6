/*
 * Resolves every game method the mod hooks, and the mod's own handler methods, by name through
 * Reflect. It applies them with Harmony only when nothing is missing. TryBuildPlans yields either
 * the full list of Plan records or the exact list of missing names. ApplyAll attaches the plans
 * one target at a time and, on the first failure, unpatches everything under the plugin id. A
 * separate build-code postfix follows and may fail without undoing the gameplay group, while
 * LogOwnership repeats the same resolution to report what Harmony lists as owned by the plugin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /* Registro ESTÁTICO: os alvos resolvem por reflexão NOMEADA. Ausência de qualquer alvo
       = lista `missing` exata + erro diagnosticável e NENHUM patch aplicado.
       Root.SendGameCompleteFromServer precisa existir, mas nunca é patcheado. */
    internal static class PatchRegistry
    {
        /// <summary>
        /// One resolved target with the handlers to attach; any of the four slots may be null, but
        /// AddPlan only creates a Plan when at least one is set.
        /// </summary>
        internal sealed class Plan
        {
            public string Id;
            public MethodBase Target;
            public MethodInfo Prefix, Postfix, Transpiler, Finalizer;
        }

        /// <summary>
        /// Both lists are filled in one pass, so every absent target and handler is reported, not
        /// just the first. Returns false with outPlans null whenever missing is non-empty; on
        /// success outMissing is the empty list.
        /// </summary>
        internal static bool TryBuildPlans(out List<Plan> outPlans, out List<string> outMissing)
        {
            var plans = new List<Plan>();
            var missing = new List<string>();
            var cType = typeof(Character);
            var iType = typeof(InventoryManager);
            var sType = typeof(Skillbar);
            var rmType = typeof(RoguelikeManager);

            // Only checked for existence: if it is absent, a suffixed entry is added and all
            // patching is blocked, yet no Plan is ever created for this method.
            if (Reflect.Method(typeof(Root), "SendGameCompleteFromServer") == null)
                missing.Add("Root.SendGameCompleteFromServer#contrato-nao-patcheado");
            // Handlers passed straight through Reflect.Method become null when absent; AddPlan
            // then reports them as id#handler because the plan is left with no handler at all.
            AddPlan("PostBattleManager.OpenPostBattleMenu", Reflect.Method(typeof(PostBattleManager), "OpenPostBattleMenu"),
                Reflect.Method(typeof(PostBattleFailsafePatches), "Prefix"));
            AddPlan("Character.get_MaxLevel", Reflect.PropertyGetter(cType, "MaxLevel"),
                null, Reflect.Method(typeof(MaxLevelPatches), "Postfix"));
            AddPlan("Character.ExperienceLevelDidSet", Reflect.Method(cType, "ExperienceLevelDidSet", typeof(float)),
                Reflect.Method(typeof(LegacyMirrorPatches), "Prefix"));
            AddPlan("Character.GetExperienceFloorForLevel", Reflect.Method(cType, "GetExperienceFloorForLevel", typeof(int)),
                Reflect.Method(typeof(XpStaticPatches), "PrefixFloor"));
            AddPlan("Character.GetExperienceForNextLevel", Reflect.Method(cType, "GetExperienceForNextLevel", typeof(int)),
                Reflect.Method(typeof(XpStaticPatches), "PrefixNext"));
            AddPlan("Character.GetExperienceLevelFromExperience",
                Reflect.Method(cType, "GetExperienceLevelFromExperience", typeof(float)),
                Reflect.Method(typeof(XpStaticPatches), "PrefixLevelFromXp"));
            AddPlan("Character.GetExperienceFromExperienceLevel",
                Reflect.Method(cType, "GetExperienceFromExperienceLevel", typeof(float)),
                Reflect.Method(typeof(XpStaticPatches), "PrefixXpFromLevel"));
            AddPlan("Character.GetLevelFromExperience", Reflect.Method(cType, "GetLevelFromExperience", typeof(float)),
                Reflect.Method(typeof(XpStaticPatches), "PrefixLevelIndex"));
            // Resolved once and shared by four targets, so a missing owner handler is reported a
            // single time rather than once per target.
            var owner = Handler(typeof(ScopePatches), "PrefixCharacterOwner");
            var ownerFin = Handler(typeof(ScopePatches), "FinalizerCharacterOwner");
            // The null postfix and the named finalizer argument put ownerFin in the finalizer
            // slot; Harmony runs finalizers even when the original throws.
            AddPlan("Character.get_Experience", Reflect.PropertyGetter(cType, "Experience"),
                owner, null, finalizer: ownerFin);
            AddPlan("Character.get_ExpForNextLevel", Reflect.PropertyGetter(cType, "ExpForNextLevel"),
                owner, null, finalizer: ownerFin);
            AddPlan("Character.get_MaxExperience", Reflect.PropertyGetter(cType, "MaxExperience"),
                owner, null, finalizer: ownerFin);
            AddPlan("Character.GiveExperience", Reflect.Method(cType, "GiveExperience", typeof(float), typeof(bool)),
                owner, null, finalizer: ownerFin);
            // Positional arguments here map to prefix, postfix, transpiler (null) and finalizer.
            AddPlan("InventoryManager.RefreshHealthbars", Reflect.Method(iType, "RefreshHealthbars"),
                Handler(typeof(InventoryManagerPatches), "Prefix"),
                Handler(typeof(InventoryManagerPatches), "Postfix"), null,
                Handler(typeof(InventoryManagerPatches), "Finalizer"));
            // Prefix and finalizer only; the two nulls fill the postfix and transpiler slots.
            AddPlan("Skillbar.UpdateExpBar", Reflect.Method(sType, "UpdateExpBar"),
                Handler(typeof(SkillbarPatches), "Prefix"), null, null,
                Handler(typeof(SkillbarPatches), "Finalizer"));

            AddPlan("RoguelikeManager.GetSkillChoices", Reflect.Method(rmType, "GetSkillChoices"),
                Reflect.Method(typeof(RewardQueryPatches), "PrefixSkillChoices"));
            AddPlan("RoguelikeManager.GetItemChoices", Reflect.Method(rmType, "GetItemChoices"),
                Handler(typeof(RewardQueryPatches), "PrefixItemChoices"),
                Handler(typeof(RewardQueryPatches), "PostfixItemChoices"));
            AddPlan("RoguelikeManager.GetRoguelikeLevelsNeededCount",
                Reflect.Method(rmType, "GetRoguelikeLevelsNeededCount"), null,
                Reflect.Method(typeof(RewardQueryPatches), "PostfixNeededCount"));
            AddPlan("RoguelikeManager.OpenSkillSelectWindow", Reflect.Method(rmType, "OpenSkillSelectWindow"),
                null, Reflect.Method(typeof(LevelUpStagePatches), "PostfixOpenSkillSelectWindow"));
            AddPlan("RoguelikeManager.RerollSkill", Reflect.Method(rmType, "RerollSkill"),
                Reflect.Method(typeof(RerollPatches), "PrefixRerollSkill"));
            AddPlan("Character.SyncCharacterToPreset", Reflect.Method(cType, "SyncCharacterToPreset"),
                null, Reflect.Method(typeof(PresetSyncPatches), "Postfix"));

            // Returning before handing out plans means callers never receive a partial plan list.
            if (missing.Count > 0) { outPlans = null; outMissing = missing; return false; }
            outPlans = plans; outMissing = missing; return true;

            // A handler that fails to resolve also counts as missing, with the "#handler" suffix.
            // A renamed patch method therefore blocks application just like an absent game method:
            // AddPlan catches a plan left with no handler, Handler one of a target's several.
            MethodInfo Handler(Type patches, string name)
            {
                var handler = Reflect.Method(patches, name);
                if (handler == null) missing.Add(patches.Name + "." + name + "#handler");
                return handler;
            }

            // Local function declared after the returns, which C# allows; it captures plans and
            // missing from the enclosing method. A null target records the bare id, e.g.
            // Character.get_MaxLevel if that property cannot be found.
            void AddPlan(string id, MethodBase target,
                MethodInfo prefix = null, MethodInfo postfix = null,
                MethodInfo transpiler = null, MethodInfo finalizer = null)
            {
                if (target == null) { missing.Add(id); return; }
                // Reached when the target exists but every handler slot is null. This happens when
                // a handler passed without Handler failed to resolve.
                if (prefix == null && postfix == null && transpiler == null && finalizer == null)
                {
                    missing.Add(id + "#handler");
                    return;
                }
                plans.Add(new Plan { Id = id, Target = target, Prefix = prefix, Postfix = postfix,
                                     Transpiler = transpiler, Finalizer = finalizer });
            }
        }

        /// <summary>
        /// Joins every missing name with commas; ApplyAll and LogOwnership both use it, so they
        /// report the same text.
        /// </summary>
        private static string MissingError(List<string> missing)
        {
            return "alvos Harmony ausentes nesta DLL: " + string.Join(", ", missing.ToArray())
                + " - NENHUM patch do mod foi aplicado (fail-closed)";
        }

        /// <summary>
        /// Returns true once the gameplay group is fully applied, even if the build-code postfix is
        /// not. On false, error holds either the missing list or the failing plan id with its
        /// exception.
        /// </summary>
        public static bool ApplyAll(Harmony harmony, out string error)
        {
            error = null;
            List<Plan> plans;
            List<string> missing;
            if (!TryBuildPlans(out plans, out missing))
            {
                error = MissingError(missing);
                return false;
            }
            // Tracks what has been patched so far; its count goes to Rollback and to the final log
            // line.
            var applied = new List<Plan>();
            foreach (var p in plans)
            {
                try
                {
                    // Each target gets its own processor carrying all of its handlers, and Patch()
                    // applies them together.
                    var processor = harmony.CreateProcessor(p.Target);
                    if (p.Prefix != null) processor.AddPrefix(new HarmonyMethod(p.Prefix));
                    if (p.Postfix != null) processor.AddPostfix(new HarmonyMethod(p.Postfix));
                    if (p.Transpiler != null) processor.AddTranspiler(new HarmonyMethod(p.Transpiler));
                    if (p.Finalizer != null) processor.AddFinalizer(new HarmonyMethod(p.Finalizer));
                    processor.Patch();
                    applied.Add(p);
                }
                catch (Exception exc)
                {
                    error = "falha ao aplicar " + p.Id + ": " + exc.GetType().Name + ": " + exc.Message;
                    // Rollback removes every patch owned by Plugin.PluginGuid, so targets patched
                    // earlier in this loop are undone. The method then returns false without
                    // attempting the remaining plans.
                    Rollback(harmony, applied.Count);
                    return false;
                }
            }

            /* Grupo não-crítico: uma falha aqui não desfaz o grupo de gameplay. */
            try
            {
                MethodInfo bcOriginal, bcPatch;
                string bcWhy;
                // TryResolve reports through bcWhy either why it declined or, on success, what it
                // resolved; both branches log that text.
                if (!BuildCodePatches.TryResolve(out bcOriginal, out bcPatch, out bcWhy))
                {
                    Log.Info("build code: postfix NAO aplicado (" + bcWhy + "); grupo critico intacto");
                }
                else
                {
                    var bcProcessor = harmony.CreateProcessor(bcOriginal);
                    bcProcessor.AddPostfix(new HarmonyMethod(bcPatch));
                    bcProcessor.Patch();
                    Log.Info("build code: postfix aplicado em " + bcWhy + " (R-ULLP-1)");
                }
            }
            catch (Exception bcExc)
            {
                // Any exception from resolving or patching the build-code postfix is only logged,
                // and the method still reports success for the gameplay group.
                Log.Warn("build code: postfix NAO aplicado (" + bcExc.GetType().Name + ": "
                    + bcExc.Message + "); grupo critico intacto");
            }

            // Reached only after every plan was patched, so applied.Count equals plans.Count here.
            Log.Info("Grupo de gameplay aplicado: " + applied.Count + " alvos; "
                + "Root.SendGameCompleteFromServer sem patch (BANTER-1)");
            return true;
        }

        /// <summary>
        /// Diagnostic check callable at any time, e.g. from the post-battle prefix. It resolves the
        /// plans again instead of keeping state, and turns any exception into a warning.
        /// </summary>
        internal static void LogOwnership(string origin)
        {
            try
            {
                List<Plan> plans;
                List<string> missing;
                if (!TryBuildPlans(out plans, out missing))
                {
                    Log.Refuse("ownership/" + origin, MissingError(missing), true);
                    return;
                }
                int mine = 0;
                // A target counts as the mod's only if Harmony's patch info lists
                // Plugin.PluginGuid among its owners; every other target is refused by id. With
                // one unowned target among the 20 plans, the log shows gameplay=19/20 plus one
                // refusal.
                foreach (var p in plans)
                {
                    var info = Harmony.GetPatchInfo(p.Target);
                    if (info != null && info.Owners.Contains(Plugin.PluginGuid)) mine++;
                    else Log.Refuse("ownership/" + origin, "owner ausente em " + p.Id, true);
                }
                // rootPatched is false when the Root method is absent, has no patch info, or is
                // patched only by other owners.
                var rootMethod = Reflect.Method(typeof(Root), "SendGameCompleteFromServer");
                var rootInfo = rootMethod == null ? null : Harmony.GetPatchInfo(rootMethod);
                bool rootPatched = rootInfo != null && rootInfo.Owners.Contains(Plugin.PluginGuid);
                /* Registra se o depurador possui patches em GetCharacterLootDropModifier. */
                var dropMethod = Reflect.Method(typeof(GameLogic), "GetCharacterLootDropModifier");
                // Only records whether the debugger's owner id has patched this method; the value
                // is logged and affects nothing else.
                var dropInfo = dropMethod == null ? null : Harmony.GetPatchInfo(dropMethod);
                bool debuggerLootModifier = dropInfo != null && dropInfo.Owners.Contains("com.obberix.roguelikedebugger");
                // Assembly location and module version id identify which game binary the
                // reflection ran against.
                Log.Info("ownership [" + origin + "]: gameplay=" + mine + "/" + plans.Count
                    + " resultPatched=" + rootPatched
                    + " debuggerLootModifier=" + debuggerLootModifier
                    + " assembly=" + typeof(Root).Assembly.Location
                    + " mvid=" + typeof(Root).Module.ModuleVersionId);
                // A patch on the Root method by this plugin is logged as a refusal, but nothing is
                // unpatched here.
                if (rootPatched) Log.Refuse("ownership/" + origin,
                    "Root.SendGameCompleteFromServer PATCHED (BANTER-1)", true);
            }
            catch (Exception exc)
            {
                Log.Warn("ownership [" + origin + "] NAO CONFERIDO: " + exc.GetType().Name + ": " + exc.Message);
            }
        }

        /// <summary>
        /// Removes all patches under the plugin id rather than walking the applied plans. A failure
        /// while unpatching is logged as an error and not rethrown, so ApplyAll still returns its
        /// own error.
        /// </summary>
        private static void Rollback(Harmony harmony, int count)
        {
            try { Harmony.UnpatchID(Plugin.PluginGuid); }
            catch (Exception exc)
            {
                Log.Error("rollback falhou: " + exc.GetType().Name + ": " + exc.Message);
            }
        }
    }
}
