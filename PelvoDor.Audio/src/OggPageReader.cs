using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace PelvoDor.Audio;

/// <summary>
/// The header fields of one Ogg page.
/// </summary>
internal readonly record struct OggPage(long Granule, uint Serial, bool BeginsStream, bool EndsStream);

/// <summary>
/// Reads a file's Ogg pages one at a time.
/// </summary>
internal static class OggPageReader
{
	const int HeaderBytes = 27;
	const int ChunkBytes = 64 * 1024;

	/// <summary>
	/// Calls <paramref name="onPage"/> for each page of the first stream in the file, with the packets it
	/// completes in order. A packet which continues on a later page is handed to that page's call.
	/// </summary>
	public static void Read(string path, Action<OggPage, IReadOnlyList<byte[]>> onPage)
	{
		using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes);
		// Two chunks, doubled when full so every read has room.
		byte[] buffer = new byte[2 * ChunkBytes];
		// Everything already read and not yet finished with.
		int filled = 0;
		// How far into the buffer the search has scanned without finding enough to decide.
		int scanned = 0;
		bool readOne = false;
		uint? serial = null;
		var packet = new MemoryStream();
		var skipping = false;
		int read;
		do
		{
			// A stream which delivers less than is asked is not the end of the file, so loop until a
			// read returns nothing before accepting the file as done.
			if (scanned > 0)
			{
				// Finished bytes move out, so a page cut off at the end of the buffer is completed
				// by the next read.
				Buffer.BlockCopy(buffer, scanned, buffer, 0, filled - scanned);
				filled -= scanned;
				scanned = 0;
			}
			if (filled == buffer.Length)
				Array.Resize(ref buffer, buffer.Length * 2);
			read = file.Read(buffer, filled, buffer.Length - filled);
			bool final = read == 0;
			filled += read;

			for (;;)
			{
				int found = buffer.AsSpan(scanned, filled - scanned).IndexOf("OggS"u8);
				if (found < 0)
				{
					// The capture pattern is four bytes, so what ends the available data may begin one.
					scanned = Math.Max(scanned, filled - 3);
					break;
				}
				scanned += found;
				int available = filled - scanned;
				// With too few bytes to know the page's length or to see it whole, more is read.
				if (available < HeaderBytes)
					break;
				int segments = buffer[scanned + 26];
				if (available < HeaderBytes + segments)
					break;
				int body = 0;
				for (int i = 0; i < segments; i++)
					body += buffer[scanned + HeaderBytes + i];
				int length = HeaderBytes + segments + body;
				if (available < length)
				{
					if (!final)
						break;
					// At the end of the file, a page that runs past it is given up and the search
					// ends.
					scanned = filled;
					break;
				}
				var page = buffer.AsSpan(scanned, length);
				if (!HasValidChecksum(page))
				{
					// The pattern lay inside a packet; search again one byte on.
					scanned += 1;
					continue;
				}
				scanned += length;
				readOne = true;
				byte flags = page[5];
				var header = new OggPage(
					BinaryPrimitives.ReadInt64LittleEndian(page[6..]),
					BinaryPrimitives.ReadUInt32LittleEndian(page[14..]),
					(flags & 2) != 0,
					(flags & 4) != 0);
				if (serial is null)
				{
					// The first valid page must begin a stream, and pages of any other stream are
					// not handed on.
					if (!header.BeginsStream)
						throw OggOpusException.NotOggOpus();
					serial = header.Serial;
				}
				if (header.Serial != serial)
					continue;

				bool continued = (flags & 1) != 0;
				// A continuation of a packet whose start was never read is dropped until that
				// packet ends.
				if (continued && packet.Length == 0)
					skipping = true;
				// A page that is not a continuation drops a packet left unfinished, and ends any skip.
				if (!continued)
				{
					packet.SetLength(0);
					skipping = false;
				}
				var finished = new List<byte[]>();
				int begin = HeaderBytes + segments;
				for (int i = 0; i < segments; i++)
				{
					int size = page[HeaderBytes + i];
					if (!skipping)
						packet.Write(page.Slice(begin, size));
					begin += size;
					// A segment shorter than 255 bytes, even of zero, ends the packet.
					if (size != 255)
					{
						if (skipping)
							skipping = false;
						else
						{
							finished.Add(packet.ToArray());
							packet.SetLength(0);
						}
					}
				}
				// Called for every page of the stream, also when no packet ends on it.
				onPage(header, finished);
			}
		}
		while (read != 0);

		// A file without a single valid page is not Ogg at all.
		if (!readOne)
			throw OggOpusException.NotOggOpus();
	}

	/// <summary>
	/// Whether the checksum is right, taking the rule that the field is zero while the sum is computed.
	/// </summary>
	static bool HasValidChecksum(ReadOnlySpan<byte> page)
	{
		uint stored = BinaryPrimitives.ReadUInt32LittleEndian(page[22..]);
		// The sum starts from zero, and the checksum field at 22 counts as four zero bytes.
		uint crc = OggCrc.Update(0, page[..22]);
		Span<byte> zeros = stackalloc byte[4];
		return OggCrc.Update(OggCrc.Update(crc, zeros), page[26..]) == stored;
	}
}
