using System.Buffers.Binary;
using System.IO;

namespace PelvoDor.Audio;

// Writes the Ogg container that holds Opus packets: pages of laced packets, each page
// carrying a CRC. The class knows the envelope, not the codec, so it's usable for any stream type.
internal sealed class OggPageWriter
{
	private const int MaxSegments = 255;
	private const int PageFillBytes = 4096;	// dump to disk every 4 KiB for crash safety
	private const int HeaderBytes = 27;
	private const byte BeginningOfStream = 0x02;
	private const byte EndOfStream = 0x04;

	private readonly Stream output;
	private readonly uint serial;
	private readonly byte[] lacing = new byte[MaxSegments];
	private readonly MemoryStream body = new();	// packet bytes of the current page

	private int segments;
	private long granule;
	private byte flags;
	private uint sequence;

	public OggPageWriter(Stream output, uint serial)
	{
		this.output = output;
		this.serial = serial;
	}

	public void Add(ReadOnlySpan<byte> packet, long granule, bool first, bool last)
	{
		// A packet spans len/255 + 1 lacing values; a 255-multiple needs the terminator too.
		int needed = packet.Length / MaxSegments + 1;
		if (needed > MaxSegments)
			throw OggOpusException.Ogg("add a packet");
		// Packets are never split across pages. If the lacing would overflow, the current page is
		// written first. For example, with 252 used, a 1,000-byte packet needs 4 and starts a new
		// page.
		if (segments + needed > MaxSegments)
			WritePage();

		for (int i = 0; i < packet.Length / MaxSegments; i++) lacing[segments++] = MaxSegments;
		lacing[segments++] = (byte)(packet.Length % MaxSegments);
		body.Write(packet);

		// The page header carries the granule of the last packet added to the page.
		this.granule = granule;
		if (first) flags |= BeginningOfStream;
		if (last) flags |= EndOfStream;
	}

	public void WritePendingPages(bool force)
	{
		if (segments == 0) return;
		if (force || body.Length >= PageFillBytes || segments >= MaxSegments)
			WritePage();
	}

	private void WritePage()
	{
		if (segments == 0) return;
		Span<byte> header = stackalloc byte[HeaderBytes + MaxSegments];
		"OggS"u8.CopyTo(header);
		header[4] = 0;	// stream structure version
		header[5] = flags;
		BinaryPrimitives.WriteInt64LittleEndian(header[6..], granule);
		BinaryPrimitives.WriteUInt32LittleEndian(header[14..], serial);
		BinaryPrimitives.WriteUInt32LittleEndian(header[18..], sequence);
		// The CRC field must be zero while the checksum is computed over the header. It is
		// overwritten at the next step.
		BinaryPrimitives.WriteUInt32LittleEndian(header[22..], 0);
		header[26] = (byte)segments;
		lacing.AsSpan(0, segments).CopyTo(header[HeaderBytes..]);
		int headerLength = HeaderBytes + segments;

		Span<byte> contents = body.GetBuffer().AsSpan(0, (int)body.Length);
		uint checksum = OggCrc.Update(OggCrc.Update(0, header[..headerLength]), contents);
		BinaryPrimitives.WriteUInt32LittleEndian(header[22..], checksum);

		output.Write(header[..headerLength]);
		output.Write(contents);
		sequence++;
		segments = 0;
		// Flags are cleared per page, so beginning-of-stream marks only the page that holds the
		// first packet.
		flags = 0;
		body.SetLength(0);
	}
}
