namespace PelvoDor.Core;

/// <summary>The arguments a launch is handed, in the one spelling each is written and read under.</summary>
public static class AppLaunch
{
    /// <summary>Start without showing a window.</summary>
    public const string Hidden = "--hidden";

    /// <summary>Passed to a launch that follows an update.</summary>
    public const string AfterUpdate = "--after-update";

    /// <summary>
    /// Whether <paramref name="argument"/> is among <paramref name="arguments"/> — the flags arrive
    /// in whatever case a user typed, so the match does not ask after the case.
    /// </summary>
    public static bool Has(IEnumerable<string> arguments, string argument)
        => arguments.Contains(argument, StringComparer.OrdinalIgnoreCase);
}
