/*
 * Names the feature group a class belongs to. Of walks outward from a type through its declaring
 * types and returns the first group name it finds, so nested classes share their outer class's
 * group; it returns null when none is found.
 */
using System;

namespace OblaLin.Fixes;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class FeatureGroupAttribute : Attribute
{
    internal readonly string Name;

    internal FeatureGroupAttribute(string name)
    {
        Name = name;
    }

    internal static string Of(Type type)
    {
        for (var current = type; current != null; current = current.DeclaringType)
        {
            if (GetCustomAttribute(current, typeof(FeatureGroupAttribute), false) is FeatureGroupAttribute group)
                return group.Name;
        }
        return null;
    }
}
