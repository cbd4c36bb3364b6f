/*
 * Ordinal string equality that accepts nulls, with two nulls equal, and a case-insensitive check
 * that text is exactly "true"; null or any other text gives false.
 */
using System;

namespace MyE911.Utilities;

public static class StringUtils {
    public static bool Equals(string cs1, string cs2) {
        if (cs1 == cs2) {
            return true;
        }

        if ((cs1 == null) || (cs2 == null)) {
            return false;
        }

        if (cs1.Length != cs2.Length) {
            return false;
        }

        return cs1.Equals(cs2);
    }

    public static bool ToBoolean(this string value) {
        return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
