/*
 * Holds a three-ASCII-digit pairing code, made either by validating input or by drawing
 * cryptographically random digits.
 */
namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>Three-digit pairing verifier.</summary>
public readonly record struct PairingCode(string Value)
{
    public const int DigitCount = 3;

    public static PairingCode? TryParse(string? raw)
    {
        // Null becomes empty and fails the length check; surrounding whitespace is trimmed, so "
        // 042 " parses as "042".
        string value = raw?.Trim() ?? "";
        return value.Length == DigitCount && value.All(char.IsAsciiDigit)
            ? new PairingCode(value)
            : null;
    }

    public static PairingCode Random()
    {
        Span<char> digits = stackalloc char[DigitCount];
        for (int i = 0; i < DigitCount; i++)
            digits[i] = (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 10));
        return new PairingCode(new string(digits));
    }

    public override string ToString() => Value;
}
