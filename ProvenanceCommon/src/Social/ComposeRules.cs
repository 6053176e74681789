using Provenance.Common.PolFormat;

namespace Provenance.Common.Social;

// A compose box's limits: whether it takes one line, how many characters and Shift-JIS bytes it holds, and an optional
// filter for inserted text.
public sealed class ComposeRules
{
    public bool SingleLine { get; init; }
    public int MaxChars { get; init; } = int.MaxValue;

    // The byte budget for the whole text, in Shift-JIS, read each time it is needed.
    public Func<int>? MaxBytes { get; init; }
    public Func<string, string>? Filter { get; init; }

    // Folds pasted lines into one: returns are dropped and newlines become spaces.
    public static string Flatten(string text) => text.Replace("\r", "").Replace('\n', ' ');

    /// <summary>
    /// Returns the part of add that fits after text, cut first by characters, then by bytes. With
    /// MaxChars 10 and text of 8 characters, "abcd" becomes "ab".
    /// </summary>
    public string Fit(string text, string add)
    {
        if (add.Length > MaxChars - text.Length)
        {
            int n = Math.Max(0, MaxChars - text.Length);
            // If the cut would end on a high surrogate, one character fewer is kept.
            if (n > 0 && n < add.Length && char.IsHighSurrogate(add[n - 1]))
                n--;  // Keeps a surrogate pair whole.
            add = add[..n];
        }

        if (MaxBytes is { } cap)
            add = ShiftJis.Fit(add, Math.Max(0, cap() - ShiftJis.ByteCount(text)));
        return add;
    }

    public string Filtered(string add) => Filter is null ? add : Filter(add);
}
