/*
 * Tests GAdtScriptReader: positions in bytes, counts in characters and lines, the percent read,
 * the encoding taken from a byte order mark, large files, and going back with Seek. It also checks
 * a round trip through GAdtRC4Stream. stream_position is where the character just read starts, and
 * stream_position_peek is where the next one starts.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Telvovio.Support.AdtScriptSourceManager.Tests.TestFiles;

namespace Telvovio.Support.AdtScriptSourceManager.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void ReadsFileWithLinesAndBytePositions()
        {
            string v_path = Path.Combine(TempDir(), "a.adt");
            // With the UTF-8 mark, a, b, \r and \n take one byte each and č takes two, 9 bytes in
            // all; the first character starts at byte 3.
            File.WriteAllText(v_path, "ab\r\nč", new UTF8Encoding(true));
            using GAdtScriptReader v_reader = new GAdtScriptReader(v_path);
            // Once set, command_text_orig receives the text the reader reads.
            v_reader.command_text_orig = new StringBuilder();
            Assert.Equal(VSCRIPTREADERTYPE.MemoryStream, v_reader.scriptreadertype);
            Assert.Equal(3, v_reader.stream_position_peek);
            Assert.Equal('a', v_reader.Read());
            // percent_position is "44" as the next character starts at byte 4 of 9.
            Assert.Equal((3, 4, 1, 0, 1, "44"), (v_reader.stream_position, v_reader.stream_position_peek, v_reader.akt_char_num, v_reader.akt_line_num, v_reader.akt_line_char_num, v_reader.percent_position));
            Assert.Equal('b', v_reader.Read());
            Assert.Equal('\r', v_reader.Read());
            // Reading \r also passes the \n: stream_position is now at the \n (byte 6), four
            // characters are counted, and the line number is still 0.
            Assert.Equal((6, 7, 4, 0), (v_reader.stream_position, v_reader.stream_position_peek, v_reader.akt_char_num, v_reader.akt_line_num));
            Assert.False(v_reader.EndOfStream);
            Assert.Equal('č', v_reader.Read());
            // The line number becomes 1 with the character after the break; č ends at byte 9, so
            // 100 percent.
            Assert.Equal((7, 9, 5, 1, 0, "100"), (v_reader.stream_position, v_reader.stream_position_peek, v_reader.akt_char_num, v_reader.akt_line_num, v_reader.akt_line_char_num, v_reader.percent_position));
            Assert.True(v_reader.EndOfStream);
            Assert.Null(v_reader.Peek());
            Assert.Equal("ab\r\nč", v_reader.command_text_orig.ToString());
            Assert.Equal(Encoding.UTF8.WebName, v_reader.encoding.WebName);
        }

        [Fact]
        public void MemoryStreamIsDecodedByItsByteOrderMark()
        {
            // UTF-16 big-endian has a 2-byte mark, then 2 bytes per character, so "xý" ends at
            // byte 6.
            byte[] v_bytes = Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes("xý")).ToArray();
            using GAdtScriptReader v_reader = new GAdtScriptReader(new MemoryStream(v_bytes));
            Assert.Equal(2, v_reader.stream_position_peek);
            Assert.Equal("xý", ReadAll(v_reader));
            Assert.Equal(6, v_reader.stream_position_peek);
        }

        [Fact]
        public void FileOfTenMegabytesIsReadFromTheFile()
        {
            string v_path = Path.Combine(TempDir(), "big.adt");
            // File.WriteAllText adds no mark here, so "hi" sits at bytes 0 and 1.
            File.WriteAllText(v_path, "hi" + new string(' ', 10000000));
            using GAdtScriptReader v_reader = new GAdtScriptReader(v_path);
            v_reader.command_text_orig = new StringBuilder();
            Assert.Equal(VSCRIPTREADERTYPE.File, v_reader.scriptreadertype);
            Assert.Equal('h', v_reader.Read());
            Assert.Equal('i', v_reader.Read());
            Assert.Equal(2, v_reader.stream_position_peek);
        }

        [Fact]
        public void MissingFileIsRefused()
        {
            Fails(21370087, () => new GAdtScriptReader(Path.Combine(TempDir(), "none.adt")));
        }

        [Fact]
        public void SeekAfterTheEndGoesOnFromThePosition()
        {
            using GAdtScriptReader v_reader = new GAdtScriptReader(new MemoryStream(Encoding.ASCII.GetBytes("ab\r\ncd\r\nx")));
            v_reader.command_text_orig = new StringBuilder();
            v_reader.Read();
            v_reader.Read();
            v_reader.Read();
            // After a, b and \r\n, the next character, c, starts at byte 4.
            long v_position_c = v_reader.stream_position_peek;
            Assert.Equal('c', v_reader.Read());
            ReadAll(v_reader);
            Assert.True(v_reader.EndOfStream);

            v_reader.Seek(v_position_c, v_position_c);
            v_reader.Set_akt_char_num(4);
            v_reader.Set_akt_line_num(1);
            v_reader.Set_akt_line_char_num(0);
            Assert.False(v_reader.EndOfStream);
            Assert.Equal('c', v_reader.Peek());
            Assert.Equal('c', v_reader.Read());
            Assert.Equal((4, 5, 5, 1), (v_reader.stream_position, v_reader.stream_position_peek, v_reader.akt_char_num, v_reader.akt_line_num));
            Assert.Equal("d\r\nx", ReadAll(v_reader));
            Assert.Equal((9, 2), (v_reader.akt_char_num, v_reader.akt_line_num));
            Assert.True(v_reader.EndOfStream);
        }

        [Fact]
        public void Rc4StreamReadsBackWhatWasWrittenWithTheSameKey()
        {
            byte[] v_key = { 7, 1, 250 };
            byte[] v_plain = Encoding.ASCII.GetBytes("script text");
            MemoryStream v_store = new MemoryStream();
            new GAdtRC4Stream(v_store, v_key).Write(v_plain, 0, v_plain.Length);
            Assert.NotEqual(v_plain, v_store.ToArray());

            // Writing left the store at its end, so it is rewound before a second stream with the
            // same key reads it.
            v_store.Position = 0;
            GAdtRC4Stream v_reader = new GAdtRC4Stream(v_store, v_key);
            byte[] v_read = new byte[v_plain.Length];
            Assert.Equal(v_plain.Length, v_reader.Read(v_read, 0, v_read.Length));
            Assert.Equal(v_plain, v_read);
            // Decryption still comes out right after seeking to 7, giving "text" of "script text".
            v_reader.Seek(7, SeekOrigin.Begin);
            Assert.Equal(4, v_reader.Read(v_read, 0, 4));
            Assert.Equal("text", Encoding.ASCII.GetString(v_read, 0, 4));
        }
    }
}
