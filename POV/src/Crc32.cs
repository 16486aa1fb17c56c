namespace POV;

/// <summary>Table-based CRC-32 (IEEE polynomial, as used by zip/PNG).</summary>
public static class Crc32
{
    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    /// <summary>One-shot CRC of <paramref name="data"/>.</summary>
    public static uint Of(ReadOnlySpan<byte> data) => Finish(Update(0xFFFFFFFFu, data));

    /// <summary>Continues a running CRC; complete it with <see cref="Finish"/>.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>Final bit-inversion applied to a running CRC.</summary>
    public static uint Finish(uint crc) => crc ^ 0xFFFFFFFFu;

    /// <summary>CRC-32 of the first 4096 bytes across <paramref name="blocks"/>, fed
    /// block-by-block (a block only partially before the 4096 mark contributes its prefix).</summary>
    public static uint OfFirst4K(IReadOnlyList<ReadOnlyMemory<byte>> blocks)
    {
        // The CRC starts at all ones and gets the same final inversion as Of, so a single
        // 4096-byte block matches Of of it.
        uint crc = 0xFFFFFFFFu;
        int budget = 4096;
        foreach (var block in blocks)
        {
            if (budget == 0) break;
            // Blocks of 3000 and 2000 bytes contribute 3000, then 1096. Fewer than 4096 bytes in
            // total gives the CRC of all of them; no blocks gives 0.
            var part = block.Span[..Math.Min(budget, block.Length)];
            crc = Update(crc, part);
            budget -= part.Length;
        }
        return Finish(crc);
    }
}
