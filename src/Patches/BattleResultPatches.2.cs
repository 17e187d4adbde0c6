using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Core;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    /// <summary>
    /// Membros do jogo resolvidos por nome (reflexão), para que a ausência de qualquer um
    /// mantenha o IL original.
    /// </summary>
    public sealed class BattleResultTarget
    {
        public MethodInfo GetLevel;
        /// <summary>GlobalSettingsManager::get_instance.</summary>
        public MethodInfo GetRoguelikeSettings;
        public FieldInfo RoguelikeManagerField;
        public FieldInfo RoguelikeMaxLevelField;
        public MethodInfo GiveExperience;
        public MethodInfo ListAddCharacter;
        public MethodInfo CanAdvance;
    }

    /// <summary>
    /// Detector de fronteira para `if (character.Level &gt;= RoguelikeMaxLevel) GiveExperience(...)`.
    /// A correspondência é estrutural e defensiva: opcodes e membros esperados, cauda de prêmio
    /// (GiveExperience e List&lt;Character&gt;.Add) até o destino do branch e exatamente uma janela.
    /// A comparação é substituída por Policy.CanAdvance.
    /// </summary>
    public static class BattleResultTranspiler
    {
        /// <summary>
        /// These static fields record the result of the last transpiler run for diagnostics.
        /// </summary>
        public static bool LastApplied;
        public static int LastMatchCount = -1;
        public static string LastFailure = "transpiler ainda nao executado";

        public static bool TryTransform(IList<CodeInstruction> input,
                                         BattleResultTarget t,
                                         out List<CodeInstruction> result,
                                         out string failure)
        {
            result = null; failure = null;
            var ins = new List<CodeInstruction>(input);

            int match = -1, matches = 0;
            // Six-instruction window: load local, get_Level, get_instance, ldfld roguelikeManager,
            // ldfld RoguelikeMaxLevel, bge.
            for (int i = 0; i + 5 < ins.Count; i++)
            {
                string reason;
                if (WindowMatches(ins, i, t, out reason))
                {
                    matches++;
                    if (match < 0) match = i;
                }
            }

            LastMatchCount = matches;
            if (matches == 0)
            {
                failure = "nenhuma correspondencia estrutural completa no bloco de resultado";
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            // More than one matching window is refused rather than guessing which one to rewrite.
            if (matches > 1)
            {
                failure = "correspondencia ambigua: " + matches + " janelas casaram";
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            if (!HasPrizeTail(ins, match, t, out failure)) { LastFailure = failure; LastApplied = false; return false; }
            if (!CanRewrite(ins, match, t, out failure)) { LastFailure = failure; LastApplied = false; return false; }

            // The indices are taken before RemoveAt, which removes get_Level and moves the later
            // instructions down by one.
            int localIndex = match + 1;
            int compareIndex = match + 4;
            int branchIndex = match + 5;

            var call = new CodeInstruction(OpCodes.Call, t.CanAdvance);
            // The compare's labels and exception blocks move to the new call, so jumps into it
            // still land.
            CopyList(ins[compareIndex], call, "labels");
            CopyList(ins[compareIndex], call, "blocks");
            ins[compareIndex] = call;

            var old = ins[branchIndex];
            // CanAdvance returns true when a reward is allowed, so "bge (level >= max) skip"
            // becomes "brfalse skip". The short form is kept when the original was short.
            old.opcode = old.opcode == OpCodes.Bge_S ? OpCodes.Brfalse_S : OpCodes.Brfalse;
            // The local load stays and passes the Character to CanAdvance; only the get_Level call
            // is removed, so the stack holds (Character, RoguelikeSettings).
            ins.RemoveAt(localIndex);

            result = ins;
            LastFailure = null;
            LastApplied = true;
            return true;
        }

        private static bool IsLocalLoad(OpCode op)
        {
            return op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 ||
                   op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
        }

        private static bool IsAnyLocalLoad(OpCode op)
        {
            if (IsLocalLoad(op)) return true;
            return op == OpCodes.Ldloc || op == OpCodes.Ldloc_S;
        }

        private static bool SameMethod(object operand, MethodInfo expected)
        {
            if (expected == null || operand == null) return false;
            var actual = operand as MethodInfo;
            if (actual == null) return false;
            // The fallback match by token, type and name covers MethodInfo objects that are equal
            // but not the same reference.
            if (actual == expected) return true;
            return actual.MetadataToken == expected.MetadataToken &&
                   actual.DeclaringType == expected.DeclaringType &&
                   string.Equals(actual.Name, expected.Name, StringComparison.Ordinal);
        }

        private static bool SameField(object operand, FieldInfo expected)
        {
            if (expected == null || operand == null) return false;
            var actual = operand as FieldInfo;
            if (actual == null) return false;
            if (actual == expected) return true;
            return actual.MetadataToken == expected.MetadataToken &&
                   actual.DeclaringType == expected.DeclaringType &&
                   string.Equals(actual.Name, expected.Name, StringComparison.Ordinal);
        }

        private static bool WindowMatches(IList<CodeInstruction> ins, int i,
                                          BattleResultTarget t, out string reason)
        {
            reason = null;
            if (!IsAnyLocalLoad(ins[i].opcode)) return false;
            if (ins[i + 1].opcode != OpCodes.Callvirt || !SameMethod(ins[i + 1].operand, t.GetLevel)) return false;
            if (ins[i + 2].opcode != OpCodes.Call || !SameMethod(ins[i + 2].operand, t.GetRoguelikeSettings)) return false;
            if (ins[i + 3].opcode != OpCodes.Ldfld || !SameField(ins[i + 3].operand, t.RoguelikeManagerField)) return false;
            if (ins[i + 4].opcode != OpCodes.Ldfld || !SameField(ins[i + 4].operand, t.RoguelikeMaxLevelField)) return false;
            var branchOp = ins[i + 5].opcode;
            if (branchOp != OpCodes.Bge_S && branchOp != OpCodes.Bge) return false;
            if (!IsBranchTarget(ins[i + 5].operand)) return false;
            reason = "ok";
            return true;
        }

        private static bool IsBranchTarget(object operand)
        {
            if (operand == null) return false;
            // The type is compared by name, so any Label operand is accepted regardless of which
            // copy of the type it comes from.
            return operand.GetType().FullName == "System.Reflection.Emit.Label";
        }

        /// <summary>
        /// CodeInstruction's labels and blocks are read as either a field or a property, so both
        /// layouts are handled.
        /// </summary>
        private static IList ListOf(CodeInstruction ci, string name)
        {
            var field = Reflect.Field(typeof(CodeInstruction), name);
            if (field != null) return field.GetValue(ci) as IList;
            var prop = Reflect.Property(typeof(CodeInstruction), name);
            if (prop != null) return prop.GetValue(ci, null) as IList;
            return null;
        }

        private static void CopyList(CodeInstruction from, CodeInstruction to, string name)
        {
            var source = ListOf(from, name);
            var dest = ListOf(to, name);
            if (source == null || dest == null) return;
            for (int i = 0; i < source.Count; i++) dest.Add(source[i]);
        }

        private static int CountOf(CodeInstruction ci, string name)
        {
            var list = ListOf(ci, name);
            return list == null ? 0 : list.Count;
        }

        private static bool LabelsContain(CodeInstruction ci, object target)
        {
            var list = ListOf(ci, "labels");
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
                if (object.Equals(list[i], target)) return true;
            return false;
        }

        private static bool HasPrizeTail(IList<CodeInstruction> ins, int match,
                                          BattleResultTarget t, out string failure)
        {
            failure = null;
            int branch = match + 5;
            object destination = ins[branch].operand;
            bool gave = false, added = false;
            // The search stops at the branch target or after 23 instructions, whichever comes
            // first.
            int end = Math.Min(ins.Count, branch + 24);
            for (int i = branch + 1; i < end; i++)
            {
                // Both the reward call and the list Add must come before the branch target, that
                // is, inside the reward path the original check skipped.
                if (LabelsContain(ins[i], destination)) break;
                if ((ins[i].opcode == OpCodes.Callvirt || ins[i].opcode == OpCodes.Call) &&
                    SameMethod(ins[i].operand, t.GiveExperience))
                {
                    gave = true;
                }
                else if (ins[i].opcode == OpCodes.Callvirt && SameMethod(ins[i].operand, t.ListAddCharacter))
                {
                    added = true;
                }
            }
            if (!gave)
            {
                failure = "cauda de premio ausente: GiveExperience nao encontrado entre o branch e seu destino";
                return false;
            }
            if (!added)
            {
                failure = "cauda de premio ausente: List<Character>::Add nao encontrado entre o branch e seu destino";
                return false;
            }
            return true;
        }

        private static bool CanRewrite(IList<CodeInstruction> ins, int match,
                                        BattleResultTarget t, out string failure)
        {
            failure = null;
            var loadedLevel = ins[match + 1];
            // get_Level is removed, so labels or exception blocks on it would be lost.
            if (CountOf(loadedLevel, "labels") > 0 || CountOf(loadedLevel, "blocks") > 0)
            {
                failure = "a instrucao get_Level removida possui labels/exception blocks: reescrita insegura";
                return false;
            }
            if (t.CanAdvance == null)
            {
                failure = "Policy.CanAdvance nao resolvido";
                return false;
            }
            return true;
        }
    }

    public static class BattleResultPatches
    {
        internal static BattleResultTarget ResolveTarget(out string missing)
        {
            missing = null;
            var t = new BattleResultTarget();
            t.GetLevel = Reflect.PropertyGetter(typeof(Character), "Level");
            t.GetRoguelikeSettings = Reflect.Method(typeof(GlobalSettingsManager), "get_instance");
            t.RoguelikeManagerField = Reflect.Field(typeof(GlobalSettingsManager), "roguelikeManager");
            t.RoguelikeMaxLevelField = Reflect.Field(typeof(RoguelikeSettings), "RoguelikeMaxLevel");
            t.GiveExperience = Reflect.Method(typeof(Character), "GiveExperience", new Type[] { typeof(float), typeof(bool) });
            t.ListAddCharacter = Reflect.Method(typeof(List<Character>), "Add", new Type[] { typeof(Character) });
            // A decisão de prêmio por teto é da Policy.
            t.CanAdvance = Reflect.Method(typeof(Policy), "CanAdvance", new Type[] { typeof(Character), typeof(RoguelikeSettings) });

            var problems = new List<string>();
            if (t.GetLevel == null) problems.Add("Character::get_Level");
            if (t.GetRoguelikeSettings == null) problems.Add("GlobalSettingsManager::get_instance");
            if (t.RoguelikeManagerField == null) problems.Add("GlobalSettingsManager::roguelikeManager");
            if (t.RoguelikeMaxLevelField == null) problems.Add("RoguelikeSettings::RoguelikeMaxLevel");
            if (t.GiveExperience == null) problems.Add("Character::GiveExperience");
            if (t.ListAddCharacter == null) problems.Add("List<Character>::Add");
            if (t.CanAdvance == null) problems.Add("Policy::CanAdvance");
            if (problems.Count > 0) missing = string.Join(", ", problems.ToArray());
            return t;
        }

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            string missing;
            var t = ResolveTarget(out missing);
            var original = new List<CodeInstruction>(instructions);
            // If any member is missing, the IL is left unchanged and the game keeps its own cap
            // check.
            if (missing != null)
            {
                BattleResultTranspiler.LastApplied = false;
                BattleResultTranspiler.LastFailure = "membros ausentes na DLL: " + missing;
                Log.Error("Transpiler do resultado: " + BattleResultTranspiler.LastFailure);
                return original;
            }
            List<CodeInstruction> transformed; string failure;
            if (BattleResultTranspiler.TryTransform(original, t, out transformed, out failure)) return transformed;
            Log.Error("Transpiler do resultado recusou a janela (" + failure + "); IL original mantido");
            return original;
        }
    }

    /// <summary>Postfix do hot path <c>Character.MaxLevel</c>.</summary>
    public static class MaxLevelPatches
    {
        public static void Postfix(Character __instance, ref float __result)
        {
            PatchRegistryEvidence.FirstHook("Character.MaxLevel");
            // The game's value is passed to Policy, which decides the effective cap for this
            // character.
            __result = (float)Policy.EffectiveMaxLevel(__instance, (double)__result);
        }
    }
}
