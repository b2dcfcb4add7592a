/*
 * Reads script text one character at a time from a file or byte buffer, tracking line and column
 * counters and the byte offset of each character, so a caller can record a position and later
 * return to it with Seek. Each constructor opens a StreamReader with byte-order-mark detection and
 * peeks once so CurrentEncoding is settled before bytes are counted. Read appends every consumed
 * character, including the LF of a CR LF pair, to command_text_orig, which must be assigned before
 * the first Read. Seek restores only byte offsets; the Set_ methods restore counters and the
 * previous character.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptSourceManager
{
  public class GAdtScriptReader : IGAdtScriptReader, IDisposable

  {
        private VSCRIPTREADERTYPE _scriptreadertype;
        private Stream _script;
        private Encoding _encoding;
        private StreamReader _script_reader;
        private byte[] _script_buffer;
        private string _script_name = "";
        /// <summary>
        /// _akt_znak is the last character returned by Read and _last_char the one before it; a
        /// '\r' in _last_char makes the next Read start a new line.
        /// </summary>
        private char? _akt_znak;
        private char? _last_char;
        /// <summary>
        /// což je dle MSVS na jeden méně, nebo je to index aktuálně načteného znaku
        /// </summary>
        private int _akt_line_num;
        private int _akt_line_char_num;
        private int _akt_char_num;
        /// <summary>
        /// Pozice v bajtech, pokud byl poslední znak obsažen v proudu souboru, jinak -1 
        /// </summary>
        private long _stream_position = -1;
        /// <summary>
        /// Konečná pozice v bajtech čteného proudu souboru
        /// </summary>
        private long _stream_end_position = -1;
        /// <summary>
        /// Poslední znak není součástí souboru
        /// </summary>
        private long _stream_position_peek;
        /// <summary>
        /// Set by Read and Peek once the StreamReader has nothing left, and recomputed by Seek.
        /// </summary>
        private bool _EndOfStream;
        private StringBuilder _command_text_orig;
        public int akt_char_num
        {
            get
            {
                return this._akt_char_num;
            }
        }
        public int akt_line_num
        {
            get
            {
                return this._akt_line_num;
            }
        }
        public int akt_line_char_num
        {
            get
            {
                return this._akt_line_char_num;
            }

        }
        public long stream_position
        {
            get
            {
                return this._stream_position;
            }

        }
        public long stream_position_peek
        {
            get
            {
                return this._stream_position_peek;
            }
        }
        public long stream_end_position
        {
            get
            {
                return this._stream_end_position;
            }
        }
        public string percent_position
        {
            get
            {
                string v_percent = "";

                // Gives an integer percentage of bytes consumed, e.g. peek offset 2500 of 10000
                // gives "25"; for an empty stream it returns an empty string instead of dividing
                // by zero.
                if (this._stream_end_position > 0 && this._stream_position_peek >= 0)
                {
                    v_percent = ((this._stream_position_peek * 100) / this._stream_end_position).ToString();
                }

                return v_percent;
            }
        }

        public bool EndOfStream
        {
            get
            {
                return this._EndOfStream;
            }
        }

        public StringBuilder command_text_orig
        {
            get
            {
                return this._command_text_orig;
            }
            set
            {
                this._command_text_orig = value;
            }
        }

      public string script_name
      {
            get
            {
                return this._script_name;
            }
            set
            {
                this._script_name = value;
            }
      }
    /// <summary>
    /// využívá se hlavně stream readerem pro ADT_write.GetCommandLine(akt_line+," " + GdtFileScriptText); 
    /// </summary>
    public Encoding encoding
    {
        get
        {
            return _encoding;
        }
        set
        {
            _encoding = value;
        }
    }
    public VSCRIPTREADERTYPE scriptreadertype
        {
            get
            {
                return this._scriptreadertype;
            }
        }
        public GAdtScriptReader(MemoryStream a_mem_stream, Encoding a_encoding)
        {
            this._scriptreadertype = VSCRIPTREADERTYPE.MemoryStream;
            this._script = a_mem_stream;
            this._encoding = a_encoding;
            // This overload counts byte offsets from 0 regardless of the stream's current
            // position.
            this._stream_position_peek = 0;
            this._stream_end_position = a_mem_stream.Length;
            this._script_reader= new StreamReader(this._script, this._encoding,true);
            // The Peek makes the reader decode its first buffer, so any byte order mark has been
            // detected and CurrentEncoding on the next line reflects it.
            this._script_reader.Peek();//vynucení číst bufferu
            this._encoding = this._script_reader.CurrentEncoding;
        }
        public GAdtScriptReader(MemoryStream a_mem_stream)
        {
            this._scriptreadertype = VSCRIPTREADERTYPE.MemoryStream;
            this._script = a_mem_stream;
            this._encoding = GFileUtils.DetectEncoding(a_mem_stream,true);
            // Byte offsets start wherever the stream stands after encoding detection.
            this._stream_position_peek = this._script.Position;
            this._stream_end_position = a_mem_stream.Length;
            this._script_reader = new StreamReader(this._script, this._encoding, true);
            this._script_reader.Peek();//vynucení číst bufferu
            this._encoding = this._script_reader.CurrentEncoding;
        }

        public GAdtScriptReader(string a_file_name)
        {
            if (!File.Exists(a_file_name))
                throw new GAdtException(21370087, 21300189, null, new string[] { a_file_name });
            FileInfo v_info = new FileInfo(a_file_name);
            // Files of 10,000,000 bytes or more are read through an open FileStream that Dispose
            // closes; smaller ones are loaded whole into a byte array and wrapped in a read-only
            // MemoryStream, so the file is closed at once.
            if (10000000 <= v_info.Length)//omezuji zobrazení do 10Mb, kvůli rychlosti editoru
            {
                this._scriptreadertype = VSCRIPTREADERTYPE.File;
                this._script_name = a_file_name;
                // FileShare.Read lets other readers open the file while this reader holds it.
                FileStream v_file_stream = new FileStream(a_file_name, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
                this._script = v_file_stream;
                this._encoding = GFileUtils.DetectEncoding(v_file_stream,true);
                this._stream_position_peek = this._script.Position; 
                this._stream_end_position = v_file_stream.Length;
                this._script_reader = new StreamReader(this._script, this._encoding, true);
                this._script_reader.Peek();//vynucení číst bufferu
                this._encoding = this._script_reader.CurrentEncoding;
            }
            else
            {
                try
                {
                    FileStream v_file_stream = new FileStream(a_file_name, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    BinaryReader v_binary_reader = new BinaryReader(v_file_stream);
                    // The int cast holds because this branch only sees files under 10,000,000
                    // bytes.
                    this._script_buffer = v_binary_reader.ReadBytes((int)v_file_stream.Length);
                    v_binary_reader.Close();
                    v_file_stream.Close();
                }
                catch (Exception e)
                {
                    // Any open or read failure is rethrown as an invalid-script error carrying the
                    // file name and the original message.
                    throw new GAdtInvalidScriptException(21370088, 21300190, null, new string[] { a_file_name, e.Message });
                }
                this._scriptreadertype = VSCRIPTREADERTYPE.MemoryStream;
                this._script_name = a_file_name;
                MemoryStream v_stream = new MemoryStream(this._script_buffer, false);
                this._script = v_stream;
                this._encoding = GFileUtils.DetectEncoding(v_stream,true);
                this._stream_position_peek = this._script.Position;
                this._stream_end_position = v_stream.Length;
                this._script_reader = new StreamReader(this._script, this._encoding, true);
                this._script_reader.Peek();//vynucení číst bufferu
                this._encoding = this._script_reader.CurrentEncoding;              
            }
        }
    public void Dispose()
        {
            // The underlying stream is disposed by its concrete type, as recorded in
            // scriptreadertype.
            this._script_reader.Close();
            this._script_reader.Dispose();
            if (this._scriptreadertype == VSCRIPTREADERTYPE.File)
            {
                ((FileStream)this._script).Dispose();
            }
            else if (this._scriptreadertype == VSCRIPTREADERTYPE.MemoryStream)
            {
                ((MemoryStream)this._script).Dispose();
            }

        }
        public char Read()
        {
            // Reading past the end is an error; callers check EndOfStream or Peek first.
            if (this._script_reader.Peek() == -1)
                throw new EndOfStreamException("Interní chyba aplikace. Pokus o čtení znaku za koncem scriptu.");

            this._last_char = this._akt_znak;
            // _stream_position becomes the byte offset where this character starts, and the peek
            // offset moves past its encoded bytes, e.g. 2 bytes for 'č' in UTF-8.
            this._stream_position = this._stream_position_peek;
            int v_int_znak = this._script_reader.Read();
            if (v_int_znak == -1)
                throw new EndOfStreamException("Interní chyba aplikace. Pokus o čtení znaku za koncem scriptu.");
            char v_znak = (char)v_int_znak;
            this._stream_position_peek += this._encoding.GetByteCount(new char[] { v_znak });
            // A non-breaking space (code 160) is returned and recorded as a plain space, after its
            // original byte count has been added.
            if (v_znak == 160)//&nbsp;
                v_znak = ' ';
            this._command_text_orig.Append(v_znak);
            this._akt_znak = v_znak;
            this._akt_char_num++;
            if (this._script_reader.Peek() == -1)
            {
                this._EndOfStream = true;
            }
            else if (v_znak == '\r')
            {
                // A CR LF pair is consumed in one call: the LF is appended to command_text_orig
                // and counted in akt_char_num but not returned, and stream_position then points at
                // the LF.
                if (this.Peek() == '\n' && !this._EndOfStream)
                {
                    this._stream_position = this._stream_position_peek;
                    int v_int_lf = this._script_reader.Read();
                    if (v_int_lf == -1)
                        throw new EndOfStreamException("Interní chyba aplikace. Pokus o čtení znaku za koncem scriptu.");
                    char v_lf = (char)v_int_lf;
                    this._stream_position_peek += this._encoding.GetByteCount(new char[] { v_lf });
                    this._command_text_orig.Append(v_lf);
                    this._akt_char_num++;
                    if (this._script_reader.Peek() == -1)
                    {
                        this._EndOfStream = true;
                    }
                }
            }
            else
            {
                // Only characters other than '\r' advance the column; a lone '\n' counts as an
                // ordinary character here.
                this._akt_line_char_num++;
            }
            //\r\n nezvedá index 
            if (this._last_char.HasValue )
            {
              if (this._last_char == '\r')
              {
                this._akt_line_num++;
                this._akt_line_char_num = 0;
              }
            }
            return v_znak;
        }
        public char? Peek()
        {
            char? v_return;
            // End is latched: once set, Peek returns null without asking the reader again until
            // Seek recomputes it.
            if (this._EndOfStream)
            {
                v_return = null;
            }
            else
            {
                int v_int = this._script_reader.Peek();
                if(v_int == -1)
                {
                    this._EndOfStream = true;
                    v_return = null;
                }
                else
                {
                    v_return = (char)v_int;
                    // Mapped as in Read, so a caller's look-ahead matches what Read will return.
                    if (v_return == 160)
                        v_return = ' ';
                }
            }
            return v_return;
        }
        public void Seek(long a_position, long a_position_peek)
        {
            // Both arguments are byte offsets from the start of the stream, in the form kept by
            // stream_position and stream_position_peek; reading resumes at a_position.
            this._script.Seek(a_position, SeekOrigin.Begin);
            // Without discarding, the reader would keep returning characters decoded from the old
            // position.
            this._script_reader.DiscardBufferedData();
            this._stream_position = a_position;
            this._stream_position_peek = a_position_peek;
            // Line and column counters and the previous character are not changed here; callers
            // restore them through the Set_ methods.
            this._EndOfStream = this._script_reader.Peek() == -1;//vynucení číst bufferu
        }
        /// <summary>
        /// potřeba načítat token scripu ze souboru
        /// </summary>
        public int GetByteCountForChar(char a_znak)
        {
            // Uses the encoding settled at construction, so it agrees with the offsets Read
            // accumulates.
            return this._encoding.GetByteCount(new char[] { a_znak });//když to má být bytecount 1
        }

        public void Set_akt_char_num(int a_akt_char_num)
        {
            this._akt_char_num = a_akt_char_num;
        }
        public void Set_akt_line_char_num(int a_akt_line_char_num)
        {
            this._akt_line_char_num = a_akt_line_char_num;
        }
        public void Set_akt_line_num(int a_akt_line_num)
        {
            this._akt_line_num = a_akt_line_num;
        }
        /// <summary>
            /// jediný use závisí na newline postu
            /// </summary>
            public void Set_last_char(char? a_last_char)
        {
            // Setting '\r' makes the next Read start a new line; null or another character does
            // not.
            this._last_char = a_last_char;
        }

       
    }

}
