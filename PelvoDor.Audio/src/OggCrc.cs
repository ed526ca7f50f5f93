namespace PelvoDor.Audio;

/// <summary>
/// The CRC-32 of Ogg pages: polynomial 0x04C11DB7, most significant bit first, no final inversion.
/// </summary>
internal static class OggCrc
{
    private static readonly uint[] Table = BuildTable();

    /// <summary>
    /// Chainable: pass the previous result back in to continue over more bytes.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
            crc = (crc << 8) ^ Table[((crc >> 24) ^ value) & 0xFF];
        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (var index = 0u; index < 256u; index += 1)
        {
            // Shifting the index into the top byte matches the most-significant-bit-first order.
            var value = index << 24;
            for (var bit = 0; bit < 8; bit += 1)
                value = (value & 0x80000000u) != 0 ? (value << 1) ^ 0x04C11DB7u : value << 1;
            table[index] = value;
        }

        return table;
    }
}
