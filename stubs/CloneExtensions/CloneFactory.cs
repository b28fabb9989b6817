// Stand-in for the CloneExtensions package (not served by any registry here): GetClone() makes a deep copy of an object graph.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CloneExtensions;

public static class CloneFactory
{
    public static T GetClone<T>(this T source) => (T)Clone(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance))!;

    private static object? Clone(object? source, Dictionary<object, object> copies)
    {
        if (source == null)
            return null;

        var type = source.GetType();
        if (type.IsPrimitive || type.IsEnum || source is string or decimal or DateTime or DateTimeOffset or TimeSpan or Guid or Type or Delegate)
            return source;

        if (copies.TryGetValue(source, out var existing))
            return existing;

        if (source is Array array)
        {
            var arrayCopy = (Array)array.Clone();
            copies[source] = arrayCopy;
            for (var i = 0; i < array.Length; i++)
                arrayCopy.SetValue(Clone(array.GetValue(i), copies), i);
            return arrayCopy;
        }

        var copy = RuntimeHelpers.GetUninitializedObject(type);
        copies[source] = copy;
        for (var t = type; t != null; t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                field.SetValue(copy, Clone(field.GetValue(source), copies));
        return copy;
    }
}
