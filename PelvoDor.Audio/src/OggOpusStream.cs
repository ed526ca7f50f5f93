using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

using Concentus;

namespace PelvoDor.Audio;

/// <summary>
/// A random-access Opus/Ogg source which decodes audio at 48 kHz.
/// </summary>
/// <remarks>
/// <para>
/// Seeking starts decoding at the last page which ends at least <see cref="PreRoll"/> frames before the
/// target, so the decoder has settled, and then discards everything that comes out before the target.
/// </para>
/// </remarks>
public sealed class OggOpusStream : IDisposable
{
	/// <summary>
	/// The rate Opus always decodes at, independent of the input's rate.
	/// </summary>
	public const int SampleRate = 48000;
	/// <summary>
	/// 120 ms at 48 kHz, the longest an Opus packet decodes to; pcm holds one such packet for every
	/// channel.
	/// </summary>
	const int LongestFrame = 5760;
	/// <summary>
	/// 3840 frames is 80 ms; decoding starts at least this far before a seek target so the
	/// decoder's output has settled by then.
	/// </summary>
	const int PreRoll = 3840;
	/// <summary>
	/// Below this many bytes between the bounds, PageEndingBy stops halving and walks the pages.
	/// </summary>
	const int NarrowEnough = 16384;
	readonly OggPageStream pages;
	readonly OggOpusInfo info;
	readonly IOpusDecoder? single;
	readonly IOpusMultiStreamDecoder? multistream;
	readonly uint serial;
	readonly long firstAudioPage;
	readonly long endGranule;
	readonly float[] pcm;
	byte[] partial = new byte[4096];
	int partialBytes;
	/// <summary>
	/// Set while the tail of a packet whose start was never read is being dropped.
	/// </summary>
	bool skippingContinuation;
	OggPageAt? page;
	int segment;
	int bodyOffset;
	long nextPage;
	/// <summary>
	/// The granule of the first sample the next decoded packet yields.
	/// </summary>
	long decoded;
	/// <summary>
	/// Granule of the first sample to hand out; decoded samples before it are discarded.
	/// </summary>
	long wantedFrom;
	/// <summary>
	/// The frames of pcm still to hand out, as a start and a count.
	/// </summary>
	int pendingStart, pendingCount;

	/// <summary>
	/// Opens a stream and reads the codec's own header.
	/// </summary>
	/// <exception cref="OggOpusException">The file is not Ogg Opus, or an Opus decoder cannot be made.</exception>
	public OggOpusStream(string path)
	{
		pages = new OggPageStream(path);
		try
		{
			if (pages.FindPage(0, pages.Length) is not { } head || !head.BeginsStream)
				throw OggOpusException.NotOggOpus();
			serial = head.Serial;
			page = head;
			nextPage = head.End;

			if (!NextPacket(out var codec, out _))
				throw OggOpusException.NotOggOpus();
			// Copied, because the span points into buffers that the next reads overwrite.
			info = OggOpusDecoder.ParseHeader(codec.ToArray());
			firstAudioPage = FirstAudioPage();
			// Must follow FirstAudioPage, since the search never looks before the first audio
			// page.
			endGranule = LastGranule();
			try
			{
				// Mapping family 0 is one stream of one or two channels; any other family needs
				// the header's stream counts and mapping.
				if (info.Family == 0)
					single = OpusCodecFactory.CreateDecoder(SampleRate, info.Channels);
				else
					multistream = OpusCodecFactory.CreateMultiStreamDecoder(
						SampleRate, info.Channels, info.Streams, info.Coupled, info.Mapping.ToArray());
			}
			catch (Exception e)
			{
				throw OggOpusException.Opus("create a decoder", e);
			}
			pcm = new float[LongestFrame * info.Channels];
			// Starts at the first audio page, with the pre-skip as the first wanted granule.
			Seek(0);
		}
		catch
		{
			// The caller never receives the object, so the file is closed here; the decoders may
			// still be null.
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// The codec's channel count.
	/// </summary>
	public int Channels => info.Channels;

	/// <summary>
	/// The length in frames of 48 kHz. The header pre-skip is not counted.
	/// </summary>
	public long Length => Math.Max(0, endGranule - info.PreSkip);

	/// <summary>
	/// The length in seconds.
	/// </summary>
	public double Duration => Length / (double)SampleRate;

	/// <summary>
	/// The next frame to be read.
	/// </summary>
	public long Position { get; private set; }

	/// <summary>
	/// Closes the underlying stream and decoders.
	/// </summary>
	public void Dispose()
	{
		single?.Dispose();
		multistream?.Dispose();
		pages.Dispose();
	}

	/// <summary>
	/// Moves to the first sample at or after <paramref name="frame"/>.
	/// </summary>
	public void Seek(long frame)
	{
		frame = Math.Clamp(frame, 0, Length);
		// Granules count the pre-skip and frames do not. With a pre-skip of 312, frame 48000 is
		// granule 48312, and decoding starts after the last page ending by granule 44472.
		long granule = frame + info.PreSkip;

		partialBytes = 0;
		skippingContinuation = false;
		pendingCount = 0;

		// With no such page, as for targets within the first 80 ms, decoding starts from the first
		// audio page.
		if (PageEndingBy(granule - PreRoll) is { } before)
			StartAfter(before);
		else
		{
			page = null;
			nextPage = firstAudioPage;
			decoded = 0;
		}
		// Decoder state from the old position must not carry into the new one.
		single?.ResetState();
		multistream?.ResetState();
		wantedFrom = granule;
		Position = frame;
	}

	/// <summary>
	/// Decodes as many frames as the buffer takes. Zero frames is the end.
	/// </summary>
	public int Read(Span<float> interleaved)
	{
		int channels = info.Channels;
		// Only whole frames are written; a trailing part of a frame in the buffer is left
		// untouched.
		int wanted = interleaved.Length / channels;
		int got = 0;
		while (got < wanted)
		{
			// A packet may yield nothing to hand out, so the loop goes on until something is
			// pending or the stream ends.
			if (pendingCount == 0 && !DecodeNextPacket())
				break;
			int take = Math.Min(pendingCount, wanted - got);
			pcm.AsSpan(pendingStart * channels, take * channels).CopyTo(interleaved[(got * channels)..]);
			pendingStart += take;
			pendingCount -= take;
			got += take;
		}
		Position += got;
		return got;
	}

	/// <summary>
	/// Decodes the next packet and works out which of its frames were asked for.
	/// </summary>
	bool DecodeNextPacket()
	{
		if (!NextPacket(out var packet, out long granuleAfter))
			return false;
		// A tags packet met before any audio is skipped, not fed to the decoder.
		if (decoded == 0 && packet.StartsWith("OpusTags"u8))
			return true;

		int samples;
		try
		{
			samples = multistream is not null
				? multistream.DecodeMultistream(packet, pcm, LongestFrame, false)
				: single!.Decode(packet, pcm, LongestFrame, false);
		}
		catch (Exception e)
		{
			throw OggOpusException.Opus("decode a frame", e);
		}
		// A negative count is an error code.
		if (samples < 0)
			throw OggOpusException.Opus("decode a frame", new InvalidDataException($"{samples}"));

		// With decoded 44160, 960 samples and wantedFrom 44472, from is 44472 and to is 45120, so
		// pendingStart is 312 and pendingCount 648. Both lie within one packet, so the casts fit
		// an int.
		long from = Math.Max(decoded, wantedFrom);
		// The last packet is cut at the stream's final granule.
		long to = Math.Min(decoded + samples, endGranule);
		if (granuleAfter >= 0)
			to = Math.Min(to, granuleAfter);
		if (to > from)
		{
			pendingStart = (int)(from - decoded);
			pendingCount = (int)(to - from);
		}
		// Where the page ends with this packet, its granule replaces the running count.
		decoded = granuleAfter >= 0 ? granuleAfter : decoded + samples;
		return true;
	}

	/// <summary>
	/// The next packet, across page boundaries, from the current page on. A spanned packet is stitched
	/// back together.
	/// </summary>
	bool NextPacket(out ReadOnlySpan<byte> packet, out long granuleAfter)
	{
		packet = default;
		granuleAfter = -1;
		OggPageAt current;
		ReadOnlySpan<byte> lacing;
		ReadOnlySpan<byte> piece;
		for (;;)
		{
			if (page is not { } found || segment >= found.Segments)
			{
				if (ShowNextPage())
					continue;
				return false;
			}
			current = found;
			lacing = pages.Lacing(current);
			// Where this packet's bytes begin in the body.
			int begun = bodyOffset;
			bool complete = false;
			// A 255-byte segment continues the packet and a shorter one, even of zero, ends it:
			// lacing 255, 255, 10 is one packet of 520 bytes.
			while (segment < lacing.Length)
			{
				int size = lacing[segment++];
				bodyOffset += size;
				if (size < 255)
				{
					complete = true;
					break;
				}
			}
			// Lacing and Body show the same offset, so the window does not move and lacing stays
			// valid.
			var body = pages.Body(current);
			piece = body[begun..bodyOffset];
			if (skippingContinuation)
			{
				if (complete)
					skippingContinuation = false;
				continue;
			}
			if (complete)
				break;
			// The page ran out inside the packet; its bytes wait for the next page.
			KeepPartial(piece);
		}

		if (partialBytes > 0)
		{
			KeepPartial(piece);
			packet = partial.AsSpan(0, partialBytes);
			partialBytes = 0;
		}
		else
			packet = piece;
		// Only where the page ends on the packet does the granule name the last sample of this one.
		if (lacing[segment..].IndexOfAnyExcept(byte.MaxValue) < 0)
			granuleAfter = current.Granule;
		return true;
	}

	/// <summary>
	/// Reads onward until a page of our audio is shown.
	/// </summary>
	bool ShowNextPage()
	{
		OggPageAt found;
		do
		{
			// Pages of other streams in the file are passed over.
			if (pages.FindPage(nextPage, pages.Length) is not { } next)
				return false;
			found = next;
			nextPage = found.End;
		}
		while (found.Serial != serial);

		// The page continues a packet whose start was not kept, so that packet is dropped.
		if (found.IsContinued && partialBytes == 0)
			skippingContinuation = true;
		// A page that is not a continuation ends any packet left open, which is dropped
		// unfinished.
		if (!found.IsContinued)
		{
			partialBytes = 0;
			skippingContinuation = false;
		}
		page = found;
		segment = 0;
		bodyOffset = 0;
		return true;
	}

	/// <summary>
	/// Positions on the first packet whose samples end after <paramref name="before"/>'s last one, and
	/// keeps whatever, if anything, of the packet that <paramref name="before"/> left open.
	/// </summary>
	void StartAfter(OggPageAt before)
	{
		var lacing = pages.Lacing(before);
		// The open packet is every byte after the last terminating segment; it completes on a later page.
		int packets = lacing.LastIndexOfAnyExcept(byte.MaxValue) + 1;
		// With lacing 100, 255, 255, 30, 255, 255, the first four segments, 640 bytes, are used up
		// and the last 510 bytes are kept.
		int consumed = 0;
		for (int i = 0; i < packets; i++)
			consumed += lacing[i];
		KeepPartial(pages.Body(before)[consumed..]);
		page = before;
		// The page counts as used up, so reading moves on to the next page.
		segment = before.Segments;
		nextPage = before.End;
		// Counting goes on from the granule of the page's last complete packet.
		decoded = before.Granule;
	}

	void KeepPartial(ReadOnlySpan<byte> piece)
	{
		if (partial.Length < partialBytes + piece.Length)
			Array.Resize(ref partial, Math.Max(partial.Length * 2, partialBytes + piece.Length));
		piece.CopyTo(partial.AsSpan(partialBytes));
		partialBytes += piece.Length;
	}

	long FirstAudioPage()
	{
		long start = nextPage;
		if (!NextPacket(out var first, out _))
			return start;
		bool tags = first.StartsWith("OpusTags"u8);
		long after = nextPage;
		// This read only probes; the stream is repositioned by Seek afterwards.
		partialBytes = 0;
		skippingContinuation = false;
		return tags ? after : start;
	}

	/// <summary>
	/// The highest granule of our pages, looked for in growing windows at the end of the file.
	/// </summary>
	long LastGranule()
	{
		// Windows of 8192 bytes, then two longest pages, then the whole file.
		foreach (long window in new[] { 8192L, 2L * OggPageStream.LongestPage, pages.Length })
		{
			long found = -1;
			long from = Math.Max(firstAudioPage, pages.Length - window);
			while (pages.FindPage(from, pages.Length) is { } page)
			{
				from = page.End;
				if (page.Serial != serial)
					continue;
				found = Math.Max(found, page.Granule);
			}
			if (found >= 0)
				return found;
			// Once a window reaches back to the first audio page, larger ones would scan the same
			// pages.
			if (pages.Length - window <= firstAudioPage)
				break;
		}
		// No page of ours carries a granule, so Length is zero.
		return 0;
	}

	/// <summary>
	/// The last of our dated pages whose granule is at most <paramref name="granule"/>, or none when there
	/// are none. The search halves the range until it is narrow enough to walk.
	/// </summary>
	OggPageAt? PageEndingBy(long granule)
	{
		if (granule <= 0)
			return null;
		OggPageAt? best = null;
		long from = firstAudioPage;
		long to = pages.Length;
		while (to - from > NarrowEnough)
		{
			long middle = from + (to - from) / 2;
			// This relies on granules rising through the file. If the first dated page past the
			// middle ends by the target, the answer is it or later; otherwise the answer begins
			// before the middle.
			if (DatedPage(middle, to) is { } dated && dated.Granule <= granule)
			{
				best = dated;
				from = dated.End;
			}
			else
				to = middle;
		}
		while (DatedPage(from, to) is { } candidate && candidate.Granule <= granule)
		{
			best = candidate;
			from = candidate.End;
		}
		return best;
	}

	/// <summary>
	/// The next page from <paramref name="from"/> which is ours and carries a granule, that is, on which a
	/// packet ends.
	/// </summary>
	OggPageAt? DatedPage(long from, long limit)
	{
		while (pages.FindPage(from, limit) is { } page)
		{
			if (page.Serial == serial && page.Granule >= 0)
				return page;
			from = page.End;
		}
		return null;
	}
}
