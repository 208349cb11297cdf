/*
 * Decodes multi-byte text into UTF-16 using lookup tables read from an NLS code-page file. The
 * constructor parses the header and the lead-byte ranges. It then loads a 256-entry single-byte
 * table and one table per lead range. GetChars on the encoding decodes one whole buffer and turns
 * a lead byte at its very end into UnicodeFallbackChar. NlsDecoder instead holds such a lead byte
 * until its next call, so sequences split across buffers still decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace NLS950
{
    public class NlsEncoding : Encoding
    {
        /// <summary>
        /// Inclusive range of lead bytes; Start is also the key of the range's table in
        /// ByteToUnicodeMap.
        /// </summary>
        public struct Range
        {
            public readonly byte Start;
            public readonly byte End;

            public Range(byte start, byte end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Read from the header: 1 sends every byte through the single-byte table, 2 enables
        /// lead-byte pairs, and a value above 2 makes the constructor throw.
        /// </summary>
        public readonly ushort MaxCharSize;
        /// <summary>
        /// Char the encoding's GetChars emits for a lead byte with no trail byte after it, when the
        /// decoder fallback is not the exception fallback.
        /// </summary>
        public readonly char UnicodeFallbackChar;

        public readonly char ByteFallbackChar;
        public readonly char UnicodeFallbackChar2;

        public readonly char ByteFallbackChar2;
        /// <summary>
        /// Lead-byte ranges from the header, in file order; when MaxCharSize is 2 and the header
        /// lists none, one range covering 0 to 255 is used.
        /// </summary>
        public readonly Range[] LeadBytes;

        /// <summary>
        /// The single-byte table is stored under key 0, and each lead range's table under that
        /// range's Start, holding 256 chars per lead byte at index (lead - Start) * 256 + trail.
        /// </summary>
        public readonly Dictionary<byte, char[]> ByteToUnicodeMap;

        /// <summary>
        /// Stateful decoder: a lead byte ending one buffer is held and paired with the first byte
        /// of the next, so its state belongs to a single byte stream.
        /// </summary>
        public class NlsDecoder : Decoder
        {
            public NlsEncoding Encoding { get; private set; }
            /// <summary>
            /// True when the previous buffer ended on a lead byte. That byte is kept in unknownByte
            /// and its range's Start in leadRangeStart.
            /// </summary>
            private bool hasUnknownByte = false;
            private byte leadRangeStart = 0;
            private byte unknownByte = 0;

            public NlsDecoder(NlsEncoding encoding)
            {
                this.Encoding = encoding;
            }

            /// <summary>
            /// Counts by running GetChars into a scratch buffer and then restoring the
            /// held-lead-byte fields, so counting does not change what the next GetChars call sees.
            /// </summary>
            public override int GetCharCount(byte[] bytes, int index, int count)
            {
                var save_hasUnknownByte = hasUnknownByte;
                var save_leadRangeStart = leadRangeStart;
                var save_unknownByte = unknownByte;
                var result = GetChars(bytes, index, count, new char[count], 0);
                hasUnknownByte = save_hasUnknownByte;
                leadRangeStart = save_leadRangeStart;
                unknownByte = save_unknownByte;
                return result;
            }

            public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
            {
                int i;
                byte b;
                if (Encoding.MaxCharSize == 1)
                {
                    for (i = byteIndex; i < byteIndex + byteCount; i++)
                    {
                        b = bytes[i];
                        chars[charIndex++] = Encoding.ByteToUnicodeMap[0][b];
                    }

                    return byteCount;
                }

                var start = charIndex;
                // This joins the lead byte left over from the previous call with the first byte of
                // this buffer. A call with no bytes keeps the lead byte and adds no char.
                if (hasUnknownByte && byteCount > 0)
                {
                    byte b2 = bytes[byteIndex];
                    // Example: with range Start 0x81, a held lead 0x82 and a first byte 0x40 give
                    // index (0x82 - 0x81) * 256 + 0x40 = 320 in the 0x81 table.
                    chars[charIndex++] = Encoding.ByteToUnicodeMap[leadRangeStart][(unknownByte - leadRangeStart) * 256 + b2];
                    byteIndex++;
                    byteCount--;

                    hasUnknownByte = false;
                }

                for (int bi = byteIndex; bi < byteIndex + byteCount; bi++)
                {
                    var b1 = bytes[bi];

                    bool found = false;
                    foreach (var lb in Encoding.LeadBytes)
                    {
                        if (lb.Start <= b1 && b1 <= lb.End)
                        {
                            // Steps past the trail byte so the outer loop does not decode it again
                            // as a byte of its own.
                            bi++;

                            // if next byte is present
                            if (bi < byteIndex + byteCount)
                            {
                                var b2 = bytes[bi];
                                chars[charIndex++] = Encoding.ByteToUnicodeMap[lb.Start][(b1 - lb.Start) * 256 + b2];
                            }
                            else
                            {
                                // Under the exception fallback a lead byte ending the buffer
                                // throws; under any other fallback it is held for the next call
                                // instead of producing a char.
                                if (Encoding.DecoderFallback == System.Text.DecoderFallback.ExceptionFallback)
                                    throw new DecoderFallbackException();
                                else
                                {
                                    hasUnknownByte = true;
                                    leadRangeStart = lb.Start;
                                    unknownByte = b1;
                                }
                            }

                            found = true;
                        }
                    }

                    if (!found)
                    {
                        // range is not a lead byte.
                        chars[charIndex++] = Encoding.ByteToUnicodeMap[0][b1];
                    }
                }

                return charIndex - start;
            }
        }

        public override Decoder GetDecoder()
        {
            return new NlsDecoder(this);
        }

        public override int CodePage
        {
            get;
        }

        public NlsEncoding(string path) : this(File.OpenRead(path), false) { }

        public NlsEncoding(Stream stream, bool leaveOpen = false)
        {

            // Header: a 16-bit signature that must be 0x0D, then code page, MaxCharSize and four
            // 16-bit chars, read little-endian by BinaryReader, then up to six lead-byte pairs.
            using (var binaryReader = new BinaryReader(stream, Encoding.Default, leaveOpen))
            {
                // Header
                var signature = binaryReader.ReadUInt16();
                if (signature != 0x0D)
                {
                    throw new FormatException();
                }

                CodePage = binaryReader.ReadUInt16();

                MaxCharSize = binaryReader.ReadUInt16();
                if (MaxCharSize > 2)
                {
                    throw new NotSupportedException();
                }

                UnicodeFallbackChar = (char)binaryReader.ReadUInt16();
                ByteFallbackChar = (char)binaryReader.ReadUInt16();
                UnicodeFallbackChar2 = (char)binaryReader.ReadUInt16();
                ByteFallbackChar2 = (char)binaryReader.ReadUInt16();

                var leadByteList = new List<Range>();
                // A 0,0 pair ends the list early; any pair slots left unread are passed over by
                // the absolute seek below.
                for (int i = 0; i < 6; i++)
                {
                    byte c1 = binaryReader.ReadByte();
                    byte c2 = binaryReader.ReadByte();
                    if (c1 == 0 && c2 == 0)
                        break;

                    leadByteList.Add(new Range(c1, c2));
                }

                LeadBytes = leadByteList.ToArray();
                if (MaxCharSize == 2 && LeadBytes.Length == 0)
                {
                    // assume all bytes are lead bytes
                    LeadBytes = new Range[] { new Range(0, 255) };
                }

                // Seeks to offset 26, past the 14 bytes of header fields and all 12 bytes of pair
                // slots however many pairs were read; this needs a seekable stream.
                stream.Position = 0x05 * 2 + 0x04 * 2 + 6 + 2;

                ByteToUnicodeMap = new Dictionary<byte, char[]>(LeadBytes.Length + 1);

                {
                    stream.Position += 2;

                    // Non-MBCS table (chars are typically 1 byte)
                    var singleByteTable = new char[0xFF + 1];
                    for (int i = 0; i < singleByteTable.Length; i++)
                    {
                        singleByteTable[i] = (char)binaryReader.ReadUInt16();
                    }
                    ByteToUnicodeMap[0] = singleByteTable;

                    // Skips four bytes and two 256-byte blocks, so the next read starts the
                    // lead-byte tables.
                    stream.Position += 2 + 2;
                    stream.Position += 256;
                    stream.Position += 256;

                    foreach (var lb in LeadBytes)
                    {
                        // One 256-char row per lead byte: a range 0x81 to 0xFE has 126 lead bytes,
                        // so 126 * 256 = 32256 chars, each read as a 16-bit value.
                        char[] arr = new char[(lb.End - lb.Start + 1) * 0x100];
                        for (int i = 0; i < arr.Length; i++)
                        {
                            arr[i] = (char)binaryReader.ReadUInt16();
                        }
                        this.ByteToUnicodeMap[lb.Start] = arr;
                    }
                }
            }
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            throw new NotImplementedException();
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A scratch buffer of count chars is enough because GetChars writes at most one char per
        /// byte it consumes.
        /// </summary>
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return this.GetChars(bytes, index, count, new char[count], 0);
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            int i;
            byte b;
            if (MaxCharSize == 1)
            {
                for (i = byteIndex; i < byteIndex + byteCount; i++)
                {
                    b = bytes[i];
                    chars[charIndex++] = ByteToUnicodeMap[0][b];
                }

                return byteCount;
            }

            var start = charIndex;
            // Same walk as NlsDecoder.GetChars without carried state: a byte in a lead range takes
            // the next byte as its trail, any other byte maps through the single-byte table.
            for (int bi = byteIndex; bi < byteIndex + byteCount; bi++)
            {
                var b1 = bytes[bi];

                bool found = false;
                foreach (var lb in this.LeadBytes)
                {
                    if (lb.Start <= b1 && b1 <= lb.End)
                    {
                        bi++;

                        // if next byte is present
                        if (bi < byteIndex + byteCount)
                        {
                            var b2 = bytes[bi];
                            chars[charIndex++] = ByteToUnicodeMap[lb.Start][(b1 - lb.Start) * 256 + b2];
                        }
                        else
                        {
                            // The encoding keeps no state between calls, so a lead byte ending the
                            // buffer cannot wait for its trail and becomes UnicodeFallbackChar
                            // unless the exception fallback is set.
                            if (DecoderFallback == System.Text.DecoderFallback.ExceptionFallback)
                                throw new DecoderFallbackException();
                            else
                                chars[charIndex++] = this.UnicodeFallbackChar;
                        }

                        found = true;
                    }
                }

                if (!found)
                {
                    // range is not a lead byte.
                    chars[charIndex++] = ByteToUnicodeMap[0][b1];
                }
            }

            return charIndex - start;
        }

        public override int GetMaxByteCount(int charCount)
        {
            return charCount * 2;
        }

        /// <summary>
        /// Each char consumes at least one byte, so chars never outnumber bytes.
        /// </summary>
        public override int GetMaxCharCount(int byteCount)
        {
            return byteCount;
        }
    }
}
