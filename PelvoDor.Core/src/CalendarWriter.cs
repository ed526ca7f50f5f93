namespace PelvoDor.Core;

/// <summary>Why a finished agreement couldn't be handed to a Calendar app — each case reads plainly on its own.</summary>
public sealed class CalendarWriteError : Exception
{
    /// <summary>
    /// Lets callers branch on the cause without parsing the localized message.
    /// </summary>
    public enum Kind { NoDate, NoDefaultCalendar }
    public Kind Reason { get; }
    /// <summary>
    /// Private, so instances come only from the factories below, each with its matching message.
    /// </summary>
    CalendarWriteError(Kind reason, string message) : base(message) => Reason = reason;

    public static CalendarWriteError NoDate() => new(Kind.NoDate,
        L.T("This agreement has no valid date."));

    public static CalendarWriteError NoDefaultCalendar() => new(Kind.NoDefaultCalendar,
        L.T("Calendar has no default calendar for new events. Choose one in Calendar › Settings › General."));
}

/// <summary>Hands a finished recording's agreements to one of the <see cref="CalendarDestination"/>s.</summary>
public sealed class CalendarWriter
{
    ILinkOpener opener;
    /// <summary>
    /// Null means the system temp folder.
    /// </summary>
    string? temporaryFolder;

    public const string EventsFolderName = "Calendar events";

    public CalendarWriter(ILinkOpener opener, string? temporaryFolder = null)
    {
        this.opener = opener;
        this.temporaryFolder = temporaryFolder;
    }

    /// <summary>A recording can have several agreements; each goes through here once.</summary>
    public void Add(Agreement agreement, Recording recording, CalendarDestination destination)
    {
        // Built once before branching, so every destination gets the same notes text.
        var notes = AgreementCalendar.Notes(agreement, recording);
        switch (destination)
        {
            // Both choices write and open the same .ics file; nothing here tells them apart.
            case CalendarDestination.ThisMac:
            case CalendarDestination.OtherApp:
                OpenFile(agreement, notes);
                break;
            case CalendarDestination.Google:
                Open(AgreementCalendar.GoogleCalendarLink(agreement, notes));
                break;
            case CalendarDestination.Outlook:
                Open(AgreementCalendar.OutlookLink(agreement, "outlook.live.com", notes));
                break;
            // Also covers Microsoft365.
            default:
                Open(AgreementCalendar.OutlookLink(agreement, "outlook.office.com", notes));
                break;
        }
    }

    /// <summary>Writes a one-event .ics named after the agreement's filesystem-safe title into the events folder
    /// and opens it.</summary>
    void OpenFile(Agreement agreement, string notes)
    {
        // A null file means the agreement has no start or end. This is reported as NoDate before
        // anything is written to disk.
        var contents = agreement.IcsFile(notes: notes) ?? throw CalendarWriteError.NoDate();
        var folder = Path.Combine(temporaryFolder ?? Path.GetTempPath(), EventsFolderName);
        Directory.CreateDirectory(folder);
        // The name comes from the title. A second agreement with the same title gets a number, so
        // it doesn't overwrite the first one's file before the calendar has read it.
        var name = Strings.SafeFileName(agreement.Title);
        var path = Path.Combine(folder, name + ".ics");
        for (var number = 2; File.Exists(path); number++)
            path = Path.Combine(folder, $"{name} {number}.ics");
        // UTF-8 without a BOM.
        File.WriteAllText(path, contents, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        opener.OpenFile(path);
    }

    void Open(string? link)
    {
        // A null link comes from a missing start or end, the same cause as in OpenFile.
        if (link == null) throw CalendarWriteError.NoDate();
        opener.Open(link);
    }
}
