/*
 * Tracks the current pairing code and counts failed guesses; a match resets the count, and
 * reaching the limit swaps in a new random code.
 */
namespace PhotoDriveViewer.P2P.Protocol;

/// <summary>
/// Checks pairing code attempts. Reaching the maximum number of failed attempts
/// immediately creates a new code.
/// </summary>
public sealed class PairingVerifier
{
    public PairingCode Code { get; private set; }
    public int MaximumAttempts { get; }
    public int FailedAttempts { get; private set; }

    public int RemainingAttempts => Math.Max(0, MaximumAttempts - FailedAttempts);

    public PairingVerifier(int maximumAttempts = 3)
    {
        Code = PairingCode.Random();
        // Limits below one become one, so any wrong guess then regenerates the code.
        MaximumAttempts = Math.Max(1, maximumAttempts);
    }

    public PairingVerifyOutcome Verify(string candidate)
    {
        if (PairingCode.TryParse(candidate) is { } parsed && parsed.Value == Code.Value)
        {
            FailedAttempts = 0;
            return PairingVerifyOutcome.Accepted;
        }

        FailedAttempts++;
        // With the default limit of 3, failures one and two return Rejected and the third
        // regenerates.
        if (FailedAttempts >= MaximumAttempts)
        {
            Regenerate();
            return PairingVerifyOutcome.RejectedAndCodeRegenerated;
        }

        return PairingVerifyOutcome.Rejected;
    }

    public void Regenerate()
    {
        Code = PairingCode.Random();
        FailedAttempts = 0;
    }
}
