/*
 * Looks up types, fields and methods by name through reflection, returning null instead of
 * throwing when the input is empty or a lookup fails.
 */
using System;
using System.Reflection;

namespace REPOOptimizer;

internal static class ReflectionUtil
{
    // Locates a type by full name: first via the assembly-qualified name,
    // then by scanning the assemblies loaded in the AppDomain.
    public static Type FindType(string fullName, string assemblyName)
    {
        if (string.IsNullOrEmpty(fullName)) return null;

        try
        {
            // The assembly name is appended to form an assembly-qualified name; any exception
            // falls through to the scan of loaded assemblies.
            var qualified = Type.GetType(fullName + ", " + assemblyName, throwOnError: false);
            if (qualified != null) return qualified;
        }
        catch {}

        var loaded = AppDomain.CurrentDomain.GetAssemblies();
        // Returns the first match in the order the AppDomain lists its assemblies; an assembly
        // that throws is skipped.
        for (int i = 0; i < loaded.Length; i++)
        {
            try
            {
                var t = loaded[i].GetType(fullName, throwOnError: false);
                if (t != null) return t;
            }
            catch {}
        }
        return null;
    }

    public static FieldInfo FindField(Type type, string name, bool isStatic)
    {
        if (type == null || string.IsNullOrEmpty(name)) return null;
        // Public and non-public members are searched, but only static or only instance members,
        // depending on isStatic.
        var flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
        try { return type.GetField(name, flags); } catch { return null; }
    }

    public static MethodInfo FindMethod(Type type, string name, bool isStatic, params Type[] parameterTypes)
    {
        if (type == null || string.IsNullOrEmpty(name)) return null;
        var flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
        // A null parameterTypes is treated as an empty array, so only a parameterless overload
        // matches.
        try { return type.GetMethod(name, flags, null, parameterTypes ?? Type.EmptyTypes, null); } catch { return null; }
    }
}
