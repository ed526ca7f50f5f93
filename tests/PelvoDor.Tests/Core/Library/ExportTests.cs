/*
 * Renders one call's transcript export in markdown, plain text, SRT, CSV and JSON, and checks the
 * layout each format gives the same three turns. Before rendering, the call is given a title, a
 * tag, a speaker name and one agreement. The labels show the speaker rule: speaker 0 becomes
 * Speaker 1, speaker 1 takes the saved name for Speaker 2, and the Me channel shows as Me.
 */
using System.Text.Json;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

public sealed class ExportTests : LibraryFixture
{
    [Fact]
    public async Task TranscriptExportsInFiveFormats()
    {
        Record("rec-2026-03-05_14-30-00-Zoom.ogg");
        var library = Open();
        await library.StartAsync();
        var call = library.Recordings[0];
        Transcribe(call, (TranscriptChannel.Them, 0, 5, 7.5, "Hello, \"friend\""), (TranscriptChannel.Them, 1, 12.25, 12.25, "Ačiū"),
            (TranscriptChannel.Me, null, 3723.4567, 3725, "Bye"));
        Database.SaveSummary(new CallSummary("Offer", "We agreed on the offer.")
        {
            Tags = ["budget"], SpeakerNames = new Dictionary<string, string> { ["Speaker 2"] = "Ana" },
            Agreements = [new Agreement { RecordingId = 0, Title = "Send the offer", Kind = AgreementKind.Deadline, Day = "2026-03-10", Time = "14:00" }],
        }, "model", call.RowID);
        library.Save(library.Recording(call.RowID)! with { Title = "Budget" });
        var export = library.TranscriptExport(library.Recording(call.RowID)!);
        string Render(string format) => export.Render(format.Named()!.Value);

        var markdown = Render("markdown");
        Assert.StartsWith("# Budget\n\n", markdown);
        Assert.Contains("\n\nTags: budget\n\n## Summary\n\nWe agreed on the offer.\n\n## Agreed in this call\n\n- 2026-03-10 14:00: Send the offer\n\n", markdown);
        // Markdown ends each turn with two spaces, which makes a hard line break. 3723.4567
        // seconds is shown as 1:02:03, since 3600 + 120 + 3 = 3723.
        Assert.EndsWith("## Transcript\n\n**Speaker 1** [0:05]: Hello, \"friend\"  \n**Ana** [0:12]: Ačiū  \n**Me** [1:02:03]: Bye  \n", markdown);
        Assert.EndsWith("\n\n[0:05] Speaker 1: Hello, \"friend\"\n[0:12] Ana: Ačiū\n[1:02:03] Me: Bye\n", Render("text"));
        Assert.StartsWith("Budget\n", Render("text"));
        // SRT gives the zero-length turn at 12.25 half a second, so it ends at 12.750, and it
        // rounds 3723.4567 to 01:02:03,457.
        Assert.Equal("1\n00:00:05,000 --> 00:00:07,500\nSpeaker 1: Hello, \"friend\"\n\n2\n00:00:12,250 --> 00:00:12,750\nAna: Ačiū\n\n" +
            "3\n01:02:03,457 --> 01:02:05,000\nMe: Bye\n", Render("srt"));
        // CSV starts with a byte order mark and ends rows with CRLF. It doubles the quotes inside
        // a quoted field and rounds seconds to two places, and it leaves the zero-length turn at
        // 12.25 to 12.25.
        Assert.Equal("\uFEFFTime,Speaker,Text,Start seconds,End seconds\r\n0:05,Speaker 1,\"Hello, \"\"friend\"\"\",5.00,7.50\r\n" +
            "0:12,Ana,Ačiū,12.25,12.25\r\n1:02:03,Me,Bye,3723.46,3725.00\r\n", Render("csv"));

        var json = JsonDocument.Parse(Render("json")).RootElement;
        Assert.Equal(("Budget", "en", "We agreed on the offer."), (json.GetProperty("title").GetString(),
            json.GetProperty("language").GetString(), json.GetProperty("summary").GetString()));
        Assert.Equal(DateText.InternetUTC(call.StartedAt), json.GetProperty("started_at").GetString());
        // JSON keeps the full start time, 3723.4567, without rounding.
        Assert.Equal([("Speaker 1", 5.0), ("Ana", 12.25), ("Me", 3723.4567)], json.GetProperty("transcript").EnumerateArray()
            .Select(turn => (turn.GetProperty("speaker").GetString(), turn.GetProperty("start").GetDouble())));
        Assert.Equal("budget", json.GetProperty("tags")[0].GetString());
        var agreement = json.GetProperty("agreements")[0];
        Assert.Equal(("Send the offer", "2026-03-10", "14:00"), (agreement.GetProperty("title").GetString(),
            agreement.GetProperty("date").GetString(), agreement.GetProperty("time").GetString()));
    }
}
