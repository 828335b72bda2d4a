/*
 * Decompresses a bit-packed stream of blocks, each either stored bytes or Huffman-coded
 * literal/length and distance symbols whose back-references copy from earlier output. Inflate
 * pulls 4096-byte chunks from Decoder.Read and writes them out until Read returns zero. Decoder
 * reads each block header through a single BitReader that all decoding steps share. Every output
 * byte also goes into an OutputWindow so back-references can copy from it. A back-reference longer
 * than the caller's buffer is parked in pendingRepeat and resumed on the next Read, so output can
 * be drained in any chunk size.
 */
using System;
using System.IO;

namespace DallaRex
{
    internal sealed class BlockInflater
    {
        /// <summary>
        /// Copies until Read reports no more data; neither stream is flushed or closed here.
        /// Truncated input surfaces as an exception from the decoder, not as a short copy.
        /// </summary>
        public static void Inflate(System.IO.Stream input, System.IO.Stream output)
        {
            byte[] buffer = new byte[4096];
            BlockInflater.Decoder inflater = new BlockInflater.Decoder(input);
            while (true)
            {
                int count = inflater.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    break;
                }
                output.Write(buffer, 0, count);
            }
        }

        public sealed class Decoder
        {
            public Decoder(Stream baseInputStream)
            {
                reader = new BlockInflater.BitReader(baseInputStream);
            }

            /// <summary>
            /// Fills up to length bytes and returns fewer only when the last block has been
            /// consumed. A DecodeBlock result of 0 means the current block is exhausted, so
            /// blockType is reset to -1 and the next pass reads a new header. Example: asking for
            /// 10 bytes when the block holds 4 gives 4, then 0, then a header read, then up to 6
            /// bytes from the next block.
            /// </summary>
            public int Read(byte[] buffer, int offset, int length)
            {
                if (length == 0 || isEndOfStream == true)
                {
                    return 0;
                }

                int count = 0;
                while (count < length)
                {
                    while (blockType < 0 && isEndOfStream == false)
                    {
                        // ReadBlockHeader returns false only after the final block has finished,
                        // which latches end of stream for all later calls.
                        isEndOfStream = !ReadBlockHeader();
                    }
                    if (isEndOfStream == true)
                    {
                        break;
                    }

                    int result = DecodeBlock(buffer, offset + count, length - count);
                    if (result <= 0)
                    {
                        blockType = -1;
                    }
                    else
                    {
                        count += result;
                    }
                }
                return count;
            }

            /// <summary>
            /// The header is 1 bit for the final-block flag, then 3 bits for the block type, read
            /// least significant bit first. Only types 6, 2 and 5 set up decoding state here.
            /// </summary>
            private bool ReadBlockHeader()
            {
                if (isFinalBlock == true)
                {
                    return false;
                }

                // Positions are counted in bits consumed from the input, not bytes.
                blockStartPosition = reader.Position;
                isFinalBlock = (reader.ReadBits(1) > 0);
                blockType = reader.ReadBits(3);
                switch (blockType)
                {
                case 6:
                    {
                        // Stored data starts on a byte boundary, so the unread bits of the current
                        // byte are dropped first. This also empties the bit buffer, which
                        // ReadBytes relies on.
                        reader.AlignToByte();
                        // The 16-bit field is XORed with a fixed constant to give the stored byte
                        // count. A raw value equal to the constant gives an empty block.
                        storedRemaining = reader.ReadBits(16) ^ 25792;
                        trees = null;
                        // Marking a stored block finished keeps DecodeBlock out of the
                        // symbol-decoding branch. The block ends when storedRemaining reaches zero
                        // instead.
                        isBlockFinished = true;
                        break;
                    }
                case 2:
                    {
                        storedRemaining = 0;
                        // Uses the shared tree set imrfm.fbdvt, so no table data is read from the
                        // stream.
                        trees = imrfm.fbdvt;
                        isBlockFinished = false;
                        break;
                    }
                case 5:
                    {
                        imrfo[] literalLengths;
                        imrfo[] distanceLengths;
                        ReadDynamicTrees(reader, out literalLengths, out distanceLengths);
                        storedRemaining = 0;
                        trees = imrfm.fdrou(literalLengths, distanceLengths);
                        isBlockFinished = false;
                        break;
                    }
                }
                position = reader.Position;
                return true;
            }

            /// <summary>
            /// Returns the number of bytes written into buffer. Zero tells Read that the block has
            /// nothing left: a stored block with no bytes remaining, or a coded block already past
            /// its end symbol.
            /// </summary>
            private int DecodeBlock(byte[] buffer, int offset, int length)
            {
                int symbol;
                int count;
                int start = offset;
                if (blockType == 6)
                {
                    if (storedRemaining > 0)
                    {
                        count = System.Math.Min(length, storedRemaining);
                        reader.ReadBytes(buffer, offset, count);
                        window.Write(buffer, offset, count);
                        storedRemaining -= count;
                        length -= count;
                        offset += count;
                    }
                }
                else if (isBlockFinished == false)
                {
                    // Finishes a back-reference left over from the previous call before decoding
                    // new symbols, so output order is kept.
                    if (pendingRepeat > 0)
                    {
                        CopyRepeat(buffer, ref offset, ref length);
                    }
                    if (length > 0)
                    {
                        do
                        {
                            symbol = DecodeSymbol(reader, trees.fbdvo);
                            // Symbol 256 ends the block without producing a byte. The next call
                            // then returns 0.
                            isBlockFinished = (symbol == 256);
                            if (isBlockFinished == true)
                            {
                                break;
                            }
                            if (symbol < 256)
                            {
                                buffer[offset++] = (byte)symbol;
                                --length;
                                window.WriteByte((byte)symbol);
                            }
                            else if (symbol <= 285)
                            {
                                // Symbols 257 to 285 are lengths and are always followed by a
                                // distance symbol from the second tree.
                                int repeatCount = DecodeLength(reader, symbol);
                                int distance = DecodeDistance(reader, trees.fbdvz);
                                // The distance must be positive, below the window size (so at most
                                // 32768 here) and no larger than the bytes produced so far.
                                // Example: after 10 bytes of output, a distance of 11 is rejected.
                                if (distance <= 0 || distance >= window.Size || distance > window.TotalWritten)
                                {
                                    throw new InvalidDataException("Invalid back-reference distance in compressed data.");
                                }
                                // Kept on the instance so CopyRepeat can resume the same reference
                                // during a later Read.
                                this.distance = distance;
                                pendingRepeat = repeatCount;
                                CopyRepeat(buffer, ref offset, ref length);
                            }
                        }
                        while (length > 0);
                    }
                }
                position = reader.Position;
                return offset - start;
            }

            /// <summary>
            /// Copies min(pendingRepeat, length) bytes and leaves the rest pending. When the
            /// distance is shorter than the run, the copied pattern is the last distance bytes
            /// repeated. Example: distance 3 over "abc" with 7 to copy: "abc", "abc", then "a",
            /// giving "abcabca". Each piece is written to the window too, so later references see
            /// it.
            /// </summary>
            private void CopyRepeat(byte[] buffer, ref int offset, ref int length)
            {
                int repeatCount = Math.Min(pendingRepeat, length);
                byte[] repeatBuffer = window.CopyBack(distance, Math.Min(repeatCount, distance));
                length -= repeatCount;
                pendingRepeat -= repeatCount;
                while (repeatCount > repeatBuffer.Length)
                {
                    Array.Copy(repeatBuffer, 0, buffer, offset, repeatBuffer.Length);
                    offset += repeatBuffer.Length;
                    repeatCount -= repeatBuffer.Length;
                    window.Write(repeatBuffer, 0, repeatBuffer.Length);
                }
                Array.Copy(repeatBuffer, 0, buffer, offset, repeatCount);
                offset += repeatCount;
                window.Write(repeatBuffer, 0, repeatCount);
            }

            /// <summary>
            /// Decodes and discards output. Returns true when all byteCount bytes were consumed,
            /// and false if the stream ended first.
            /// </summary>
            public bool Skip(int byteCount)
            {
                byte[] readBuffer = new byte[1024];
                while (byteCount > 0)
                {
                    int n = Read(readBuffer, 0, Math.Min(1024, byteCount));
                    if (n <= 0)
                    {
                        break;
                    }
                    byteCount -= n;
                }
                return byteCount <= 0;
            }

            public void SkipToEnd()
            {
                byte[] readBuffer = new byte[1024];
                while (Read(readBuffer, 0, 1024) > 0)
                {
                }
            }

            /// <summary>
            /// Walks the tree one bit at a time, taking fbdvp on a 1 and fbdwa on a 0, until a node
            /// whose fbdvo is true; its fbdvz is the symbol. A missing child means the bit pattern
            /// has no code and the data is rejected.
            /// </summary>
            private static int DecodeSymbol(BlockInflater.BitReader reader, imrfp node)
            {
                while (node != null && node.fbdvo == false)
                {
                    node = reader.ReadBits(1) > 0 ? node.fbdvp : node.fbdwa;
                }
                if (node == null)
                {
                    throw new InvalidDataException("Invalid code in compressed data.");
                }
                return node.fbdvz;
            }

            /// <summary>
            /// imrfm.fdrox maps the length symbol to a base and an extra-bit count. The extra bits
            /// are read as an unsigned value and added to the base.
            /// </summary>
            private static int DecodeLength(BlockInflater.BitReader reader, int symbol)
            {
                int baseLength;
                int extraBits;
                imrfm.fdrox(symbol, out baseLength, out extraBits);

                return (extraBits > 0) ? baseLength + reader.ReadBits(extraBits) : baseLength;
            }

            private static int DecodeDistance(BlockInflater.BitReader reader, imrfp tree)
            {
                int baseValue;
                int extraBits;
                int symbol = DecodeSymbol(reader, tree);
                // Checked against both table lengths so a symbol outside them throws instead of
                // indexing past either array.
                if (symbol < 0 || symbol >= imrfm.fbdvx.Length || symbol >= imrfm.fbdvy.Length)
                {
                    throw new InvalidDataException("Invalid distance code in compressed data.");
                }
                baseValue = imrfm.fbdvx[symbol];
                extraBits = imrfm.fbdvy[symbol];
                if (extraBits > 0)
                {
                    return baseValue + reader.ReadBits(extraBits);
                }
                return baseValue;
            }

            /// <summary>
            /// Reads the counts: literals 257 to 288 (5 bits + 257), distances 1 to 32 (5 bits + 1)
            /// and code-length codes 4 to 19 (4 bits + 4). Code-length lengths are 3 bits each,
            /// stored in the order given by imrfm.fbdvu; entries not read stay 0. All literal and
            /// distance lengths are then read as one run and split, so a repeat may cross from
            /// literal lengths into distance lengths.
            /// </summary>
            private void ReadDynamicTrees(BlockInflater.BitReader reader, out imrfo[] literalLengths, out imrfo[] distanceLengths)
            {
                int[] codeLengthLengths;
                int literalCount = reader.ReadBits(5) + 257;
                int distanceCount = reader.ReadBits(5) + 1;
                int codeLengthCount = reader.ReadBits(4) + 4;
                int[] order = imrfm.fbdvu;

                codeLengthLengths = new int[19];
                for (int i = 0; i < codeLengthCount; ++i)
                {
                    codeLengthLengths[order[i]] = reader.ReadBits(3);
                }
                imrfp lengthLengthTree = imrfm.fdrov(imrfm.fdros(codeLengthLengths));

                int[] codeLengths = ReadCodeLengths(reader, lengthLengthTree, literalCount + distanceCount);
                literalLengths = new imrfo[literalCount];
                for (int i = 0; i < literalCount; ++i)
                {
                    literalLengths[i].fbdvz = codeLengths[i];
                }
                imrfm.fdrot(literalLengths);

                distanceLengths = new imrfo[distanceCount];
                for (int i = 0; i < distanceCount; ++i)
                {
                    distanceLengths[i].fbdvz = codeLengths[i + literalCount];
                }
                imrfm.fdrot(distanceLengths);
            }

            /// <summary>
            /// Symbols 0 to 15 are lengths taken as they are. 16 repeats the previous length 3 to 6
            /// times and needs an earlier entry. 17 gives 3 to 10 zeros and 18 gives 11 to 138
            /// zeros. Zeros need no writes because the array starts zeroed. Example: at c = 5, a 17
            /// with extra bits 2 gives 5 zeros; c becomes 9, then 10 after the c++, leaving entries
            /// 5 to 9 at 0.
            /// </summary>
            private static int[] ReadCodeLengths(BlockInflater.BitReader reader, imrfp tree, int count)
            {
                int[] codeLengths = new int[count];
                int c = 0;
                int value = 0;
                while (c < count)
                {
                    value = DecodeSymbol(reader, tree);
                    if (value < 16)
                    {
                        codeLengths[c] = value;
                    }
                    else if (value == 16)
                    {
                        int repeat = 3 + reader.ReadBits(2);
                        if (c == 0 || c + repeat > count)
                        {
                            throw new InvalidDataException("Invalid code length repeat in compressed data.");
                        }
                        for (int i = 0; i < repeat; ++i)
                        {
                            codeLengths[c + i] = codeLengths[c - 1];
                        }
                        // The loop's c++ supplies the last step, so only repeat - 1 is added here.
                        c += (repeat - 1);
                    }
                    else
                    {
                        int zeros;
                        if (value == 17)
                        {
                            zeros = 3 + reader.ReadBits(3);
                            if (c + zeros > count)
                            {
                                throw new InvalidDataException("Invalid code length repeat in compressed data.");
                            }
                            c += (zeros - 1);
                        }
                        else if (value == 18)
                        {
                            zeros = 11 + reader.ReadBits(7);
                            if (c + zeros > count)
                            {
                                throw new InvalidDataException("Invalid code length repeat in compressed data.");
                            }
                            c += (zeros - 1);
                        }
                    }
                    c++;
                }
                return codeLengths;
            }

            private BlockInflater.BitReader reader;
            private imrfq trees;
            private bool isFinalBlock;
            private int storedRemaining;
            private long blockStartPosition;
            private long position;
            private bool isEndOfStream;
            private int pendingRepeat;
            private bool isBlockFinished;
            private BlockInflater.OutputWindow window = new BlockInflater.OutputWindow(32769);
            private int blockType = -1;
            private int distance = -1;
        }

        /// <summary>
        /// Reads bits least significant first from whole bytes. bitBuffer holds the loaded bytes,
        /// bitCount how many bits are loaded and bitOffset how many of them are consumed. After
        /// each read fewer than 8 unread bits remain buffered.
        /// </summary>
        private sealed class BitReader
        {
            internal BitReader(Stream stream)
            {
                this.stream = stream;
            }

            internal int ReadBits(int count)
            {
                this.Position += count;
                // Loads bytes until enough unread bits are available. Example: with 8 loaded and 6
                // consumed, reading 5 needs 3 more bits, so one byte is loaded.
                for (int k = count - (this.bitCount - this.bitOffset); k > 0; k -= 8)
                {
                    // At end of input ReadByte returns -1, and the checked cast to uint throws
                    // OverflowException, so truncated data fails here.
                    this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
                    this.bitCount += 8;
                }
                // Masks to count bits; count 16 gives 0xFFFF.
                int result = (int)(this.bitBuffer >> this.bitOffset) & ((1 << count) - 1);
                this.bitOffset += count;
                if (this.bitCount == this.bitOffset)
                {
                    this.bitCount = (this.bitOffset = 0);
                    this.bitBuffer = 0u;
                    return result;
                }
                // Drops consumed bits once a whole byte has been used, so bitCount stays well
                // within 32 bits. Example: offset 11 of 16 shifts out 11 bits, leaving 5 unread at
                // offset 0.
                if (this.bitOffset >= 8)
                {
                    this.bitBuffer >>= this.bitOffset;
                    this.bitCount -= this.bitOffset;
                    this.bitOffset = 0;
                }
                return result;
            }

            /// <summary>
            /// Moves Position past the rest of the current byte and empties the buffer, so the next
            /// read starts at a byte boundary.
            /// </summary>
            internal void AlignToByte()
            {
                if (this.bitCount != this.bitOffset)
                {
                    this.Position += (long)(this.bitCount - this.bitOffset);
                }
                this.bitCount = (this.bitOffset = 0);
                this.bitBuffer = 0u;
            }

            internal void ReadBytes(byte[] buffer, int offset, int count)
            {
                // The stream may return fewer than count bytes at a time, so the whole count is
                // read; input that ends first throws.
                this.stream.ReadExactly(buffer, offset, count);
                // Reads straight from the stream, bypassing bitBuffer, so any bits still buffered
                // would be skipped; callers align first.
                this.Position += (long)(count << 3);
            }

            private uint bitBuffer;
            private int bitOffset;
            private int bitCount;
            private Stream stream;
            internal long Position;
        }

        /// <summary>
        /// A circular buffer of the last Size output bytes. position is the next write index, and
        /// TotalWritten counts every byte ever written, which bounds how far back a reference may
        /// reach.
        /// </summary>
        private sealed class OutputWindow
        {
            internal OutputWindow(int size)
            {
                this.Size = size;
                this.buffer = new byte[size];
            }

            internal void WriteByte(byte value)
            {
                this.buffer[this.position++] = value;
                if (this.position >= this.Size)
                {
                    this.position = 0;
                }
                this.TotalWritten += 1L;
            }

            /// <summary>
            /// A write of at least Size bytes keeps only its last Size bytes, stored from index 0.
            /// Wrap example: Size 10, position 8, count 5 puts 2 bytes at 8 to 9 and 3 at 0 to 2,
            /// leaving position 3.
            /// </summary>
            internal void Write(byte[] source, int offset, int count)
            {
                this.TotalWritten += (long)count;
                if (count >= this.Size)
                {
                    Array.Copy(source, offset + count - this.Size, this.buffer, 0, this.Size);
                    this.position = 0;
                    return;
                }
                if (this.position + count > this.Size)
                {
                    int firstPart = this.Size - this.position;
                    int secondPart = this.position + count - this.Size;
                    Array.Copy(source, offset + firstPart, this.buffer, 0, secondPart);
                    Array.Copy(source, offset, this.buffer, this.position, firstPart);
                    this.position = secondPart;
                    return;
                }
                Array.Copy(source, offset, this.buffer, this.position, count);
                this.position += count;
                if (this.position == this.Size)
                {
                    this.position = 0;
                }
            }

            /// <summary>
            /// Returns count bytes starting distance bytes behind the write position. Callers keep
            /// count no larger than distance, so the copy never runs past the write position. Wrap
            /// example: Size 10, position 2, distance 5, count 4 takes indexes 7 to 9 and then 0.
            /// </summary>
            internal byte[] CopyBack(int distance, int count)
            {
                byte[] array = new byte[count];
                if (this.position >= distance)
                {
                    Array.Copy(this.buffer, this.position - distance, array, 0, count);
                }
                else
                {
                    // The start lies before index 0 and wraps to the end of the buffer. tailLength is
                    // how many bytes come from the tail before the copy continues at index 0.
                    int tailLength = distance - this.position;
                    if (tailLength < count)
                    {
                        Array.Copy(this.buffer, 0, array, tailLength, count - tailLength);
                        Array.Copy(this.buffer, this.Size - tailLength, array, 0, tailLength);
                    }
                    else
                    {
                        Array.Copy(this.buffer, this.Size - tailLength, array, 0, count);
                    }
                }
                return array;
            }

            private byte[] buffer;
            private int position;
            internal int Size;
            internal long TotalWritten;
        }
    }
}
