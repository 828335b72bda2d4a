/*
 * Inflates a compressed bit stream block by block. Decompress pulls 4096-byte chunks from an
 * InflateReader and writes each one to the destination. InflateReader reads block headers and
 * codes through a BitReader and records every output byte in a HistoryWindow, which
 * back-references copy from. A match that does not fit the caller's buffer is kept in
 * pendingLength and pendingDistance and finished on the next Read. The bit buffer, history and
 * block state all carry over between calls, so one reader must be read in order from a single
 * source.
 */
using System;

using System.IO;

internal sealed class Inflater
{
    public static void Decompress(Stream source, Stream destination)
    {
        // Copies until the inflater returns 0, which Read only does once every block, including
        // the final one, is consumed.
        byte[] buffer = new byte[4096];
        InflateReader inflater = new InflateReader(source);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Pull-style decoder whose Read can stop mid-block or mid-match and resume later, so all
    /// decoding progress is held in fields rather than locals.
    /// </summary>
    public sealed class InflateReader
    {
        private BitReader bitReader;

        /// <summary>
        /// Code trees for the current coded block; they are null for a stored block. The epiee,
        /// epiep and epief/epieq members are only walked by DecodeSymbol.
        /// </summary>
        private mwacm trees;

        private bool isFinalBlock;

        /// <summary>
        /// Bytes still to copy from the current stored block.
        /// </summary>
        private int storedRemaining;

        private long blockStart;

        private long dataPosition;

        private bool endOfStream;

        /// <summary>
        /// Bytes of a back-reference not yet copied because the caller's buffer filled first;
        /// CopyMatch decrements it and the next Read resumes it.
        /// </summary>
        private int pendingLength;

        /// <summary>
        /// Set once the end-of-block symbol 256 is decoded, so the next ReadBlockData returns 0 and
        /// Read moves on to a new header.
        /// </summary>
        private bool blockFinished;

        /// <summary>
        /// Holds the most recent 32769 output bytes; distances beyond this or beyond the bytes
        /// written so far are rejected.
        /// </summary>
        private HistoryWindow history = new HistoryWindow(32769);

        /// <summary>
        /// -1 means no block is open and a header must be read before any data.
        /// </summary>
        private int blockType = -1;

        private int pendingDistance = -1;

        public InflateReader(Stream source)
        {
            bitReader = new BitReader(source);
        }

        /// <summary>
        /// Fills up to count bytes, crossing block boundaries as needed. It returns fewer than
        /// count only when the final block is exhausted, and returns 0 from then on.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || endOfStream)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                // ReadBlockHeader either opens a block, throws, or returns false after the final
                // block, so this runs at most once per pass.
                while (blockType < 0 && !endOfStream)
                {
                    endOfStream = !ReadBlockHeader();
                }
                if (endOfStream)
                {
                    break;
                }
                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    // A zero result means the current block is done (stored bytes used up, or end
                    // symbol already seen), so the next pass reads a header. For example, if a
                    // Read ends on symbol 256 with bytes output, this pass returns those bytes and
                    // the following pass gets 0 here.
                    blockType = -1;
                }
            }
            return total;
        }

        /// <summary>
        /// Returns false without reading once the previous header had its final flag set, which is
        /// how Read learns the stream has ended. Each header holds a 1-bit final flag followed by a
        /// 4-bit block type.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
            {
                return false;
            }
            blockStart = bitReader.Position;
            isFinalBlock = bitReader.ReadBits(1) > 0;
            blockType = bitReader.ReadBits(4);
            if (blockType == 3)
            {
                // Stored data starts on a byte boundary, so the partial byte left in the bit
                // buffer is dropped first.
                bitReader.AlignToByte();
                // The 16-bit length is stored XORed with a constant, and XORing again recovers the
                // byte count.
                storedRemaining = bitReader.ReadBits(16) ^ 0x65C0;
                trees = null;
                blockFinished = true;
            }
            else if (blockType == 14)
            {
                storedRemaining = 0;
                trees = mwaci.epiej;
                blockFinished = false;
            }
            else if (blockType == 2)
            {
                ReadDynamicTrees(bitReader, out var literalLengths, out var distanceLengths);
                storedRemaining = 0;
                trees = mwaci.ocrpz(literalLengths, distanceLengths);
                blockFinished = false;
            }
            else
            {
                throw new InvalidDataException("Unknown block type.");
            }
            dataPosition = bitReader.Position;
            return true;
        }

        /// <summary>
        /// Returns how many bytes it put into buffer, found as the distance offset moved from
        /// start.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == 3)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    bitReader.ReadBytes(buffer, offset, length);
                    history.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockFinished)
            {
                // Finishes a match cut short by the previous call before decoding new symbols.
                if (pendingLength > 0)
                {
                    CopyMatch(buffer, ref offset, ref count);
                }
                while (count > 0)
                {
                    int symbol = DecodeSymbol(bitReader, trees.epiee);
                    // Symbol 256 ends the block; the loop stops with whatever has been output so
                    // far.
                    blockFinished = symbol == 256;
                    if (blockFinished)
                    {
                        break;
                    }
                    // Symbols below 256 are literal bytes; 257 to 285 start a length/distance
                    // pair.
                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        history.WriteByte((byte)symbol);
                        count -= 1;
                        continue;
                    }
                    if (symbol <= 285)
                    {
                        int length = ReadLength(bitReader, symbol);
                        int distance = ReadDistance(bitReader, trees.epiep);
                        // Checks the distance against both the window size and the bytes written
                        // so far, so a match cannot reach past the start of output or beyond the
                        // ring.
                        if (distance < 1 || distance > history.Size || distance > history.TotalWritten)
                        {
                            throw new InvalidDataException("Match distance out of range.");
                        }
                        pendingDistance = distance;
                        pendingLength = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }
            dataPosition = bitReader.Position;
            return offset - start;
        }

        /// <summary>
        /// Copies min(pendingLength, count) bytes from distance back and leaves the rest pending.
        /// Only min(length, distance) bytes are fetched, and they are repeated for overlapping
        /// matches. For example, with distance 2, length 5 and history ending "ab", the output is
        /// "ab", "ab", "a", giving "ababa".
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(pendingLength, count);
            byte[] data = history.GetRecent(pendingDistance, Math.Min(length, pendingDistance));
            count = count - length;
            pendingLength -= length;
            // Each copied chunk is also written to history, so a later resumed call with the same
            // distance continues the same repeating pattern.
            while (length > data.Length)
            {
                Array.Copy(data, 0, buffer, offset, data.Length);
                offset = offset + data.Length;
                length -= data.Length;
                history.Write(data, 0, data.Length);
            }
            Array.Copy(data, 0, buffer, offset, length);
            offset = offset + length;
            history.Write(data, 0, length);
        }

        /// <summary>
        /// Decodes and discards count bytes; returns false if the stream ended before that many
        /// were produced.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything up to the end of the final block.
        /// </summary>
        public void SkipToEnd()
        {
            byte[] buffer = new byte[1024];
            do
            {
            }
            while (Read(buffer, 0, 1024) > 0);
        }

        /// <summary>
        /// Walks the tree one bit at a time: a 1 bit follows epief and a 0 bit follows epieq, until
        /// a node whose epiee is set. A missing branch means the bits match no code.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, mwacl node)
        {
            while (node != null && !node.epiee)
            {
                node = reader.ReadBits(1) > 0 ? node.epief : node.epieq;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid code.");
            }
            return node.epiep;
        }

        /// <summary>
        /// Adds the symbol's extra bits, read as a plain number, to the base length from
        /// mwaci.ocrqc.
        /// </summary>
        private static int ReadLength(BitReader reader, int symbol)
        {
            mwaci.ocrqc(symbol, out var baseLength, out var extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }

        /// <summary>
        /// Decodes a distance symbol, then adds its extra bits to the base taken from the epien and
        /// epieo tables indexed by that symbol.
        /// </summary>
        private static int ReadDistance(BitReader reader, mwacl tree)
        {
            int symbol = DecodeSymbol(reader, tree);
            int baseDistance = mwaci.epien[symbol];
            int extraBits = mwaci.epieo[symbol];
            if (extraBits <= 0)
            {
                return baseDistance;
            }
            int extra = reader.ReadBits(extraBits);
            return baseDistance + extra;
        }

        /// <summary>
        /// Reads a dynamic block's code-length description and builds the length arrays for both
        /// trees.
        /// </summary>
        private void ReadDynamicTrees(BitReader reader, out mwack[] literalLengths, out mwack[] distanceLengths)
        {
            // Counts range from 257 to 288 literal/length codes, 1 to 32 distance codes and 4 to
            // 19 code-length codes.
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = mwaci.epiek;
            int[] codeLengths = new int[19];
            // Code-length code lengths arrive in the order given by epiek; entries not sent stay
            // zero.
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = reader.ReadBits(3);
            }
            mwacl codeTree = mwaci.ocrqa(mwaci.ocrpx(codeLengths));
            // Both trees' lengths are decoded as one run so a repeat code may cross from the
            // literal part into the distance part.
            int[] lengths = ReadCodeLengths(reader, codeTree, literalCount + distanceCount);
            literalLengths = new mwack[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalLengths[i].epiep = lengths[i];
            }
            mwaci.ocrpy(literalLengths);
            distanceLengths = new mwack[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceLengths[i].epiep = lengths[i + literalCount];
            }
            mwaci.ocrpy(distanceLengths);
        }

        /// <summary>
        /// Expands the run-length coded list: symbols 0 to 15 are lengths themselves, and 16, 17
        /// and 18 are repeat codes followed by extra bits.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, mwacl tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    // Symbol 16 repeats the previous length 3 to 6 times, so it needs an earlier
                    // entry and must not run past count.
                    if (i == 0 || i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = reader.ReadBits(3) + 3;
                    if (i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    // Symbols 17 and 18 stand for 3 to 10 and 11 to 138 zeros. Skipping the index
                    // is enough because the new array is already zero.
                    i += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = reader.ReadBits(7) + 11;
                    if (i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    i += repeat - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first: each new byte is ORed in above the bits already held.
    /// </summary>
    private sealed class BitReader
    {
        /// <summary>
        /// bits holds buffered input, consumed counts bits already returned from it, and available
        /// counts bits loaded into it.
        /// </summary>
        private uint bits;

        private int consumed;

        private int available;

        private Stream stream;

        /// <summary>
        /// Total bits taken from the input, including bits dropped by AlignToByte and bytes read by
        /// ReadBytes.
        /// </summary>
        internal long Position;

        internal BitReader(Stream source)
        {
            stream = source;
        }

        /// <summary>
        /// For example, ReadBits(3) on an empty buffer loads one byte and returns its low 3 bits. A
        /// following ReadBits(16) loads two more bytes (11 bits needed), returns bits 3 to 18, then
        /// shifts out 19 bits, leaving 5.
        /// </summary>
        internal int ReadBits(int count)
        {
            Position += count;
            for (int i = count - (available - consumed); i > 0; i -= 8)
            {
                // At end of input ReadByte gives -1, and the checked cast throws OverflowException
                // instead of feeding in ones.
                bits |= checked((uint)stream.ReadByte()) << available;
                available += 8;
            }
            int result = (int)(bits >> consumed) & ((1 << count) - 1);
            consumed += count;
            if (available == consumed)
            {
                available = (consumed = 0);
                bits = 0u;
                return result;
            }
            // Shifting out consumed bits keeps the uint from overflowing as more bytes are loaded.
            if (consumed >= 8)
            {
                bits >>= consumed;
                available -= consumed;
                consumed = 0;
            }
            return result;
        }

        /// <summary>
        /// The load loop stops within 8 bits of need, so fewer than eight unread bits are ever
        /// buffered. Dropping them leaves the stream at the next byte boundary, which is where
        /// ReadBytes expects to start.
        /// </summary>
        internal void AlignToByte()
        {
            if (available != consumed)
            {
                Position += available - consumed;
            }
            available = (consumed = 0);
            bits = 0u;
        }

        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            // Reads the whole count, across short reads; input that ends first throws.
            stream.ReadExactly(buffer, offset, count);
            // Keeps Position in bits to match ReadBits.
            Position += count << 3;
        }
    }

    /// <summary>
    /// Ring buffer of recent output used to resolve back-references.
    /// </summary>
    private sealed class HistoryWindow
    {
        private byte[] buffer;

        /// <summary>
        /// Index of the next byte to write, kept in 0 to Size-1.
        /// </summary>
        private int position;

        internal int Size;

        internal long TotalWritten;

        internal HistoryWindow(int size)
        {
            Size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= Size)
            {
                position = 0;
            }
            TotalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            TotalWritten += count;
            // When a write is at least as large as the ring, only its last Size bytes are kept,
            // and they are laid out from index 0.
            if (count >= Size)
            {
                Array.Copy(data, offset + count - Size, buffer, 0, Size);
                position = 0;
                return;
            }
            // A write that runs past the end is split. For example, with Size 10, position 8 and
            // count 5, two bytes go to 8 and 9, three go to 0 to 2, and position becomes 3.
            if (position + count > Size)
            {
                int first = Size - position;
                int second = position + count - Size;
                Array.Copy(data, offset, buffer, position, first);
                Array.Copy(data, offset + first, buffer, 0, second);
                position = second;
                return;
            }
            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == Size)
            {
                position = 0;
            }
        }

        /// <summary>
        /// Returns count bytes starting distance back from the write position; callers keep count
        /// at or below distance.
        /// </summary>
        internal byte[] GetRecent(int distance, int count)
        {
            byte[] result = new byte[count];
            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, count);
                return result;
            }
            // The start lies before index 0, so it wraps to the end of the ring. For example, with
            // position 10 and distance 15, the copy starts 5 bytes before the end, and any bytes
            // past those 5 come from index 0.
            int tail = distance - position;
            if (tail >= count)
            {
                Array.Copy(buffer, Size - tail, result, 0, count);
            }
            else
            {
                Array.Copy(buffer, Size - tail, result, 0, tail);
                Array.Copy(buffer, 0, result, tail, count - tail);
            }
            return result;
        }
    }
}
