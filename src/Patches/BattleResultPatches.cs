/*
 * A Harmony transpiler that rewrites the battle-result level-cap test so that Policy.CanAdvance
 * decides whether a character still gets the prize block, in place of comparing Character.Level
 * with RoguelikeSettings.RoguelikeMaxLevel. BattleResultPatches.Transpiler resolves the needed
 * members by reflection into a BattleResultTarget and then passes the instruction list to
 * BattleResultTranspiler.TryTransform. TryTransform needs exactly one matching six-instruction
 * window, a GiveExperience call and a List<Character>.Add call before the branch target, and a
 * get_Level instruction that carries no labels or blocks. If any check fails, the original IL is
 * returned unchanged and the reason is stored in the static LastMatchCount, LastFailure and
 * LastApplied fields.
 */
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
    // Estrutura casada do IL do resultado da batalha:
    //   ldloc*              ; local do personagem
    //   callvirt Character::get_Level
    //   call     GlobalSettingsManager::get_instance
    //   ldfld    GlobalSettingsManager::roguelikeManager
    //   ldfld    RoguelikeSettings::RoguelikeMaxLevel
    //   bge(.s)  <dst>      ; desvia quando nivel >= Roguelike max
    // O bloco de premio quando o personagem pode subir fica entre o branch e <dst>:
    //   callvirt Character::GiveExperience(float,bool)
    //   callvirt List<Character>::Add
    public sealed class BattleResultTarget
    {
        /// <summary>
        /// SameMethod and SameField compare each member against IL operands, and a null member
        /// never matches, so an unresolved entry makes the window or tail search fail.
        /// </summary>
        public MethodInfo GetLevel;
        public MethodInfo GetSettingsManager;
        public FieldInfo RoguelikeManagerField;
        public FieldInfo RoguelikeMaxLevelField;
        public MethodInfo GiveExperience;
        public MethodInfo ListAddCharacter;
        /// <summary>
        /// The replacement call consumes the character and the RoguelikeSettings value that are
        /// still on the stack once get_Level is removed, and it must return a bool for brfalse to
        /// test.
        /// </summary>
        public MethodInfo CanAdvance;
    }

    public static class BattleResultTranspiler
    {
        /// <summary>
        /// -1 means TryTransform has never run. Otherwise it holds the window count from the latest
        /// scan, and it is set before any rejection, so it is also valid after a failure.
        /// </summary>
        public static int LastMatchCount = -1;
        public static string LastFailure = "transpiler ainda nao executado";
        /// <summary>
        /// Transpiler also sets LastApplied and LastFailure when members are missing, without
        /// touching LastMatchCount.
        /// </summary>
        public static bool LastApplied;

        /// <summary>
        /// result is null on every failure path and failure is null on success. The three
        /// diagnostic statics are updated on every path.
        /// </summary>
        public static bool TryTransform(IList<CodeInstruction> input, BattleResultTarget t, out List<CodeInstruction> result, out string failure)
        {
            result = null;
            failure = null;
            // The list is copied but the CodeInstruction objects are shared, so the opcode change
            // made to the branch on success is also visible through the input list.
            List<CodeInstruction> r = new List<CodeInstruction>(input);
            int first = -1;
            int count = 0;
            // The bound keeps indices i..i+5 in range. The scan covers every start position and
            // does not stop at the first hit, which is what lets an ambiguous match be counted.
            for (int i = 0; i + 5 < r.Count; i++)
            {
                if (WindowMatches(r, i, t, out _))
                {
                    count++;
                    if (first < 0) first = i;
                }
            }
            LastMatchCount = count;
            if (count == 0)
            {
                failure = "nenhuma correspondencia estrutural completa no bloco de resultado";
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            // Padrão ausente OU ambíguo faz o patch ser recusado.
            if (count > 1)
            {
                failure = "correspondencia ambigua: " + count.ToString() + " janelas casaram";
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            // The tail and rewrite checks run only against the single window found.
            if (!HasPrizeTail(r, first, t, out failure))
            {
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            if (!CanRewrite(r, first, t, out failure))
            {
                LastFailure = failure;
                LastApplied = false;
                return false;
            }
            // Reescrita: a leitura get_Level do personagem some, o ldfld RoguelikeMaxLevel
            // vira call Policy.CanAdvance(character, settings) e o bge vira brfalse.
            // Os labels/blocks do ldfld substituído passam para a chamada.
            int getLevel = first + 1;
            // Indices are fixed before any edit, and the removal at getLevel is done last, so cmp
            // and bge still point at the right slots while they are changed. For example, a window
            // at 10 (ldloc, get_Level, get_instance, ldfld, ldfld, bge at 10..15) becomes ldloc,
            // get_instance, ldfld roguelikeManager, call CanAdvance, brfalse at 10..14.
            int cmp = first + 4;
            int bge = first + 5;
            // Jumps into the replaced ldfld land on the new call because its labels and exception
            // blocks are copied over.
            CodeInstruction call = new CodeInstruction(OpCodes.Call, t.CanAdvance);
            CopyList(r[cmp], call, "labels");
            CopyList(r[cmp], call, "blocks");
            r[cmp] = call;
            OpCode oldOp = r[bge].opcode;
            // The old bge jumped to the destination when level >= max. brfalse jumps when
            // CanAdvance returns false, so the label operand stays the same and the short form
            // maps to the short form.
            r[bge].opcode = (oldOp == OpCodes.Bge_S ? OpCodes.Brfalse_S : OpCodes.Brfalse);
            r.RemoveAt(getLevel);
            result = r;
            LastFailure = null;
            LastApplied = true;
            return true;
        }

        /// <summary>
        /// Accepts only direct local loads in short, indexed or ldloc.s form. Address loads and
        /// argument loads do not match.
        /// </summary>
        private static bool IsAnyLocalLoad(OpCode op)
        {
            if (op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3) return true;
            if (op == OpCodes.Ldloc || op == OpCodes.Ldloc_S) return true;
            return false;
        }

        // Compara com o MethodInfo real: aceita a mesma referência ou o mesmo metadata
        // token, o mesmo DeclaringType e o mesmo nome.
        private static bool SameMethod(object operand, MethodInfo expected)
        {
            if (expected == null || operand == null) return false;
            MethodInfo om = operand as MethodInfo;
            if (om == null) return false;
            if (om == expected) return true;
            // When the MethodInfo objects are different instances, they count as equal only if
            // token, declaring type and name all agree.
            return om.MetadataToken == expected.MetadataToken && om.DeclaringType == expected.DeclaringType && String.Equals(om.Name, expected.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Follows the same rules as SameMethod, applied to FieldInfo operands.
        /// </summary>
        private static bool SameField(object operand, FieldInfo expected)
        {
            if (expected == null || operand == null) return false;
            FieldInfo of = operand as FieldInfo;
            if (of == null) return false;
            if (of == expected) return true;
            return of.MetadataToken == expected.MetadataToken && of.DeclaringType == expected.DeclaringType && String.Equals(of.Name, expected.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// The caller guarantees that i+5 is within range. The first instruction that differs
        /// returns false, and reason is set to "ok" only on a full match.
        /// </summary>
        private static bool WindowMatches(IList<CodeInstruction> ins, int i, BattleResultTarget t, out string reason)
        {
            reason = null;
            // ldloc* do personagem
            if (!IsAnyLocalLoad(ins[i].opcode)) return false;
            // callvirt Character::get_Level
            if (ins[i + 1].opcode != OpCodes.Callvirt || !SameMethod(ins[i + 1].operand, t.GetLevel)) return false;
            // call GlobalSettingsManager::get_instance
            if (ins[i + 2].opcode != OpCodes.Call || !SameMethod(ins[i + 2].operand, t.GetSettingsManager)) return false;
            // ldfld GlobalSettingsManager::roguelikeManager
            if (ins[i + 3].opcode != OpCodes.Ldfld || !SameField(ins[i + 3].operand, t.RoguelikeManagerField)) return false;
            // ldfld RoguelikeSettings::RoguelikeMaxLevel
            if (ins[i + 4].opcode != OpCodes.Ldfld || !SameField(ins[i + 4].operand, t.RoguelikeMaxLevelField)) return false;
            // bge(.s) do comparador direto nivel >= Roguelike max
            OpCode bge = ins[i + 5].opcode;
            if (bge != OpCodes.Bge_S && bge != OpCodes.Bge) return false;
            // A bge without a Label operand fails the window, so TryTransform always has a label
            // to search for in the prize tail.
            if (!IsBranchTarget(ins[i + 5].operand)) return false;
            reason = "ok";
            return true;
        }

        // O operando do bge tem que ser um Label: basta checar o tipo.
        private static bool IsBranchTarget(object operand)
        {
            if (operand == null) return false;
            // The test uses the operand's runtime type name rather than a type test.
            return operand.GetType().FullName == "System.Reflection.Emit.Label";
        }

        /// <summary>
        /// Looks up the CodeInstruction member by name, first as a field and then as a property. It
        /// returns null when neither exists or the value is not an IList, and callers treat null as
        /// empty.
        /// </summary>
        private static IList ListOf(CodeInstruction ci, string name)
        {
            FieldInfo f = Reflect.Field(typeof(CodeInstruction), name);
            if (f != null) return f.GetValue(ci) as IList;
            PropertyInfo p = Reflect.Property(typeof(CodeInstruction), name);
            if (p != null) return p.GetValue(ci, null) as IList;
            return null;
        }

        /// <summary>
        /// If either list cannot be found, nothing is copied and no error is raised.
        /// </summary>
        private static void CopyList(CodeInstruction from, CodeInstruction to, string name)
        {
            IList a = ListOf(from, name);
            IList b = ListOf(to, name);
            if (a == null || b == null) return;
            for (int i = 0; i < a.Count; i++) b.Add(a[i]);
        }

        private static int CountOf(CodeInstruction ci, string name)
        {
            IList l = ListOf(ci, name);
            return l == null ? 0 : l.Count;
        }

        /// <summary>
        /// Object.Equals compares the boxed Label values, so a label matches its copy on another
        /// instruction.
        /// </summary>
        private static bool LabelsContain(CodeInstruction ci, object target)
        {
            IList l = ListOf(ci, "labels");
            if (l == null) return false;
            for (int i = 0; i < l.Count; i++) if (Object.Equals(l[i], target)) return true;
            return false;
        }

        // Cauda de GiveExperience+Add entre o branch e seu destino: procura nas até 23
        // instruções após o branch e para ao chegar na instrução com o label de destino.
        private static bool HasPrizeTail(IList<CodeInstruction> ins, int match, BattleResultTarget t, out string failure)
        {
            failure = null;
            int gte = match + 5;
            object dest = ins[gte].operand;
            bool give = false;
            bool add = false;
            // At most 23 instructions after the branch are scanned. For example, a branch at 15
            // scans 16..38. The scan stops early at the first instruction whose labels contain the
            // branch destination, so calls after the target never count. The order of the two
            // calls is not checked.
            int limit = Math.Min(ins.Count, gte + 24);
            for (int i = gte + 1; i < limit; i++)
            {
                if (LabelsContain(ins[i], dest)) break;
                if (ins[i].opcode == OpCodes.Callvirt || ins[i].opcode == OpCodes.Call)
                {
                    // continue keeps a GiveExperience call from also being tested as the Add call.
                    if (SameMethod(ins[i].operand, t.GiveExperience)) { give = true; continue; }
                }
                // Add is accepted only as callvirt, while GiveExperience is accepted as call or
                // callvirt.
                if (ins[i].opcode == OpCodes.Callvirt && SameMethod(ins[i].operand, t.ListAddCharacter)) add = true;
            }
            // When both calls are missing, only GiveExperience is reported.
            if (!give)
            {
                failure = "cauda de premio ausente: GiveExperience nao encontrado entre o branch e seu destino";
                return false;
            }
            if (!add)
            {
                failure = "cauda de premio ausente: List<Character>::Add nao encontrado entre o branch e seu destino";
                return false;
            }
            return true;
        }

        // A reescrita só é aceita quando a leitura get_Level descartada não carrega
        // labels/exception blocks e Policy.CanAdvance foi resolvido.
        private static bool CanRewrite(IList<CodeInstruction> ins, int match, BattleResultTarget t, out string failure)
        {
            failure = null;
            // This instruction is the one TryTransform deletes. A label or exception block on it
            // would be lost, so the rewrite is refused instead.
            CodeInstruction getLevel = ins[match + 1];
            if (CountOf(getLevel, "labels") > 0 || CountOf(getLevel, "blocks") > 0)
            {
                failure = "a instrucao get_Level removida possui labels/exception blocks: reescrita insegura";
                return false;
            }
            // Repeated here because TryTransform can be called with a target that did not come
            // from ResolveTarget.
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
        // Resolve todos os membros exigidos pelo transpiler. missing lista o que faltou.
        internal static BattleResultTarget ResolveTarget(out string missing)
        {
            // All seven members are always looked up. missing stays null when every one is found,
            // and otherwise it is a comma-separated list of the names that were not found.
            missing = null;
            BattleResultTarget t = new BattleResultTarget();
            t.GetLevel = Reflect.PropertyGetter(typeof(Character), "Level");
            t.GetSettingsManager = Reflect.Method(typeof(GlobalSettingsManager), "get_instance", Array.Empty<Type>());
            t.RoguelikeManagerField = Reflect.Field(typeof(GlobalSettingsManager), "roguelikeManager");
            t.RoguelikeMaxLevelField = Reflect.Field(typeof(RoguelikeSettings), "RoguelikeMaxLevel");
            t.GiveExperience = Reflect.Method(typeof(Character), "GiveExperience", new Type[] { typeof(float), typeof(bool) });
            t.ListAddCharacter = Reflect.Method(typeof(List<Character>), "Add", new Type[] { typeof(Character) });
            t.CanAdvance = Reflect.Method(typeof(Policy), "CanAdvance", new Type[] { typeof(Character), typeof(RoguelikeSettings) });
            List<string> miss = new List<string>();
            if (t.GetLevel == null) miss.Add("Character::get_Level");
            if (t.GetSettingsManager == null) miss.Add("GlobalSettingsManager::get_instance");
            if (t.RoguelikeManagerField == null) miss.Add("GlobalSettingsManager::roguelikeManager");
            if (t.RoguelikeMaxLevelField == null) miss.Add("RoguelikeSettings::RoguelikeMaxLevel");
            if (t.GiveExperience == null) miss.Add("Character::GiveExperience");
            if (t.ListAddCharacter == null) miss.Add("List<Character>::Add");
            if (t.CanAdvance == null) miss.Add("Policy::CanAdvance");
            if (miss.Count > 0) missing = String.Join(", ", miss.ToArray());
            return t;
        }

        /// <summary>
        /// Each failure is logged as an error and returns the unmodified copy of the instructions,
        /// so the game method runs with its original IL.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            string missing;
            BattleResultTarget t = ResolveTarget(out missing);
            List<CodeInstruction> ins = new List<CodeInstruction>(instructions);
            if (missing != null)
            {
                BattleResultTranspiler.LastApplied = false;
                BattleResultTranspiler.LastFailure = "membros ausentes na DLL: " + missing;
                Log.Error("Transpiler do resultado: " + BattleResultTranspiler.LastFailure);
                return ins;
            }
            List<CodeInstruction> patched;
            string failure;
            if (!BattleResultTranspiler.TryTransform(ins, t, out patched, out failure))
            {
                Log.Error("Transpiler do resultado recusou a janela (" + failure + "); IL original mantido");
                return ins;
            }
            return patched;
        }
    }
}
