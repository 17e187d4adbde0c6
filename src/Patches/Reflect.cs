/*
 * Name-based reflection lookups that search a type and then each base type in turn, returning the
 * first match or null. These nulls are what PatchRegistry counts as missing.
 */
using System;
using System.Reflection;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly limits each lookup to members declared on the current cursor type, so the
        /// loops find the most-derived declaration before any base one.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        internal static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type cursor = type; cursor != null; cursor = cursor.BaseType)
            {
                MethodInfo found = null;
                try
                {
                    // With no parameter types the signature is ignored, and among same-named
                    // overloads whichever GetMethods lists first on that type is taken.
                    if (parameters == null || parameters.Length == 0)
                    {
                        /* Sem assinatura: a primeira sobrecarga declarada com esse nome. */
                        foreach (var m in cursor.GetMethods(Any))
                        {
                            if (m.Name != name) continue;
                            if (found == null) found = m;
                        }
                    }
                    else
                    {
                        // With parameter types, the match uses GetMethod's signature binding. An
                        // AmbiguousMatchException only makes this level a non-match, and the
                        // search continues in the base type.
                        found = cursor.GetMethod(name, Any, null, parameters, null);
                    }
                }
                catch (AmbiguousMatchException) { found = null; }
                if (found != null) return found;
            }
            return null;
        }

        internal static PropertyInfo Property(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type cursor = type; cursor != null; cursor = cursor.BaseType)
            {
                var property = cursor.GetProperty(name, Any);
                if (property != null) return property;
            }
            return null;
        }

        internal static MethodInfo PropertyGetter(Type type, string name)
        {
            var property = Property(type, name);
            // GetGetMethod(true) also returns non-public getters; a property without a getter
            // gives null.
            return property == null ? null : property.GetGetMethod(true);
        }

        internal static FieldInfo Field(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type cursor = type; cursor != null; cursor = cursor.BaseType)
            {
                var field = cursor.GetField(name, Any);
                if (field != null) return field;
            }
            return null;
        }
    }
}
