using System;
using System.IO;
using System.Text;

namespace Telvovio.General
{
    public static class GFileUtils
    {
        /// <summary>
        /// Recognises the byte order mark and leaves the stream just past it (at the start where there is none); without one the text is UTF-8.
        /// </summary>
        public static Encoding DetectEncoding(Stream a_stream, bool a_from_begin)
        {
            if (a_from_begin)
                a_stream.Position = 0;
            long v_start = a_stream.Position;
            byte[] v_bom = new byte[4];
            int v_count = a_stream.Read(v_bom, 0, v_bom.Length);
            // UTF-32 LE before UTF-16 LE: its mark begins with the same two bytes
            foreach (Encoding v_encoding in new Encoding[] { Encoding.UTF32, new UTF32Encoding(true, true), Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] v_preamble = v_encoding.GetPreamble();
                if (v_count >= v_preamble.Length && v_bom.AsSpan(0, v_preamble.Length).SequenceEqual(v_preamble))
                {
                    a_stream.Position = v_start + v_preamble.Length;
                    return v_encoding;
                }
            }
            a_stream.Position = v_start;
            return Encoding.UTF8;
        }

        public static bool IsValidPathCharacters(string a_path)
        {
            return a_path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
    }
}
