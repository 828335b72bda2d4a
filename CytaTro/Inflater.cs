/*
 * Decompresses a stream of bit-packed blocks, each either stored raw or Huffman-coded with fixed
 * or stream-supplied trees, into an output stream. Decompress repeatedly calls InflateReader.Read.
 * Read reads a header whenever blockType is -1, then fills the caller's buffer through
 * ReadBlockData until that block is spent. BitReader hands out bits least significant first and
 * counts a bit Position. SlidingWindow keeps recent output so that back-references can copy
 * earlier bytes. A back-reference that does not fit the caller's space is held in copyLength and
 * copyDistance and finished on the next Read.
 */
using System;
using System.IO;
internal sealed class Inflater
{
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        InflateReader reader = new InflateReader(input);
        while (true)
        {
            var read = reader.Read(buffer, 0, buffer.Length);
            // Read returns 0 here only once the final block is drained, because the count asked
            // for is never zero.
            if (read <= 0)
            {
                break;
            }
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// All decoding state lives in fields and persists between Read calls, so callers may take
    /// output in any chunk sizes.
    /// </summary>
    public sealed class InflateReader
    {
        private const int StoredBlockType = 9;

        private const int FixedBlockType = 12;

        private const int DynamicBlockType = 2;

        /// <summary>
        /// A stored block's 16-bit length field is XORed with this mask; XORing again yields the
        /// byte count.
        /// </summary>
        private const int StoredLengthMask = 0x7422;

        /// <summary>
        /// Symbols below 256 are literal bytes, this one closes a coded block, and 257 to 285 begin
        /// a back-reference.
        /// </summary>
        private const int EndOfBlock = 256;

        private BitReader bitReader;

        /// <summary>
        /// Trees for the current coded block; null while a stored block is being copied.
        /// </summary>
        private vqevk tables;

        private bool isFinalBlock;

        private int storedRemaining;

        /// <summary>
        /// Bit positions taken from BitReader.Position at the last header start and after the last
        /// read.
        /// </summary>
        private long blockStartPosition;

        private long position;

        private bool isFinished;

        /// <summary>
        /// Bytes of a back-reference still owed to the caller, at distance copyDistance; nonzero
        /// only after a Read ran out of room mid-copy.
        /// </summary>
        private int copyLength;

        /// <summary>
        /// Set once the end-of-block symbol is decoded, and set at once for stored blocks so the
        /// Huffman branch of ReadBlockData is skipped.
        /// </summary>
        private bool isBlockEnded;

        private SlidingWindow window = new SlidingWindow(32 * 1024 + 1);

        /// <summary>
        /// -1 means the next Read must parse a block header before producing data.
        /// </summary>
        private int blockType = -1;

        private int copyDistance = -1;

        public InflateReader(Stream input)
        {
            bitReader = new BitReader(input);
        }

        /// <summary>
        /// Returns how many bytes were written, from 0 to count; fewer than count only when the
        /// final block has ended.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || isFinished)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !isFinished)
                {
                    isFinished = !ReadBlockHeader();
                }
                if (isFinished)
                {
                    break;
                }
                int read = ReadBlockData(buffer, offset + total, count - total);
                // A block that yields nothing is spent (a stored block with no bytes left, or a
                // coded block past its end symbol), so a new header is forced.
                if (read <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    total += read;
                }
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            // No header follows the final block, so returning false makes Read mark the stream
            // finished.
            if (isFinalBlock)
            {
                return false;
            }
            blockStartPosition = bitReader.Position;
            // The header is one final-block bit followed by four type bits.
            isFinalBlock = bitReader.ReadBits(1) > 0;
            blockType = bitReader.ReadBits(4);
            if (blockType == StoredBlockType)
            {
                // Stored data begins on a byte boundary, so the unread bits of the current byte
                // are dropped before the length is read.
                bitReader.AlignToByte();
                storedRemaining = bitReader.ReadBits(16) ^ StoredLengthMask;
                tables = null;
                isBlockEnded = true;
            }
            else if (blockType == FixedBlockType)
            {
                storedRemaining = 0;
                // Fixed blocks share one static set of trees instead of reading them from the
                // stream.
                tables = vqevg.nxqze;
                isBlockEnded = false;
            }
            else if (blockType == DynamicBlockType)
            {
                vqevi[] literalCodes;
                vqevi[] distanceCodes;
                ReadDynamicTables(bitReader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                tables = vqevg.eltrp(literalCodes, distanceCodes);
                isBlockEnded = false;
            }
            position = bitReader.Position;
            return true;
        }

        /// <summary>
        /// Returns bytes produced in this call; 0 tells Read the block is exhausted.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == StoredBlockType)
            {
                if (storedRemaining > 0)
                {
                    int chunk = Math.Min(count, storedRemaining);
                    bitReader.ReadBytes(buffer, offset, chunk);
                    // Stored bytes also enter the window so later coded blocks can refer back to
                    // them.
                    window.Write(buffer, offset, chunk);
                    storedRemaining -= chunk;
                    count -= chunk;
                    offset += chunk;
                }
            }
            else if (!isBlockEnded)
            {
                // A copy left unfinished by the previous call is completed first so output order
                // is kept.
                if (copyLength > 0)
                {
                    CopyFromWindow(buffer, ref offset, ref count);
                }
                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(bitReader, tables.nxqyz);
                        isBlockEnded = (symbol == EndOfBlock);
                        if (isBlockEnded)
                        {
                            break;
                        }
                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            count -= 1;
                            window.WriteByte((byte)symbol);
                            continue;
                        }
                        if (symbol <= 285)
                        {
                            int length = DecodeLength(bitReader, symbol);
                            int distance = DecodeDistance(bitReader, tables.nxqzk);
                            // Distance 1 means the byte just written; anything larger than the
                            // window size cannot be served by SlidingWindow.Read.
                            if (distance < 1 || distance > window.Size)
                            {
                                throw new InvalidDataException("Invalid back-reference distance.");
                            }
                            copyDistance = distance;
                            copyLength = length;
                            CopyFromWindow(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }
            position = bitReader.Position;
            return offset - start;
        }

        /// <summary>
        /// Reads at most copyDistance bytes once, then repeats them for overlapping copies: with
        /// window ending "ab", distance 2 and length 5, chunk is "ab" and the output is "ab", "ab",
        /// "a", i.e. "ababa". Writing each piece back keeps the window's tail equal to what the
        /// next repeat expects.
        /// </summary>
        private void CopyFromWindow(byte[] buffer, ref int offset, ref int count)
        {
            int remaining = Math.Min(copyLength, count);
            byte[] chunk = window.Read(copyDistance, Math.Min(remaining, copyDistance));
            count -= remaining;
            copyLength -= remaining;
            while (remaining > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                remaining -= chunk.Length;
                window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, remaining);
            offset += remaining;
            window.Write(chunk, 0, remaining);
        }

        /// <summary>
        /// Returns true only if all count bytes were decoded and discarded before the stream ended.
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

        public void SkipToEnd()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0);
        }

        /// <summary>
        /// Walks the tree one bit per step, a 1 bit going to nxqza and a 0 bit to nxqzl, until a
        /// node with nxqyz set; a missing child means the bits match no code.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, vqevj node)
        {
            while (node != null && !node.nxqyz)
            {
                node = reader.ReadBits(1) > 0 ? node.nxqza : node.nxqzl;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid Huffman code.");
            }
            return node.nxqzk;
        }

        /// <summary>
        /// The symbol fixes a base length and a count of extra bits whose value is added to it.
        /// </summary>
        private static int DecodeLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            vqevg.eltrs(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }

        private static int DecodeDistance(BitReader reader, vqevj tree)
        {
            int symbol = DecodeSymbol(reader, tree);
            int baseDistance = vqevg.nxqzi[symbol];
            int extraBits = vqevg.nxqzj[symbol];
            if (extraBits > 0)
            {
                return baseDistance + reader.ReadBits(extraBits);
            }
            return baseDistance;
        }

        /// <summary>
        /// Header counts come first: 5 bits plus 257 literal codes, 5 bits plus 1 distance codes,
        /// and 4 bits plus 4 code-length codes.
        /// </summary>
        private void ReadDynamicTables(BitReader reader, out vqevi[] literalCodes, out vqevi[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            // The 19 code-length code lengths arrive in the order given by vqevg.nxqzf; entries
            // not sent stay 0.
            int[] codeLengthLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengthLengths[vqevg.nxqzf[i]] = reader.ReadBits(3);
            }
            vqevj codeLengthTree = vqevg.eltrq(vqevg.eltrn(codeLengthLengths));
            // Literal and distance lengths are decoded as one sequence, so a repeat run may cross
            // from the last literal length into the distance lengths.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalCodes = new vqevi[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].nxqzk = lengths[i];
            }
            vqevg.eltro(literalCodes);
            distanceCodes = new vqevi[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].nxqzk = lengths[i + literalCount];
            }
            vqevg.eltro(distanceCodes);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths themselves, 16 repeats the previous length, and 17 and 18
        /// emit runs of zeros.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, vqevj tree, int count)
        {
            int index = 0;
            int[] lengths = new int[count];
            while (index < count)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    // Two extra bits give 3 to 6 copies; e.g. bits 10 binary give 2 + 3 = 5.
                    int repeat = reader.ReadBits(2) + 3;
                    if (index == 0 || index + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    // Zeros need no writes because a new int array is already zero-filled, so the
                    // index just skips ahead.
                    int zeros = reader.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                // Every branch advances one more here, which is why the run cases added one less
                // than their run length.
                index++;
            }
            return lengths;
        }
    }

    private sealed class BitReader
    {
        /// <summary>
        /// Bits already loaded; bitOffset of them are consumed and bitCount are loaded.
        /// </summary>
        private uint bitBuffer;

        private int bitOffset;

        private int bitCount;

        private Stream stream;

        /// <summary>
        /// Counts bits consumed, not bytes.
        /// </summary>
        internal long Position;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        internal int ReadBits(int count)
        {
            Position += count;
            // Loads whole bytes above the loaded bits until at least count unconsumed bits are
            // held.
            for (int i = count - (bitCount - bitOffset); i > 0; i -= 8)
            {
                // ReadByte returns -1 at end of input, which the checked cast turns into an
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
            }
            int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;
            // When every loaded bit is used the buffer resets, so the next call starts on a fresh
            // byte.
            if (bitCount == bitOffset)
            {
                bitCount = (bitOffset = 0);
                bitBuffer = 0u;
                return result;
            }
            // Shifting consumed bytes out keeps bitOffset below 8 so the 32-bit buffer has room
            // for the next load.
            if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }
            return result;
        }

        /// <summary>
        /// Discards the unread bits of the current byte and adds them to Position.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                Position += bitCount - bitOffset;
            }
            bitCount = (bitOffset = 0);
            bitBuffer = 0u;
        }

        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            // Reads the whole count, across short reads; input that ends first throws.
            stream.ReadExactly(buffer, offset, count);
            // Position is in bits, so each byte read counts 8.
            Position += count << 3;
        }
    }

    private sealed class SlidingWindow
    {
        private byte[] buffer;

        /// <summary>
        /// Next slot to write; the newest byte sits just before it, wrapping at Size.
        /// </summary>
        private int writeIndex;

        internal int Size;

        internal long TotalWritten;

        internal SlidingWindow(int size)
        {
            Size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[writeIndex++] = value;
            if (writeIndex >= Size)
            {
                writeIndex = 0;
            }
            TotalWritten++;
        }

        /// <summary>
        /// Only the last Size bytes matter, so a longer write keeps just its tail and restarts at
        /// slot 0.
        /// </summary>
        internal void Write(byte[] source, int offset, int count)
        {
            TotalWritten += count;
            if (count >= Size)
            {
                Array.Copy(source, offset + count - Size, buffer, 0, Size);
                writeIndex = 0;
                return;
            }
            // With Size 10, writeIndex 8 and count 4, two bytes fill slots 8 and 9 and two go to
            // slots 0 and 1, leaving writeIndex 2.
            if (writeIndex + count > Size)
            {
                int firstPart = Size - writeIndex;
                int secondPart = writeIndex + count - Size;
                Array.Copy(source, offset, buffer, writeIndex, firstPart);
                Array.Copy(source, offset + firstPart, buffer, 0, secondPart);
                writeIndex = secondPart;
                return;
            }
            Array.Copy(source, offset, buffer, writeIndex, count);
            writeIndex += count;
            if (writeIndex == Size)
            {
                writeIndex = 0;
            }
        }

        /// <summary>
        /// Returns count bytes starting distance bytes back; callers pass count no larger than
        /// distance. With Size 10, writeIndex 3, distance 5 and count 4, tailLength is 2, so slots
        /// 8 and 9 are read, then slots 0 and 1.
        /// </summary>
        internal byte[] Read(int distance, int count)
        {
            byte[] result = new byte[count];
            if (writeIndex >= distance)
            {
                Array.Copy(buffer, writeIndex - distance, result, 0, count);
                return result;
            }
            int tailLength = distance - writeIndex;
            if (tailLength < count)
            {
                Array.Copy(buffer, Size - tailLength, result, 0, tailLength);
                Array.Copy(buffer, 0, result, tailLength, count - tailLength);
                return result;
            }
            Array.Copy(buffer, Size - tailLength, result, 0, count);
            return result;
        }
    }
}
