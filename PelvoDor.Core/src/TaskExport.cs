using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
/// RawValue is what the settings file stores, so changing these strings loses saved choices; any
/// value other than Reminders or Things maps to OmniFocus.
/// </summary>
public static class TaskAppExtensions
{
	/// <summary>The value as it is stored in the settings file.</summary>
	public static string RawValue(this TaskApp app) =>
		app switch
		{
			TaskApp.Reminders => "reminders",
			TaskApp.Things => "things",
			_ => "omniFocus",
		};

	/// <summary>
	/// Only the Reminders title goes through L.T; the other two app names are shown as written.
	/// </summary>
	public static string Title(this TaskApp app) =>
		app switch
		{
			TaskApp.Reminders => L.T("Reminders"),
			TaskApp.Things => "Things",
			_ => "OmniFocus",
		};
}

/// <summary>
/// What an export did: the line for the export panel, and whether it was an
/// error.
/// </summary>
/// <param name="Text">The line the panel shows.</param>
/// <param name="IsError">True when the export did not happen.</param>
public sealed record TaskExportNotice(string Text, bool IsError);

/// <summary>
/// Why a task export did not happen, so the panel can say so in its own words.
/// </summary>
public sealed class TaskExportError : Exception
{
	/// <summary>What refused the export; the panel picks its wording from this.</summary>
	public enum Kind
	{
		RemindersDenied,
		NoRemindersList,
		NoLink,
	}

	/// <summary>
	/// The constructor is private, so an error can only come from the three factories below, each
	/// pairing a Kind with its message.
	/// </summary>
	private TaskExportError(Kind reason, string message) : base(message) => Reason = reason;

	public Kind Reason { get; }

	/// <summary>You have not given PelvoDor Reminders access.</summary>
	public static TaskExportError RemindersDenied() =>
		new(
			Kind.RemindersDenied,
			L.T("Allow PelvoDor in System Settings › Privacy & Security › Reminders.")
		);

	/// <summary>Reminders has nowhere to put a task — no default list.</summary>
	public static TaskExportError NoRemindersList() =>
		new(Kind.NoRemindersList, L.T("Reminders has no default list. Choose one in Reminders › Settings."));

	/// <summary>A link for the tasks could not be made.</summary>
	public static TaskExportError NoLink() =>
		new(Kind.NoLink, L.T("These tasks could not be put into a link for that app."));
}

/// <summary>
/// The links that put action items into a task app, and the notice for tasks
/// added to Reminders.
/// </summary>
public static class TaskExport
{
	/// <summary>
	/// What the summary panel says once the actions have been added to Reminders.
	/// </summary>
	public static string TasksAddedNotice(int count) =>
		L.T("Added {0} tasks to Reminders.", count);

	/// <summary>
	/// One Things URL creating each action as a task, with its decision as the notes.
	/// </summary>
	public static string ThingsLink(
		this IEnumerable<ActionItem> actions,
		Func<ActionItem, string> notes
	) =>
		Links.Link(
			"",
			"/json",
			// Things reads a JSON list of items; each carries the title and
			// notes, and a deadline when the action has one. WithoutNulls
			// drops the keys with nothing to say.
			new[]
			{
				(
					"data",
					JsonText.Compact(
						actions
							.Select(action => new Dictionary<string, object?>
							{
								["type"] = "to-do",
								["attributes"] = JsonText.WithoutNulls(new[]
								{
									("title", (object?)action.Text),
									("notes", (object?)notes(action)),
									("deadline", (object?)action.DueDate),
								}),
							})
							.ToList()
					)
				),
			},
			scheme: "things"
		);

	/// <summary>
	/// OmniFocus creates each action as a task with its notes as children, filed
	/// into the inbox. Each note line is indented on its own.
	/// </summary>
	public static string OmniFocusLink(
		this IEnumerable<ActionItem> actions,
		Func<ActionItem, string> notes
	) =>
		// OmniFocus's paste text: a task with its notes as children, filed into
		// the inbox, so you choose where it lands. A note may run over several
		// lines, so each child line carries its own tab.
		Links.Link(
			"",
			"/paste",
			new[]
			{
				("target", "inbox"),
				(
					"content",
					string.Join(
						"\n",
						actions.Select(action =>
						{
							// OmniFocus's paste format: a task line, then children indented
							// beneath it, one per note line.
							string due = action.DueDate != null ? $" @due({action.DueDate})" : "";
							// The task line comes first, then one tab-indented child per note
							// line; blank note lines are dropped by RemoveEmptyEntries. An action
							// "Send deck" due X with notes "a\n\nb" gives "- Send deck
							// @due(X)\n\ta\n\tb".
							var lines = new[] { $"- {action.Text}{due}" }.Concat(
								notes(action).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => $"\t{line}")
							);
							// Each action becomes its own block of lines; the outer join puts
							// these blocks one after another with newlines and no blank line
							// between them.
							return string.Join("\n", lines);
						})
					)
				),
			},
			scheme: "omnifocus"
		);
}
