/*
 * Serves script sources from a zip archive, read with the Ionic.Zip library, whose password
 * depends on the archive's extension, plus scripts registered in memory through the base class.
 * The constructor indexes every entry by its lowercase file name without folders and takes the
 * single .adt entry as the main script. MakeAdtScriptReader, ScriptExists and the length and time
 * queries check the in-memory scripts first, then map the short name back to the full entry name
 * to extract it. The archive stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptSourceManager
{
    public class GAdtScriptSourceManagerAdz : GAdtScriptSourceManagerBase, IGAdtScriptSourceManager, IDisposable //v adz jsou zapakovány zdrojové soubory *.adt *.adth 
    {
        protected Ionic.Zip.ZipFile _ZipArchive;
        /// <summary>
        /// Entry names are decoded with the current culture's OEM code page.
        /// </summary>
        protected static Encoding DefaultEncoding
        {
            get { return Encoding.GetEncoding(System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.OEMCodePage); }
        }
        protected static Ionic.Zip.ReadOptions DefaultOptions
        {
            get { return new Ionic.Zip.ReadOptions { Encoding = DefaultEncoding }; }
        }
        public string MainFileScriptName
        {
            get { return this._MainFileScriptName; }
        }
        public string ScriptSource
        {
            get { return "adz"; }
        }
        public string AdzFileName
        {
            get { return this._AdzFileName; }
        }
        /// <summary>
        /// Maps lowercase file name without folders to the full entry name in the archive.
        /// </summary>
        public Dictionary<string, string> ZipFiles
        {
            get { return this._ZipFiles; }
        }

        protected string _AdzFileName = "";
        protected string _MainFileScriptName = "";
        protected Dictionary<string, string> _ZipFiles = new Dictionary<string, string>();
        #region public

        /// <summary>
        /// Registering the code-pages provider makes OEM code pages available to
        /// Encoding.GetEncoding on .NET Core and later; without it DefaultEncoding could throw.
        /// </summary>
        static GAdtScriptSourceManagerAdz()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);//kódová stránka OEM pro DefaultEncoding
        }

        public GAdtScriptSourceManagerAdz(string a_adz_file) : base()
        {
            if (!File.Exists(a_adz_file) )
                throw new GAdtInvalidScriptException(21370104, 21300120, null, new string[] { a_adz_file });
            try
            {
                _AdzFileName = a_adz_file;
                _ZipArchive = Ionic.Zip.ZipFile.Read(a_adz_file, DefaultOptions);
                // The extension is compared case-insensitively through ToUpper; any extension
                // other than .ADZ, .ADL or .ZIP gets the default password.
                if (Path.GetExtension(a_adz_file).ToUpper() == ".ADZ")
                    _ZipArchive.Password = "<ADZ_PASSWORD>";
                else if (Path.GetExtension(a_adz_file).ToUpper() == ".ADL")
                    _ZipArchive.Password = "<ADL_PASSWORD>";
                else if (Path.GetExtension(a_adz_file).ToUpper() == ".ZIP")
                    _ZipArchive.Password = "";
                else
                   _ZipArchive.Password = "<DEFAULT_PASSWORD>";
                // An archive with no entries is rejected.
                if (_ZipArchive.Count == 0)
                    throw new GAdtInvalidScriptException(21370105, 21300122, null, new string[] { a_adz_file });

                foreach (string v_fn in _ZipArchive.EntryFileNames)
                {
                    // Folders are dropped from the name, so "a/x.adt" and "b/X.ADT" collide and
                    // are rejected as duplicates; folder entries yield an empty name and are
                    // skipped.
                    string v_file_name = Path.GetFileName(v_fn).ToLower();
                    if (v_file_name != "")
                    {
                        if (_ZipFiles.ContainsKey(v_file_name))
                            throw new GAdtInvalidScriptException(21370106, 21300123, null, new string[] { a_adz_file, v_file_name });
                        _ZipFiles.Add(v_file_name, v_fn);
                        // A second .adt entry is an error; with none, MainFileScriptName stays
                        // empty.
                        if (v_file_name.EndsWith(".adt", StringComparison.OrdinalIgnoreCase))
                        {
                            if (_MainFileScriptName != "")
                                throw new GAdtInvalidScriptException(21370107, 21300121, null, new string[] { a_adz_file });
                            _MainFileScriptName = v_file_name;
                        }
                    }

                }
            }
            catch (Ionic.Zip.BadPasswordException)
            {
                // The archive is disposed before throwing, since the caller never gets an object
                // to dispose.
                this.Dispose();
                throw new GAdtInvalidScriptException(21370108, 21300124, null, new string[] { a_adz_file });
            }
            catch (GAdtInvalidScriptException)
            {
                this.Dispose();
                throw;
            }
        }


        public void Dispose()
        {
            // Later calls do nothing because the field is cleared after the first.
            if (this._ZipArchive != null)
            {
                this._ZipArchive.Dispose();
                this._ZipArchive = null;
            }
        }
        public virtual IGAdtScriptReader MakeAdtScriptReader(string a_file_name)
        {
            IGAdtScriptReader v_script_reader = null;

            string v_file_name = a_file_name.ToLower();
            // In-memory scripts are matched on the lowercased full name without trimming, and the
            // resulting reader gets no script_name.
            if (_ScriptsDictionary.ContainsKey(v_file_name))
            {
                v_script_reader = new GAdtScriptReader(new MemoryStream(_ScriptsDictionary[v_file_name], false));
            }
            else
            {
                v_file_name = Path.GetFileName(a_file_name).ToLower();
                if (!_ZipFiles.ContainsKey(v_file_name))
                    throw new GAdtInvalidArgumentException(21370022, 21300125, null, new string[] { a_file_name });
                string v_key_name = this._ZipFiles[v_file_name];
                int index = -1;
                // Linear scan for the entry whose full name matches; an index still at -1 after
                // the loop raises an error.
                for (int i = 0; i < this._ZipArchive.Count; i++)
                {
                    if (this._ZipArchive[i].FileName == v_key_name)
                    {
                        index = i;
                        break;
                    }
                }
                if (index == -1)
                    throw new GAdtInvalidArgumentException(21370075, 21300127, null, new string[] { a_file_name });
                // The MemoryStream wraps a buffer of exactly the uncompressed size and cannot
                // grow, so extraction fills it without reallocation and throws if more data
                // arrives.
                MemoryStream v_file_stream = new MemoryStream(new byte[this._ZipArchive[index].UncompressedSize], true);

                this._ZipArchive[index].Extract(v_file_stream);

                v_script_reader = new GAdtScriptReader(v_file_stream);
                // The short lowercase name is recorded as the reader's script name.
                v_script_reader.script_name = v_file_name;
            }
            return v_script_reader;
        }

        public virtual StreamReader MakeStreamReader(string a_file_name)
        {
            // Looks only in the archive, not in memory, and addresses the entry directly by its
            // full name.
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (!_ZipFiles.ContainsKey(v_file_name))
                throw new GAdtInvalidArgumentException(21370023, 21300126, null, new string[] { a_file_name });
            string v_key_name = this._ZipFiles[v_file_name];

            MemoryStream v_file_stream = new MemoryStream(new byte[this._ZipArchive[v_key_name].UncompressedSize], true);
            this._ZipArchive[v_key_name].Extract(v_file_stream);
            // The encoding is detected from the extracted bytes and the reader may still switch on
            // a byte order mark; the Peek makes that happen before return.
            Encoding v_file_encoding = GFileUtils.DetectEncoding(v_file_stream, true);
            StreamReader v_file_reader = new StreamReader(v_file_stream, v_file_encoding, true);
            v_file_reader.Peek();//vynucení číst bufferu
            return v_file_reader;
        }

        public byte[] ReadFileToBlob(string a_file_name)
        {
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (!_ZipFiles.ContainsKey(v_file_name))
                throw new GAdtInvalidArgumentException(21370026, 21300163, null, new string[] { a_file_name });
            string v_key_name = this._ZipFiles[v_file_name];
            byte[] v_result;
            // ToArray copies the whole buffer, so the result has exactly the uncompressed size.
            using (MemoryStream v_file_stream = new MemoryStream(new byte[this._ZipArchive[v_key_name].UncompressedSize], true))
            {
                this._ZipArchive[v_key_name].Extract(v_file_stream);
                v_result = v_file_stream.ToArray();
            }
            return v_result;
        }

        public bool ScriptExists(string a_file_name)
        {
            // The memory lookup trims the name as ScriptToMem does, while the archive lookup uses
            // the file name only.
            string v_file_name = a_file_name.ToLower().Trim();
            if (_ScriptsDictionary.ContainsKey(v_file_name))
                return true;
            v_file_name = Path.GetFileName(a_file_name).ToLower();
            return _ZipFiles.ContainsKey(v_file_name);
        }

        public bool ScriptToDisc(string a_file_name)
        {
            // a_file_name is both the lookup key (file name only) and the output path, which is
            // created or overwritten; false means the archive has no such entry and nothing is
            // written.
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (_ZipFiles.ContainsKey(v_file_name))
            {
                string v_key_name = this._ZipFiles[v_file_name];
                using (FileStream v_file_stream = new FileStream(a_file_name, FileMode.Create, FileAccess.Write))
                    this._ZipArchive[v_key_name].Extract(v_file_stream);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens nothing; always reports false.
        /// </summary>
        public bool ScriptToEditor(string a_file_name)
        {
            return false;
        }

    public DateTime? GetScriptLastWriteTime(string a_script_name)
    {
      string v_file_name = a_script_name.ToLower();
      // Scripts held in memory have no modification time, so null is returned.
      if (_ScriptsDictionary.ContainsKey(v_file_name))
        return null;
      v_file_name = Path.GetFileName(a_script_name).ToLower();
      if (!_ZipFiles.ContainsKey(v_file_name))
        throw new GAdtInvalidArgumentException(21370137, 21300125, null, new string[] { a_script_name });
      string v_key_name = this._ZipFiles[v_file_name];
      int index = -1;
      for (int i = 0; i < this._ZipArchive.Count; i++)
      {
        if (this._ZipArchive[i].FileName == v_key_name)
        {
          index = i;
          break;
        }
      }
      if (index == -1)
        throw new GAdtInvalidArgumentException(21370138, 21300127, null, new string[] { a_script_name });

      // ModifiedTime is the time stored in the archive entry.
      return this._ZipArchive[index].ModifiedTime;
    }

    public long? GetScriptLength(string a_script_name)
    {
      long? r_length = null;
      string v_file_name = a_script_name.ToLower();
      // Memory scripts report their stored byte count; archive entries report their uncompressed
      // size, e.g. a 12 KB script compressed to 3 KB gives 12 KB.
      if (_ScriptsDictionary.ContainsKey(v_file_name))
      {
        r_length = _ScriptsDictionary[v_file_name].Length;
      }
      else
      {
        v_file_name = Path.GetFileName(a_script_name).ToLower();
        if (!_ZipFiles.ContainsKey(v_file_name))
          throw new GAdtInvalidArgumentException(21370135, 21300125, null, new string[] { a_script_name });
        string v_key_name = this._ZipFiles[v_file_name];
        int index = -1;
        for (int i = 0; i < this._ZipArchive.Count; i++)
        {
          if (this._ZipArchive[i].FileName == v_key_name)
          {
            index = i;
            break;
          }
        }
        if (index == -1)
          throw new GAdtInvalidArgumentException(21370136, 21300127, null, new string[] { a_script_name });
        r_length = this._ZipArchive[index].UncompressedSize;
      }
      return r_length;
    }

    #endregion
  }
  /// <summary>
  /// Holds scripts registered from files or text under lowercased, trimmed names, shared by the
  /// source managers that derive from it.
  /// </summary>
  public class GAdtScriptSourceManagerBase
  {
        protected Dictionary<string, byte[]> _ScriptsDictionary;//definice a deklarace scriptů, co mají být načítná z paměti
        public GAdtScriptSourceManagerBase()
        {
            this._ScriptsDictionary = new Dictionary<string, byte[]>();
        }
        /// <summary>
        /// Fails if the file is missing or the name is already registered; a_script_name is the
        /// key, a_file_name only the source of the bytes.
        /// </summary>
        public bool ScriptToMem(string a_script_name, string a_file_name)
        {
            string v_script_name = a_script_name.ToLower().Trim();
            if (!File.Exists(a_file_name))
                throw new GAdtException(21370089, 21300191, null, new string[] { a_file_name });
            if (_ScriptsDictionary.ContainsKey(v_script_name))
                throw new GAdtException(21370090, 21300192, null, new string[] { v_script_name });

            // Any failure while opening or reading becomes an invalid-script error with the file
            // name and message.
            try
            {
                FileStream v_file_stream = new FileStream(a_file_name, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                BinaryReader v_binary_reader = new BinaryReader(v_file_stream);
                byte[] v_script_buffer = v_binary_reader.ReadBytes((int)v_file_stream.Length);
                this._ScriptsDictionary.Add(v_script_name, v_script_buffer);
                v_binary_reader.Close();
                v_file_stream.Close();
            }
            catch (Exception e)
            {
                throw new GAdtInvalidScriptException(21370093, 21300190, null, new string[] { a_file_name, e.Message });
            }
            return true;
        }

        /// <summary>
        /// nutné pro PlugIN, neřešit zabezpečení těchto scriptů a ani je nemojí snímat
        /// </summary>
        public bool ScriptTextToMem(string a_script_name, string a_script_text)
        {
            // nacachování UTF8
            string v_script_name = a_script_name.ToLower().Trim();
            if (this._ScriptsDictionary.ContainsKey(v_script_name))
                throw new GAdtException(21370092, 21300192, null, new string[] { v_script_name });

            using (MemoryStream v_file_stream = new MemoryStream())
            {
                // Encoding.UTF8 makes the writer emit a UTF-8 byte order mark before the text, so
                // readers built on these bytes detect UTF-8.
                using (StreamWriter v_StreamWriter = new StreamWriter(v_file_stream, Encoding.UTF8))
                {
                    v_StreamWriter.Write(a_script_text);
                    v_StreamWriter.Flush();

                    // The bytes are taken after Flush while both streams are still open, so all
                    // written text is included.
                    byte[] v_script_buffer = v_file_stream.ToArray();
                    this._ScriptsDictionary.Add(v_script_name, v_script_buffer);
                }
            }
            return true;
        }

        public bool ScriptFromMem(string a_script_name)
        {
            string v_script_name = a_script_name.ToLower().Trim();
            // Removing an unknown name is an error rather than a no-op.
            if (!this._ScriptsDictionary.ContainsKey(v_script_name))
                throw new GAdtException(21370091, 21300193, null, new string[] { v_script_name });
            this._ScriptsDictionary.Remove(v_script_name);
            return true;
        }



    }
}
