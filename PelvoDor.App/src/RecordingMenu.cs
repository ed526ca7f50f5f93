/*
 * Builds a new context menu for one recording; each click calls the matching LibraryViewModel
 * action for that recording. Items are enabled by state. Transcribing needs an AI service other
 * than Off. Summarizing also needs a finished transcript, and copy and export need that
 * transcript. Item is the shared helper for an entry that runs an action on click.
 */
using System.Windows;
using System.Windows.Controls;
using PelvoDor.Core;

namespace PelvoDor.App;

/// The acts that can be taken on a recording, shared by the library table and
/// the floating recorder.
public static class RecordingMenu
{
    public static ContextMenu Build(LibraryViewModel library, Recording recording)
    {
        // Read once at build time; an open menu does not follow later settings changes.
        var aiConfigured = library.Library.AI.Service != AIService.Off;
        var hasTranscript = recording.TranscriptStatus == TranscriptStatus.Done;
        var menu = new ContextMenu();
        menu.Items.Add(Item(L.T("Open in Default App"), () => library.Play(recording)));
        menu.Items.Add(Item(L.T("Show in File Explorer"), () => library.Reveal(recording)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(hasTranscript ? L.T("Transcribe Again") : L.T("Transcribe"),
            () => library.Transcribe(recording), aiConfigured));
        // A null SummaryLong reads Summarize; any stored summary reads Summarize Again.
        menu.Items.Add(Item(recording.SummaryLong == null ? L.T("Summarize") : L.T("Summarize Again"),
            () => library.Summarize(recording), aiConfigured && hasTranscript));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L.T("Copy Transcript"), () => library.CopyTranscript(recording), hasTranscript));
        // Disabling the parent also keeps its format entries out of reach.
        var export = new MenuItem { Header = L.T("Export Transcript"), IsEnabled = hasTranscript };
        foreach (var format in TranscriptFormatExtensions.AllCases)
            export.Items.Add(Item(L.T("{0}…", format.Title()), () => library.ExportTranscript(recording, format)));
        menu.Items.Add(export);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L.T("Delete…"), () => library.AskToDelete(recording)));
        return menu;
    }

    /// <summary>
    /// IsChecked only draws a check mark; without IsCheckable a click never changes it.
    /// </summary>
    public static MenuItem Item(string title, Action run, bool enabled = true, bool isChecked = false)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled, IsChecked = isChecked };
        item.Click += (_, _) => run();
        return item;
    }
}
