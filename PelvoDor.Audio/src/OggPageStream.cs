using System;
using System.Buffers.Binary;
using System.IO;

namespace PelvoDor.Audio;

/// <summary>
/// Where a page lies in the file, and its header fields.
/// </summary>
internal readonly record struct OggPageAt(
	long Offset, int Bytes, long Granule, uint Serial, byte Flags, int Segments)
{
	/// <summary>
	/// Where the page begins.
	/// </summary>
	public long Offset { get; init; } = Offset;

	/// <summary>
	/// The page's length, header, lacing table and body.
	/// </summary>
	public int Bytes { get; init; } = Bytes;

	/// <summary>
	/// The length of the lacing table.
	/// </summary>
	public int Segments { get; init; } = Segments;

	public long End => Offset + Bytes;

	public bool IsContinued => (Flags & 1) != 0;
	public bool BeginsStream => (Flags & 2) != 0;
}

/// <summary>
/// An open Ogg file which finds the pages in it.
/// </summary>
/// <remarks>
/// <para>
/// The file is read through a window two of the longest pages long, which is refilled at the offset asked
/// for, so the spans handed out stay valid only until the next call.
/// </para>
/// </remarks>
internal sealed class OggPageStream : IDisposable
{
	/// <summary>
	/// Header, a lacing table of 255 segments, and a body of 255 × 255 bytes: the longest a page can be.
	/// </summary>
	public const int LongestPage = HeaderBytes + 255 + 255 * 255;
	/// <summary>
	/// The segment count is the header's last byte, at 26.
	/// </summary>
	const int HeaderBytes = 27;
	readonly FileStream file;
	/// <summary>
	/// Two longest pages, 130614 bytes, so a refill at a page start holds that page whole, and
	/// scanning can move on one longest page before refilling.
	/// </summary>
	readonly byte[] window = new byte[LongestPage * 2];
	long windowStart;
	int windowFilled;

	public OggPageStream(string path)
	{
		// A one-byte buffer leaves the buffering to the window. Other processes may still write or
		// delete the file.
		file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1,
			FileOptions.RandomAccess);
		// Taken once; the file growing after opening is not seen.
		Length = file.Length;
	}

	public long Length { get; }

	public void Dispose() => file.Dispose();

	/// <summary>
	/// The first page at or after <paramref name="from"/> which begins before <paramref name="limit"/> and
	/// passes its checksum, or none. The checksum is the test that a four byte pattern in the middle of a
	/// packet is not taken for a boundary.
	/// </summary>
	public OggPageAt? FindPage(long from, long limit)
	{
		// Negative offsets search from the start.
		long scanning = Math.Max(0, from);
		limit = Math.Min(limit, Length);
		while (scanning < limit)
		{
			Show(scanning);
			int found = window.AsSpan((int)(scanning - windowStart), (int)(windowStart + windowFilled - scanning))
				.IndexOf("OggS"u8);
			if (found < 0)
			{
				// A pattern may be cut off at the end of the window, so the last three bytes are searched again.
				if (windowStart + windowFilled >= Length)
					return null;
				scanning = windowStart + windowFilled - 3;
				continue;
			}
			scanning += found;
			// A page must begin before limit, though it may end past it.
			if (scanning >= limit)
				return null;
			// Refill so the longest page from here is in the window before its header is read.
			Show(scanning);
			if (PageStartingAt(scanning) is { } page)
				return page;
			// No valid page here; move one byte on.
			scanning += 1;
		}
		return null;
	}

	/// <summary>
	/// The page's lacing table, the lengths of its segments.
	/// </summary>
	public ReadOnlySpan<byte> Lacing(OggPageAt page)
	{
		Show(page.Offset);
		return window.AsSpan((int)(page.Offset - windowStart) + HeaderBytes, page.Segments);
	}

	/// <summary>
	/// The page's body, which is exactly what its lacing says.
	/// </summary>
	public ReadOnlySpan<byte> Body(OggPageAt page)
	{
		Show(page.Offset);
		int at = (int)(page.Offset - windowStart) + HeaderBytes + page.Segments;
		return window.AsSpan(at, page.Bytes - HeaderBytes - page.Segments);
	}

	/// <summary>
	/// Whatever a page beginning at <paramref name="at"/> is, if the checksum says it is one.
	/// </summary>
	OggPageAt? PageStartingAt(long at)
	{
		// Show has put the longest page from here in the window unless the file ends first, so any
		// shortfall means the page runs past the end of the file.
		var data = window.AsSpan((int)(at - windowStart), (int)(windowStart + windowFilled - at));
		// The fixed header, the lacing table and the body must all be at hand, and the version must be zero.
		if (data.Length < HeaderBytes || data[4] != 0)
			return null;
		int segments = data[26];
		if (data.Length < HeaderBytes + segments)
			return null;
		// Counted from the page start, so it ends as the whole page length: lacing 255, 255, 10
		// gives 27 + 3 + 520 = 550.
		int length = HeaderBytes + segments;
		for (int segment = 0; segment < segments; segment++)
			length += data[HeaderBytes + segment];
		if (data.Length < length)
			return null;
		var whole = data[..length];
		if (!HasValidChecksum(whole))
			return null;
		return new OggPageAt(
			at,
			length,
			BinaryPrimitives.ReadInt64LittleEndian(whole[6..]),
			BinaryPrimitives.ReadUInt32LittleEndian(whole[14..]),
			whole[5],
			segments);
	}

	/// <summary>
	/// Makes the longest page which can begin at the offset available.
	/// </summary>
	void Show(long at)
	{
		long end = windowStart + windowFilled;
		if (at >= windowStart && at <= end)
		{
			// The window is kept when a whole page from here fits in it, or when the file ends within it.
			if (at + LongestPage <= end || end >= Length)
				return;
		}
		file.Position = at;
		windowStart = at;
		windowFilled = 0;
		// Read may return less than asked, so it loops until the window is full or the file ends.
		while (windowFilled < window.Length)
		{
			int read = file.Read(window, windowFilled, window.Length - windowFilled);
			if (read == 0)
				break;
			windowFilled += read;
		}
	}

	/// <summary>
	/// Whether the checksum is right, taking the rule that the field is zero while the sum is computed.
	/// </summary>
	static bool HasValidChecksum(ReadOnlySpan<byte> page)
	{
		// The sum starts from zero, and the checksum field at 22 counts as four zero bytes.
		uint stored = BinaryPrimitives.ReadUInt32LittleEndian(page[22..]);
		uint crc = OggCrc.Update(0, page[..22]);
		Span<byte> zeros = stackalloc byte[4];
		return OggCrc.Update(OggCrc.Update(crc, zeros), page[26..]) == stored;
	}
}
