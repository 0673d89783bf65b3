namespace AprsControl.Services.Chat;

/// <summary>Splits a typed recipient list ("N0CALL, k1abc-9 W2XYZ") into callsigns.</summary>
public static class RecipientListParser
{
    /// <summary>Tokens separated by commas, semicolons or whitespace, upper-cased, repeats dropped.</summary>
    public static IReadOnlyList<string> SplitCallsignTokens(string? text) =>
        (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToUpperInvariant())
            .Distinct()
            .ToList();
}
