using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jalleren.Presentation.Battles;

public readonly record struct DepthKey(int X, int Top, int Bottom);

/// <summary>
/// Stable insertion sort — Array.Sort performs introspective (non-stable) sorts and Dictionary
/// enumeration order is scrambled by deletions.
/// </summary>
public static class DepthOrder
{
    public static void Sort<T>(IList<T> list, Func<T, DepthKey> key)
    {
        for (var i = 1; i < list.Count; i++)
        {
            var value = list[i];
            var valueKey = key(value);
            var j = i;
            // MovesBehind must be strictly true to shift, so equal keys never pass each other and
            // keep their input order.
            while (j > 0 && MovesBehind(key(list[j - 1]), valueKey)) { list[j] = list[j - 1]; j--; }
            list[j] = value;
        }
    }

    /// <summary>
    /// prev sorts after cur when its Top exceeds cur's Bottom, or when they overlap and prev has
    /// larger X.
    /// </summary>
    public static bool MovesBehind(DepthKey prev, DepthKey cur) => prev.Top > cur.Bottom || (prev.Bottom >= cur.Top && prev.X > cur.X);
}
