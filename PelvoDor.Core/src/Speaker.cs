using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvoDor.Core;

/// <summary>
/// Who is speaking in a recording. "Speaker 1" is the default label, and
/// <see cref="Name"/> carries a name to show instead.
/// </summary>
/// <param name="Number">"Speaker 1", "Speaker 2", … as transcribed.</param>
/// <param name="Name">
/// A name to use instead of "Speaker <paramref name="Number"/>". Null
/// keeps the generic label.
/// </param>
/// <param name="NamedByYou">
/// True when someone typed the name.
/// </param>
public sealed record Speaker(int Number, string? Name, bool NamedByYou)
{
	// MARK: - Which speakers a recording has

	/// <summary>
	/// The separate speakers a recording's segments name, in number order;
	/// null when there are none. <see cref="TranscriptSegment.Speaker"/> is
	/// the speaker number diarization stamps.
	/// </summary>
	public static ValueList<Speaker>? Found(IEnumerable<TranscriptSegment> segments)
	{
		// Null speakers are dropped, then each number is kept once in ascending order: segments
		// stamped 2, 1, null, 2 give speakers 1 and 2.
		List<int> numbers = segments
			.Where(segment => segment.Speaker != null)
			.Select(segment => segment.Speaker!.Value)
			.Distinct()
			.Order()
			.ToList();

		// No speakers yields null rather than an empty list, so callers test for null to know the
		// recording has no speaker numbers.
		return numbers.Count == 0 ? null : ValueList.ToValueList(numbers.Select(number => new Speaker(number, null, false)));
	}

	/// <summary>
	/// The name as it will be kept and shown: trimmed, and <b>60</b>
	/// characters at most, because a name that long is a mistake rather
	/// than a name. Null when nothing is left.
	/// </summary>
	public static string? CleanName(string name)
	{
		// Trimming comes before the cut, so surrounding spaces don't count toward the 60, and a
		// name of only spaces becomes null.
		string cleaned = Strings.Prefix(name.Trim(), 60);
		return cleaned.Length == 0 ? null : cleaned;
	}
}
