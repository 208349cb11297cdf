/*
 * Checks NlsEncoding against a small in-memory table from Table, decoding the sample Bytes to Text
 * in one call and through a decoder fed piece by piece. Table can also take a bad signature or
 * character size, and ProgramTests reuses Table, Bytes and Text.
 */
using System;
using System.IO;
using System.Text;
using NLS950;
using Xunit;

namespace NLS950.Tests
{
    public class NlsEncodingTests
    {
        /// <summary>
        /// A small table in the layout that the NlsEncoding constructor reads: bytes below 0x80
        /// map to themselves, the others to 0x0400 + byte, and the lead bytes 0xA4 and 0xA5 with
        /// any trail byte to 0x4E00 + (lead - 0xA4) * 256 + trail.
        /// </summary>
        internal static byte[] Table(ushort signature = 0x0D, ushort maxCharSize = 2)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // Seven 16-bit header words; the tests vary only the signature and the maximum
                // character size.
                foreach (var word in new ushort[] { signature, 950, maxCharSize, '?', '*', '?', '*' })
                {
                    writer.Write(word);
                }
                writer.Write(new byte[] { 0xA4, 0xA5 });
                // The rest of the lead-byte area, then the word before the single-byte table.
                writer.Write(new byte[10 + 2]);
                for (var i = 0; i < 256; i++)
                {
                    writer.Write((ushort)(i < 0x80 ? i : 0x0400 + i));
                }
                // Padding before the double-byte table, whose 512 words hold the 256 trail bytes
                // of lead 0xA4, then those of 0xA5.
                writer.Write(new byte[4 + 512]);
                for (var i = 0; i < 2 * 256; i++)
                {
                    writer.Write((ushort)(0x4E00 + i));
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Traced through Table: 0x41 is 'A', 0xA4 0x40 gives 0x4E00 + 0x40 = U+4E40, 0xA5 0x01
        /// gives 0x4E00 + 256 + 1 = U+4F01, and 0x62 is 'b'.
        /// </summary>
        internal static readonly byte[] Bytes = { 0x41, 0xA4, 0x40, 0xA5, 0x01, 0x62 };
        internal const string Text = "A\u4E40\u4F01b";

        [Fact]
        public void DecodesDoubleByteAndSingleByteTables()
        {
            Assert.Equal(Text, new NlsEncoding(new MemoryStream(Table())).GetString(Bytes));
            // With a maximum character size of 1 each byte is read alone, so 0xA4 becomes 0x0400 +
            // 0xA4 = U+04A4.
            Assert.Equal("A\u04A4@\u04A5\u0001b", new NlsEncoding(new MemoryStream(Table(maxCharSize: 1))).GetString(Bytes));
        }

        [Fact]
        public void LoneLeadByteAtEndGivesFallbackCharOrThrows()
        {
            var encoding = new NlsEncoding(new MemoryStream(Table()));
            Assert.Equal("A?", encoding.GetString(new byte[] { 0x41, 0xA4 }));

            // The clone's fallback can be changed without touching encoding.
            var strict = (Encoding)encoding.Clone();
            strict.DecoderFallback = DecoderFallback.ExceptionFallback;
            Assert.Throws<DecoderFallbackException>(() => strict.GetString(new byte[] { 0x41, 0xA4 }));
        }

        [Fact]
        public void RejectsBadSignatureAndWideCodePage()
        {
            Assert.Throws<FormatException>(() => new NlsEncoding(new MemoryStream(Table(signature: 0x0C))));
            Assert.Throws<NotSupportedException>(() => new NlsEncoding(new MemoryStream(Table(maxCharSize: 3))));
        }

        [Fact]
        public void DecoderJoinsCharacterSplitAcrossCallsAndSkipsEmptyCall()
        {
            var decoder = new NlsEncoding(new MemoryStream(Table())).GetDecoder();
            var chars = new char[4];
            // Only 'A' is written; the decoder holds 0xA4 until its trail byte arrives.
            Assert.Equal(1, decoder.GetChars(new byte[] { 0x41, 0xA4 }, 0, 2, chars, 0));
            // An empty call must keep the held lead byte.
            Assert.Equal(0, decoder.GetChars(new byte[0], 0, 0, chars, 1));
            // 0x40 completes 0xA4 0x40 as U+4E40 at index 1.
            Assert.Equal(1, decoder.GetChars(new byte[] { 0x40 }, 0, 1, chars, 1));
            Assert.Equal("A\u4E40", new string(chars, 0, 2));
        }
    }
}
