/*
 * A Harmony postfix on BuildCode.CreateCharacter that can overwrite the created Character's
 * ExperienceLevel with the ExperienceLevel declared on the BuildCode instance, whenever
 * Policy.BuildCodeLevelOverride returns a value. TryResolve finds the target and the postfix by
 * reflection and describes the outcome either way. The BuildCode type lookup and the
 * ExperienceLevel member lookup each happen once, and their results, including null, are cached in
 * static fields. Exceptions in the postfix are logged and not rethrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoguelikeUnlimitedLevelProgression.Runtime;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    internal static class BuildCodePatches
    {
        internal const string TargetTypeName = "BuildCode";
        internal const string TargetMethodName = "CreateCharacter";

        private static Type _type;
        /// <summary>
        /// The flag is set before the lookup, so a null or throwing lookup is cached and never
        /// retried.
        /// </summary>
        private static bool _typeResolved;
        private static FieldInfo _experienceField;
        private static PropertyInfo _experienceProperty;
        private static bool _memberResolved;

        internal static Type ResolveType()
        {
            if (_typeResolved) return _type;
            _typeResolved = true;
            try
            {
                // O build code fica no assembly do jogo, ao lado de Character.
                _type = typeof(Character).Assembly.GetType(TargetTypeName, false);
            }
            catch (Exception ex)
            {
                Log.WarnOnce("buildcode: GetType(BuildCode) falhou (" + ex.GetType().Name + "): " + ex.Message + "); patch nao aplicado");
                _type = null;
            }
            return _type;
        }

        internal static MethodInfo ResolveTarget()
        {
            return Reflect.Method(ResolveType(), TargetMethodName, Array.Empty<Type>());
        }

        /// <summary>
        /// On success, detail reports the target's parameter count and return type for logging.
        /// </summary>
        internal static bool TryResolve(out MethodInfo target, out MethodInfo postfix, out string detail)
        {
            target = ResolveTarget();
            postfix = Reflect.Method(typeof(BuildCodePatches), "Postfix", Array.Empty<Type>());
            if (target == null)
            {
                detail = "BuildCode.CreateCharacter ausente nesta DLL";
                return false;
            }
            if (postfix == null)
            {
                detail = "handler BuildCodePatches.Postfix nao resolvido";
                return false;
            }
            detail = "BuildCode.CreateCharacter(" + target.GetParameters().Length.ToString() + " parametros) -> " + target.ReturnType.Name;
            return true;
        }

        // O nível declarado no build code prevalece sobre o clamp vanilla
        // quando a política pede.
        public static void Postfix(object __instance, Character __result)
        {
            try
            {
                // The cast to object makes the check a plain reference comparison, bypassing any
                // == overload on Character.
                if (__instance == null || (object)__result == null) return;
                double declared;
                if (!TryReadDeclaredLevel(__instance, out declared))
                {
                    Log.WarnOnce("buildcode: campo ExperienceLevel do BuildCode nao encontrado; clamp vanilla mantido");
                    return;
                }
                // This is the level the created character currently holds.
                // Policy.BuildCodeLevelOverride weighs it against the declared level, and a null
                // result leaves it unchanged.
                double read = __result.ExperienceLevel;
                double? fix = Policy.BuildCodeLevelOverride(declared, read);
                if (!fix.HasValue) return;
                __result.ExperienceLevel = (float)fix.Value;
                // The level is read back to confirm that the setter kept the float value, and the
                // outcome is logged either way.
                if (__result.ExperienceLevel != (float)fix.Value)
                {
                    Log.Warn("buildcode: escrita do nivel nao pegou (pedido=" + fix.Value.ToString() +
                             " observado=" + __result.ExperienceLevel.ToString() + ")");
                }
                else
                {
                    Log.Info("buildcode: ExperienceLevel do build code restaurado de " + read.ToString() +
                             " para " + __result.ExperienceLevel.ToString() + " (R-ULLP-1)");
                }
            }
            catch (Exception ex)
            {
                Log.WarnOnce("buildcode: postfix falhou (" + ex.GetType().Name + ": " + ex.Message +
                             "); nivel do clamp vanilla mantido");
            }
        }

        private static bool TryReadDeclaredLevel(object instance, out double level)
        {
            level = 0;
            // Members are resolved once, from the runtime type of the first instance seen, and the
            // result is cached even when nothing is found. Later calls reuse it without checking
            // the type again.
            if (!_memberResolved)
            {
                _memberResolved = true;
                Type t = instance.GetType();
                _experienceField = Reflect.Field(t, "ExperienceLevel");
                if (_experienceField == null) _experienceProperty = Reflect.Property(t, "ExperienceLevel");
            }
            // Only a float member is accepted. The property is tried only when no field was found,
            // and the value is widened to double.
            if (_experienceField != null && _experienceField.FieldType == typeof(float))
            {
                level = (float)_experienceField.GetValue(instance);
                return true;
            }
            if (_experienceProperty != null && _experienceProperty.PropertyType == typeof(float) && _experienceProperty.CanRead)
            {
                level = (float)_experienceProperty.GetValue(instance, null);
                return true;
            }
            return false;
        }
    }
}
