/*
 * Checks how a call's agreements leave the app. A timed deadline and an all-day reminder are
 * written as iCalendar files for the OtherApp and ThisMac destinations, and are opened as web
 * links for Google, Outlook and Microsoft365. All of this goes through the TestMachine shell,
 * which records the files and links instead of opening them. The test then reads back each
 * agreement's status, and the library's single error for the agreement whose day does not exist.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

public sealed class CalendarTests : LibraryFixture
{
    [Fact]
    public async Task AgreementsGoToCalendarsAsFilesAndLinks()
    {
        Record("rec-2026-03-05_14-30-00-Zoom.ogg");
        var library = Open();
        await library.StartAsync();
        var call = library.Recordings[0];
        Transcribe(call, (TranscriptChannel.Them, null, 1, 2, "Send it by Tuesday"));
        Database.SaveSummary(new CallSummary("Offer", "We agreed on the offer.")
        {
            Agreements =
            [
                new Agreement { RecordingId = 0, Title = "Send the offer", Kind = AgreementKind.Deadline, Day = "2026-03-10",
                    Time = "14:00", DurationMinutes = 45, Quote = "Send it by Tuesday" },
                new Agreement { RecordingId = 0, Title = "Invoice, due", Kind = AgreementKind.Reminder, Day = "2026-03-12" },
                new Agreement { RecordingId = 0, Title = "Lunch", Kind = AgreementKind.Meeting, Day = "2026-02-30" },
            ],
        }, "model", call.RowID);
        call = library.Recording(call.RowID)!;
        var agreements = library.Agreements(call);
        // The library's order is not the order the agreements were saved in. Here it follows the
        // day texts ascending, so the impossible 2026-02-30 comes first.
        var (lunch, offer, invoice) = (agreements[0], agreements[1], agreements[2]);
        var start = Local(2026, 3, 10, 14, 0);

        library.AddToCalendar(offer, call, CalendarDestination.OtherApp);
        library.AddToCalendar(invoice, call, CalendarDestination.ThisMac);
        // iCalendar folds long lines as CRLF followed by a space. Removing that pair rejoins each
        // logical line, so the assertions can match the long DESCRIPTION.
        var files = Shell.Files.Select(path => File.ReadAllText(path).Replace("\r\n ", "")).ToList();
        Shell.Files.ForEach(File.Delete);
        Assert.Equal(["Send the offer.ics", "Invoice, due.ics"], Shell.Files.Select(Path.GetFileName));
        Assert.Contains($"\r\nDTSTART:{DateText.CompactUTC(start)}\r\nDTEND:{DateText.CompactUTC(start.AddMinutes(45))}\r\n" +
            "SUMMARY:Send the offer\r\nDESCRIPTION:From the call “Zoom call” on ", files[0]);
        Assert.Contains("recorded with PelvoDor.\\nOffer\\n\\n“Send it by Tuesday”\r\n", files[0]);
        Assert.Contains("TRIGGER:-PT15M\r\n", files[0]);
        // In the all-day form the end date is the following day, and the comma in the title is
        // escaped as \,.
        Assert.Contains("\r\nDTSTART;VALUE=DATE:20260312\r\nDTEND;VALUE=DATE:20260313\r\nSUMMARY:Invoice\\, due\r\n", files[1]);
        // The all-day reminder's alarm fires 540 minutes, that is 9 hours, after the start of its
        // day.
        Assert.Contains("TRIGGER:PT540M\r\n", files[1]);
        Assert.EndsWith("END:VEVENT\r\nEND:VCALENDAR\r\n", files[1]);

        library.AddToCalendar(invoice, call, CalendarDestination.Google);
        library.AddToCalendar(invoice, call, CalendarDestination.Outlook);
        library.AddToCalendar(offer, call, CalendarDestination.Microsoft365);
        // Lunch has no valid day, so this call opens no link, which leaves three links from four
        // calls.
        library.AddToCalendar(lunch, call, CalendarDestination.Google);
        Assert.Equal(3, Shell.Links.Count);
        Assert.StartsWith("https://calendar.google.com/calendar/render?action=TEMPLATE&text=Invoice,%20due&dates=20260312/20260313&details=From%20the%20call%20", Shell.Links[0]);
        Assert.StartsWith("https://outlook.live.com/calendar/0/deeplink/compose?path=/calendar/action/compose&rru=addevent&subject=Invoice,%20due&body=From", Shell.Links[1]);
        Assert.EndsWith("&startdt=2026-03-12&enddt=2026-03-13&allday=true", Shell.Links[1]);
        Assert.StartsWith("https://outlook.office.com/calendar/0/deeplink/compose?", Shell.Links[2]);
        Assert.EndsWith($"&startdt={DateText.InternetUTC(start)}&enddt={DateText.InternetUTC(start.AddMinutes(45))}&allday=false", Shell.Links[2]);

        // The failed lunch stays Suggested, while each agreement that was sent to a destination
        // becomes Added.
        Assert.Equal([AgreementStatus.Suggested, AgreementStatus.Added, AgreementStatus.Added],
            library.Agreements(call).Select(agreement => agreement.Status));
        Assert.Equal("This agreement has no valid date.", Assert.Single(library.AgreementErrors).Value);
    }
}
