/*
 * Gives each terminal id a display color: known ids get fixed hex values, and any other id gets a
 * repeatable color hashed from the normalized id.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;

namespace DorleNix;

internal static class TerminalPresentation
{
    private static readonly ConcurrentDictionary<string, Brush> Brushes = new();

    internal static Brush BrushFor(string terminalId)
    {
        return PosDesign.Brush(ColorFor(terminalId));
    }

    internal static string ColorFor(string terminalId)
    {
        // Trimming and upper-casing let "posqa01 " match "POSQA01"; a null id stays null and gets
        // the default color.
        var value = terminalId?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(value) || value == "QA-TERMINAL-NOT-POS01")
        {
            return "#ADBBCD";
        }

        if (value is "TEST-01" or "POSQA01")
        {
            return "#8AC7FF";
        }

        if (value is "PHYSICAL-POS-02" or "POSQA02")
        {
            return "#75D7B3";
        }

        if (value is "POS-03" or "POSQA03")
        {
            return "#CCA9EF";
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Each channel is 145 plus a hash byte mod 90, so it spans 0x91 to 0xEA; byte 200 gives
        // 145 + 20 = 165, written "A5".
        return $"#{(145 + digest[0] % 90):X2}{(145 + digest[1] % 90):X2}{(145 + digest[2] % 90):X2}";
    }
}
