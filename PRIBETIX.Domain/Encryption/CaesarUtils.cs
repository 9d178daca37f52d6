/*
 * Extension that shifts every UTF-16 char of a string by shift, wrapping results below zero or
 * above char.MaxValue.
 */
using System;

namespace PRIBETIX.Domain.Encryption;

public static class CaesarUtils
{
    public static string Caesar(this string source, short shift)
    {
        var maximum = Convert.ToInt32(char.MaxValue);
        var minimum = Convert.ToInt32(char.MinValue);
        var buffer = source.ToCharArray();
        for (var i = 0; i < buffer.Length; i++)
        {
            // Example: 'A' (65) with shift 3 gives 68, 'D'; with shift -66 it gives -1, which
            // wraps to 65534.
            var shifted = Convert.ToInt32(buffer[i]) + shift;
            if (shifted > maximum) shifted -= maximum;
            else if (shifted < minimum) shifted += maximum;
            buffer[i] = Convert.ToChar(shifted);
        }

        return new string(buffer);
    }
}
