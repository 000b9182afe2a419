using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace ObroVel.Update;

/// <summary>
/// FastCDC v2020 content-defined chunking with a 64-bit Gear table whose entries are
/// deterministically derived from <c>SHA256("kl-gear-v1:" + n)</c>.
/// Normalized chunking: mask_s (2 bits stricter) before the average size, mask_l (2 bits
/// looser) after. The hash window is the last 64 bytes (64-bit shift/add), so there is no
/// cross-chunk dependency and input buffers only need to cover <c>MaxSize</c>.
/// </summary>
public static class FastCdc
{
    private static ulong[] BuildGearTable()
    {
        var table = new ulong[256];
        Span<byte> digest = stackalloc byte[32];
        for (var n = 0; n < 256; n++)
        {
            SHA256.HashData(System.Text.Encoding.ASCII.GetBytes($"kl-gear-v1:{n}"), digest);
            table[n] = BinaryPrimitives.ReadUInt64LittleEndian(digest);
        }
        return table;
    }

    private static readonly ulong[] Gear = BuildGearTable();

    private static ulong TopBitsMask(int bits) => bits > 0 ? ~0UL << (64 - bits) : 0UL;

    /// <summary>Length of the next chunk at the start of <paramref name="data"/> (1 ≤ n ≤ min(MaxSize, data.Length)).</summary>
    public static int NextCut(ReadOnlySpan<byte> data, ChunkingParameters p)
    {
        var n = data.Length;
        if (n <= p.MinSize) return n;
        if (n > p.MaxSize) n = p.MaxSize;

        var bits = BitOperations.Log2((uint)p.AvgSize);
        var maskS = TopBitsMask(bits + 2);   // stricter while below avg
        var maskL = TopBitsMask(bits - 2);   // looser past avg
        var avg = Math.Min(p.AvgSize, n);

        ulong fp = 0;
        var i = p.MinSize;
        for (; i < avg; i++)
        {
            fp = (fp << 1) + Gear[data[i]];
            if ((fp & maskS) == 0) return i + 1;
        }
        for (; i < n; i++)
        {
            fp = (fp << 1) + Gear[data[i]];
            if ((fp & maskL) == 0) return i + 1;
        }
        return n;
    }

    /// <summary>Chunks <paramref name="input"/> with a bounded sliding buffer (never exceeds ~2×MaxSize).</summary>
    public static long Chunk(Stream input, ChunkingParameters p,
        Action<ChunkSpan, ReadOnlySpan<byte>> onChunk)
    {
        p.Validate();
        var buf = new byte[p.MaxSize * 2];
        int start = 0, end = 0;
        var eof = false;
        long offset = 0;
        while (true)
        {
            if (!eof && end - start < p.MaxSize)
            {
                if (start > 0)
                {
                    Buffer.BlockCopy(buf, start, buf, 0, end - start);
                    end -= start;
                    start = 0;
                }
                while (end < buf.Length)
                {
                    var n = input.Read(buf, end, buf.Length - end);
                    if (n == 0) { eof = true; break; }
                    end += n;
                }
            }
            if (end == start) break; // EOF, nothing pending

            var window = buf.AsSpan(start, end - start);
            var len = NextCut(window, p);
            var chunk = window[..len];
            onChunk(new ChunkSpan(offset, len, Hashing.Sha256Hex(chunk)), chunk);
            offset += len;
            start += len;
        }
        return offset;
    }

    public static List<ChunkSpan> ChunkSpans(Stream input, ChunkingParameters p)
    {
        var spans = new List<ChunkSpan>();
        Chunk(input, p, (cs, _) => spans.Add(cs));
        return spans;
    }
}
