namespace PelvoDor.Core;

/// <summary>Where the "Add to calendar" command on a recording's detail page puts an agreement —
/// the user's own Calendar app, or a page in the browser to check and save.</summary>
public enum CalendarDestination
{
    /// <summary>
    /// Values are saved through RawValue, so a new case also needs its own entry in RawValue, Title
    /// and AllCases. Without a RawValue entry it would be saved as "otherApp".
    /// </summary>
    ThisMac, Google, Outlook, Microsoft365, OtherApp, None
}

public static class CalendarDestinationExtensions
{
    /// <summary>The settings key that remembers the user's choice.</summary>
    public const string StorageKey = "calendarDestination";

    /// <summary>The stable value that <see cref="StorageKey"/> holds on disk. Independent of the displayed
    /// title, so renaming "this Mac" isn't a breaking change for anyone who already chose it.</summary>
    public static string RawValue(this CalendarDestination destination) => destination switch
    {
        CalendarDestination.ThisMac => "thisMac",
        CalendarDestination.Google => "google",
        CalendarDestination.Outlook => "outlook",
        CalendarDestination.Microsoft365 => "microsoft365",
        _ => "otherApp",
    };

    /// <summary>
    /// Returns null for a stored value that matches no case, so the caller can fall back to a
    /// default. Only cases listed in AllCases can ever be read back.
    /// </summary>
    public static CalendarDestination? FromRawValue(string rawValue) =>
        AllCases.Cast<CalendarDestination?>().FirstOrDefault(destination => destination!.Value.RawValue() == rawValue);

    public static string Title(this CalendarDestination destination) => destination switch
    {
        CalendarDestination.ThisMac => L.T("Calendar on this Mac"),
        CalendarDestination.Google => L.T("Google Calendar"),
        CalendarDestination.Outlook => L.T("Outlook.com"),
        CalendarDestination.Microsoft365 => L.T("Outlook (Microsoft 365)"),
        _ => L.T("Another app (.ics file)"),
    };

    /// <summary>One line of plain language saying where the event goes.</summary>
    public static string Explanation(this CalendarDestination destination) => destination switch
    {
        CalendarDestination.ThisMac => L.T(
            "Goes to the default calendar in Calendar, including Google or Exchange accounts added in System Settings › Internet Accounts."),
        CalendarDestination.OtherApp => L.T(
            "Opens the event in the app your Mac uses for calendar files."),
        _ => L.T("Opens the event in your browser to check and save."),
    };

    /// <summary>
    /// FromRawValue searches only this list, so every case must appear here.
    /// </summary>
    public static IReadOnlyList<CalendarDestination> AllCases { get; } =
    [
        CalendarDestination.ThisMac, CalendarDestination.Google, CalendarDestination.Outlook,
        CalendarDestination.Microsoft365, CalendarDestination.OtherApp,
    ];
}
