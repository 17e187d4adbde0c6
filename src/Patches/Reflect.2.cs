using System;
using System.Reflection;

namespace RoguelikeUnlimitedLevelProgression.Patches
{
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly limits each lookup to one type. The loops below walk BaseType, so the most
        /// derived declaration wins.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;

        internal static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo found = null;
                try
                {
                    // Without parameter types, an overloaded name resolves to whichever overload
                    // GetMethods lists first, and that order is not guaranteed.
                    if (parameters == null || parameters.Length == 0)
                    {
                        // Sem tipos de parametro: varrer os declarados e ficar com o primeiro metodo com esse nome.
                        foreach (MethodInfo candidate in current.GetMethods(Any))
                        {
                            if (candidate.Name != name) continue;
                            if (found == null) found = candidate;
                        }
                    }
                    else
                    {
                        found = current.GetMethod(name, Any, null, parameters, null);
                    }
                }
                catch (System.Reflection.AmbiguousMatchException) { }
                // An ambiguous match at one level is dropped, and the search moves on to the base
                // type.
                if (found != null) return found;
            }
            return null;
        }

        internal static PropertyInfo Property(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo found = current.GetProperty(name, Any);
                if (found != null) return found;
            }
            return null;
        }

        internal static MethodInfo PropertyGetter(Type type, string name)
        {
            PropertyInfo property = Property(type, name);
            // true also returns a non-public getter. A property with no getter yields null, which
            // the registry reports as missing.
            return property == null ? null : property.GetGetMethod(true);
        }

        internal static FieldInfo Field(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo found = current.GetField(name, Any);
                if (found != null) return found;
            }
            return null;
        }
    }
}
