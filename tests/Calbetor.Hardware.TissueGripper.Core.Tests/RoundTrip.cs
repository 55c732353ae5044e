/*
 * Fill builds each value recursively, choosing a fixed non-default value per kind and stopping at
 * depth 4. Because two JSON texts are compared rather than objects, a member the serializer never
 * writes cannot fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;

// Fills every settable property of each contract class (Models and Configuration namespaces) with a
// non-default value, writes it to JSON, reads it back and writes it again; lists the classes whose two
// JSON texts differ or that throw.
static class RoundTrip
{
    public static List<string> Failures(Assembly assembly)
    {
        var failures = new List<string>();
        // | binds tighter than &&, so a type qualifies when it is public or nested public and all
        // the other conditions hold.
        var types = assembly.GetTypes().Where(t => t.IsClass && t.IsPublic | t.IsNestedPublic && !t.IsAbstract
            && t.Namespace != null && (t.Namespace.Contains(".Models") || t.Namespace.Contains(".Configuration")));
        foreach (var t in types)
        {
            try
            {
                var json = JsonConvert.SerializeObject(Fill(t, 0));
                var again = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(json, t));
                // Any text difference counts, so a member that reads back changed or lost is
                // reported with both texts.
                if (json != again) failures.Add($"{t.Name}: {json} -> {again}");
            }
            catch (Exception e) { failures.Add($"{t.Name}: {e.GetType().Name} {e.Message}"); }
        }
        return failures;
    }

    static object Fill(Type t, int depth)
    {
        // Nullable types are filled as their underlying type; strings carry the depth so nested
        // strings differ, and enums take their last declared value.
        var inner = Nullable.GetUnderlyingType(t);
        if (inner != null) return Fill(inner, depth);
        if (t == typeof(string)) return "text" + depth;
        if (t == typeof(bool)) return true;
        if (t.IsEnum) { var values = Enum.GetValues(t); return values.GetValue(values.Length - 1); }
        if (t.IsPrimitive) return Convert.ChangeType(7, t);
        if (t == typeof(Guid)) return new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        if (t == typeof(DateTime)) return new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        if (t == typeof(byte[])) return new byte[] { 1, 2, 3 };
        // A List<T> gets one element one level deeper, and this check runs before the depth limit.
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            list.Add(Fill(t.GetGenericArguments()[0], depth + 1));
            return list;
        }
        if (depth > 4) return null;
        // Types without a parameterless constructor are created without running any constructor;
        // every non-indexer property with a setter, private ones included, is then filled.
        var o = t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : FormatterServices.GetUninitializedObject(t);
        foreach (var p in t.GetProperties().Where(p => p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0))
            p.SetValue(o, Fill(p.PropertyType, depth + 1));
        return o;
    }
}
