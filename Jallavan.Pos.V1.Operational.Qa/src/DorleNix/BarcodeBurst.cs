/*
 * Collects a keyboard burst of digits with the time of the last key and flags overflow once more
 * than 128 digits arrive. The caller can check whether a burst is long enough to be a scan (four
 * or more digits) and whether more than 90 ms has passed since the last digit, then drain it with
 * Take. Resolve splits a digit string into codes accepted by the `known` predicate and returns a
 * result only when exactly one split exists.
 */
using System;
using System.Collections.Generic;

namespace DorleNix;

/// <summary>
/// Separates a USB scanner's keyboard burst from manual typing using elapsed time only.
/// </summary>
sealed class BarcodeBurst {
    internal const int IdleMs = 110;
    private const int InterDigitGapMs = 90;
    private const int MaximumDigits = 128;
    private string _digits = "";
    private bool _overflow;
    private long _last;

    internal bool HasInput => _overflow || _digits.Length != 0;
    internal bool IsScanCandidate => _overflow || _digits.Length >= 4;
    internal bool HasGap(long now) => HasInput && now - _last > InterDigitGapMs;
    /// <summary>
    /// The time is recorded even past the cap, so an overflowing burst still counts as active for
    /// HasGap.
    /// </summary>
    internal void Digit(char digit, long now) { _last = now; if (_digits.Length < MaximumDigits) _digits += digit; else _overflow = true; }
    /// <summary>
    /// Ignored after overflow, because the stored digits no longer match what was typed.
    /// </summary>
    internal void Backspace() { if (!_overflow && _digits.Length > 0) _digits = _digits[..^1]; }
    internal (string Digits, bool Overflow) Take() { var result = (_digits, _overflow); Reset(); return result; }
    /// <summary>
    /// Leaves `_last` as it is, so only the digits and the overflow flag start over.
    /// </summary>
    internal void Reset() { _digits = ""; _overflow = false; }

    /// <summary>
    /// Resolves concatenated UPCs without ever deleting digits, so ordinary undecoded
    /// EAN/Code128 products remain addressable as received.
    /// </summary>
    internal static IReadOnlyList<string>? Resolve(string digits, Func<string, bool> known, bool allowUnknown = false) {
        // best[i] counts the ways digits[i..] splits into known pieces, capped at 2 (2 means more
        // than one). The empty suffix counts as one way. next[i] holds the end of the chosen first
        // piece.
        if (digits.Length == 0 || digits.Length > MaximumDigits) return null;
        var best = new int[digits.Length + 1]; var next = new int[digits.Length]; best[^1] = 1;
        for (var start = digits.Length - 1; start >= 0; start--) {
            for (var end = start + 1; end <= digits.Length; end++) {
                if (best[end] != 0 && known(digits[start..end])) {
                    best[start] = Math.Min(2, best[start] + best[end]);
                    next[start] = end;
                    // A second way makes this start ambiguous, so the scan stops early.
                    if (best[start] == 2) break;
                }
            }
        }
        // With no split at all, a 4–20 digit string can still be returned whole when allowUnknown
        // is set.
        if (best[0] == 0 && allowUnknown && digits.Length is >= 4 and <= 20) return new[] { digits };
        // Zero or several splits give null. Example: with known "1234" and "5678", "12345678"
        // gives best[4]=1 and best[0]=1, so the result is ["1234","5678"]. If "12345678" were also
        // known, best[0] would be 2 and the result null.
        if (best[0] != 1) return null;
        var result = new List<string>();
        // On a unique path every best[i] is 1, so each next[i] is the only valid end.
        for (var i = 0; i < digits.Length; i = next[i]) result.Add(digits[i..next[i]]);
        return result;
    }
}
