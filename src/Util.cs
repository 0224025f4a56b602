/*
 * Small helpers: widening Vector2 to Vector3, a non-negative modulo, and SI-abbreviated number
 * text.
 */
using UnityEngine;

namespace Netstat;

public static class Util
{
    public static Vector3 Extend(this Vector2 v, float z = 0f)
    {
        return new Vector3(v.x, v.y, z);
    }

    public static int TrueMod(int n, int m)
    {
        // Keeps the result in [0, m) for negative n; TrueMod(-1, 5) gives (-1 + 5) % 5 = 4.
        return (((n % m) + m) % m);
    }

    private static readonly string[] _siAbbrs = new[] { "", "K", "M", "G", "T", "P", "E" };

    public static string Value2SIAbbrStr(float value, bool includeOneDecimalWhenValueLessThan10 = true)
    {
        bool integer = value < 1000f;
        // Divides by 1000 per prefix step, stopping at E. For example, 2500 becomes 2.5 with "K"
        // and prints "2.5K", while 15300 prints "15K".
        int i = 0; for (; value >= 1000f && i < _siAbbrs.Length - 1; value /= 1000f, i++) ;

        string format = (!integer && includeOneDecimalWhenValueLessThan10 && value < 10f) ? "0.0" : "0";

        return value.ToString(format) + _siAbbrs[i];
    }
}
