namespace PelvoDor.App;

using System.Collections.Generic;
using System.Linq;

using PelvoDor.Core;

/// <summary>
/// One element of a pop-up: a section header, a chooseable item or a separator.
/// </summary>
/// <param name="Id">The preset id for an item; <c>null</c> for a header or separator.</param>
/// <param name="Title">The visible text; empty for a separator.</param>
/// <param name="IsHeader">A section header rather than an item.</param>
/// <param name="IsSeparator">A divider line.</param>
public sealed record PopUpEntry(string? Id, string Title, bool IsHeader = false, bool IsSeparator = false)
{
	/// <summary>
	/// The divider before the local server services.
	/// </summary>
	public static PopUpEntry Separator { get; } = new(Id: null, Title: "", IsSeparator: true);

	/// <summary>
	/// A section header such as <c>On this PC</c>.
	/// </summary>
	/// <param name="title">The section title.</param>
	public static PopUpEntry Header(string title) => new(Id: null, Title: title, IsHeader: true);

	/// <summary>
	/// A chooseable service.
	/// </summary>
	/// <param name="id">The preset id.</param>
	/// <param name="title">The service name.</param>
	public static PopUpEntry Item(string id, string title) => new(id, title);

	/// <summary>
	/// True for a service item, as opposed to a header or separator.
	/// </summary>
	public bool IsItem => Id is not null;
}

/// <summary>
/// Lays out the services offered for a job: local first, then cloud, then the local server,
/// split by a divider.
/// </summary>
public static class ServicePicker
{
	/// <summary>
	/// The ordered pop-up entries, capable of <paramref name="purposes"/>.
	/// </summary>
	/// <param name="purposes">The work the services must all cover.</param>
	public static IReadOnlyList<PopUpEntry> Entries(IReadOnlyList<AIPurpose> purposes)
	{
		List<PopUpEntry> entries = new()
		{
			PopUpEntry.Header(L.T("On this PC")),
		};
		// Sections are appended in display order: on this PC, then cloud, then local server.
		entries.AddRange(Items(AIPresetPlace.ThisComputer, purposes));
		entries.Add(PopUpEntry.Header(L.T("Cloud")));
		entries.AddRange(Items(AIPresetPlace.Cloud, purposes));
		// The local-server services sit under this divider instead of a header. The divider and
		// both headers are added even when their section has no services, so a header can show
		// with nothing under it.
		entries.Add(PopUpEntry.Separator);
		entries.AddRange(Items(AIPresetPlace.Anywhere, purposes));
		// Returned as a read-only wrapper, so callers cannot add or remove entries.
		return entries.AsReadOnly();
	}

	/// <summary>
	/// The preset id becomes the entry id, which is what marks the entry as chooseable.
	/// </summary>
	private static IEnumerable<PopUpEntry> Items(AIPresetPlace place, IReadOnlyList<AIPurpose> purposes) =>
		AIPreset.Choices(purposes, place).Select(preset => PopUpEntry.Item(preset.Id, preset.Name));
}
