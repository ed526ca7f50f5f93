namespace PelvoDor.Core;

// The record trial a device account opens with: its call and audio-second allowances, the usage
// already recorded against them, and whether the account has ended outright.

public sealed record AccountTrial(int Calls, double AudioSeconds)
{
    public int CallsUsed { get; init; }

    public double AudioSecondsUsed { get; init; }

    /// <summary>
    /// Ends the trial on its own, even with allowance left.
    /// </summary>
    public bool Ended { get; init; }

    // Whether the device's count has run out, or the account has ended.
    public bool HasEnded => Ended || CallsUsed >= Calls || AudioSecondsUsed >= AudioSeconds;

    // The recordings the device still permits; zero once it has ended.
    public int CallsLeft => HasEnded ? 0 : Calls - CallsUsed;

    // The trial in its wire form.
    public IReadOnlyDictionary<String, Object?> Json => new Dictionary<string, object?>
    {
        ["calls"] = Calls,
        ["calls_used"] = CallsUsed,
        ["audio_seconds"] = AudioSeconds,
        ["audio_seconds_used"] = AudioSecondsUsed,
        ["ended"] = Ended,
    };

    // Reads the trial the backend writes back; null when it is absent or lacks its allowances.
    public static AccountTrial? From(System.Text.Json.JsonElement? json)
    {
        if (json is not { ValueKind: System.Text.Json.JsonValueKind.Object } written)
        {
            return null;
        }

        // Both allowances are required; the used counts and the ended flag fall back to zero and
        // false when missing.
        if (Whole(written, "calls") is not { } calls || Amount(written, "audio_seconds") is not { } seconds)
        {
            return null;
        }

        return new AccountTrial(calls, seconds)
        {
            CallsUsed = Whole(written, "calls_used") ?? 0,
            AudioSecondsUsed = Amount(written, "audio_seconds_used") ?? 0,
            Ended = JsonRead.Flag(written, "ended") ?? false,
        };
    }

    private static double? Amount(System.Text.Json.JsonElement written, string key)
    {
        // A number written as a string, such as "5", counts as absent.
        return JsonRead.Member(written, key) is { ValueKind: System.Text.Json.JsonValueKind.Number } number
            ? number.GetDouble()
            : null;
    }

    private static int? Whole(System.Text.Json.JsonElement written, string key)
    {
        // Truncates toward zero, so 2.9 reads as 2; a magnitude of int.MaxValue or more reads as
        // absent rather than overflowing.
        return Amount(written, key) is { } value && Math.Abs(value) < int.MaxValue ? (int)value : null;
    }
}
