using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvoDor.Core;

/// <summary>
/// Clusters for the Action Items list — what a thing is <i>about</i> rather than
/// what kind of thing. The model already wrote those names for the summary's
/// interesting parts, so the list groups on them for free: no second pass, no
/// classifier to maintain, nothing said twice.
/// </summary>
public static class TopicGroup
{
	/// <summary>
	/// Clusters for some items, each keeping its place in the original array —
	/// the key the list reports a deletion by, which is why these indices refer
	/// to that array and not to anything in here. With nothing meaningful to
	/// group by — at most one topic among the items, or fewer than six items
	/// left after the filter — a single cluster with no name, so the list shows
	/// a flat list rather than headings.
	/// </summary>
	public static IReadOnlyList<TopicGroup<TItem>> Grouping<TItem>(
		IReadOnlyList<TItem> items,
		Func<TItem, string> topic,
		Func<TItem, bool>? include = null
	)
	{
		// Indices are taken before the filter, so they always point into the caller's list even
		// when include drops items.
		var entries = items
			.Select((item, index) => (index, item))
			.Where(entry => include == null || include(entry.item))
			.ToList();
		var names = new Dictionary<string, string>();
		var order = new List<string>();
		var buckets = new Dictionary<string, List<(int index, TItem item)>>();
		foreach (var (index, item) in entries)
		{
			// A null topic counts as empty. The key is lowercased, so "Budget" and " budget" share
			// one bucket, which is shown with the first spelling seen.
			string id = Strings.TrimWhitespaces(topic(item) ?? "");
			string key = Strings.Lowercased(id);
			if (!buckets.TryGetValue(key, out var bucket))
			{
				order.Add(key);
				names[key] = id;
				buckets[key] = bucket = new List<(int index, TItem item)>();
			}
			bucket.Add((index, item));
		}
		// The count is taken after the filter, so five included items stay flat however many
		// topics they have.
		if (order.Count <= 1 || entries.Count < 6)
		{
			// The flat cluster has an empty Id and a null Topic.
			return new[] { new TopicGroup<TItem>("", null, entries) };
		}

		return order.Select(key =>
				new TopicGroup<TItem>(key, names[key].Length == 0 ? L.T("Other") : names[key], buckets[key])
			).ToList();
	}
}

/// <summary>
/// One of those clusters: its key — the topic, lowercased — its shown name,
/// and what is in it.
/// </summary>
public sealed record TopicGroup<TItem>(
	string Id,
	string? Topic,
	IReadOnlyList<(int index, TItem item)> Entries
);
