/*
 * Supplies scripts from a database, registered by lowercase file name in _Scripts with their bytes
 * obtained through ReadFileToBlob, and also serves scripts kept in memory by the base class. When
 * signature checking is on, each script's content must have a hash listed in _HashFiles, filled by
 * ReadTstFile, and must match it, otherwise reading it throws. Dispose disconnects the database
 * unless everything was loaded into memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telvovio.General;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptSourceManager
{
  public partial class GAdtScriptSourceManagerDb : GAdtScriptSourceManagerBase, IGAdtScriptSourceManager, IDisposable
  {
        private string _MainFileScriptName;
        private bool _all_to_memory;
        private bool _use_cache;
        private GDatabase _database;
        private string _ixs_gdt;
        private string _TstFileName;
        private string _P7sFileName;
        /// <summary>
        /// When true, MakeAdtScriptReader and MakeStreamReader refuse content whose hash is missing
        /// from _HashFiles or differs from it.
        /// </summary>
        private bool _check_sign;        
        private Dictionary<string, string> _HashFiles;//obsahuje hashe souborů ze zpracovaných tabulek *.tst
        private Dictionary<string, byte[]> _Scripts_Content;
        private Dictionary<string, string> _Scripts;
        #region public
        public string ScriptSource
        {
            get { return "database"; }
        }
        public string AdzFileName
        {
            get { return this._ixs_gdt; }
        }
        public string MainFileScriptName
        {
            get { return this._MainFileScriptName; }
        }

        #endregion

        private void ReadTstFile(byte[] a_buffer)
        {
            // Only lines inside a [files] section count; any other [section] header ends it.
            bool v_in_files = false;
            StreamReader v_tst_reader = new StreamReader(new MemoryStream(a_buffer), true);
            while (v_tst_reader.Peek() >= 0)
            {
                string v_line = v_tst_reader.ReadLine();
                // Tabs become spaces first, so tab-indented lines pass the leading-space test
                // below.
                v_line = GStrFce.ReplaceText(v_line, "\t", " ");
                if (v_line.ToLower().Trim().StartsWith("[files]"))
                    v_in_files = true;
                else if (v_line.ToLower().Trim().StartsWith("["))
                    v_in_files = false;

                // A file line must be indented, non-empty, not a section header and not a ';'
                // comment.
                if (v_in_files && !v_line.ToLower().Trim().StartsWith("[") && v_line.Trim() != "" && !v_line.Trim().StartsWith(";") && v_line.StartsWith(" "))
                {
                    string v_file_name = v_line.Trim();
                    // The name is reduced with GStrFce.CutTo at each of the markers s=, c=, t= and
                    // sha2=, then trimmed and lowercased like the names used in lookups.
                    v_file_name = GStrFce.CutTo(v_file_name, v_file_name.ToLower() + "s=", "s=", false);
                    v_file_name = GStrFce.CutTo(v_file_name, v_file_name.ToLower() + "c=", "c=", false);
                    v_file_name = GStrFce.CutTo(v_file_name, v_file_name.ToLower() + "t=", "t=", false);
                    v_file_name = GStrFce.CutTo(v_file_name, v_file_name.ToLower() + "sha2=", "sha2=", false);
                    v_file_name = v_file_name.Trim().ToLower();
                    if (v_file_name != "")
                    {
                        // The hash is the text after "sha2=" up to the next space, and the
                        // appended space covers a hash at line end. Lines without it are ignored,
                        // and a name listed twice with a hash is an error.
                        string v_hash = GStrFce.CutFromTo(v_line.ToLower() + " ", "sha2=", " ", false);
                        if (v_hash != "")
                        {
                            if (_HashFiles.ContainsKey(v_file_name))
                                throw new GAdtInvalidScriptException(21370116, 21300135, null, new string[] { v_file_name });
                            _HashFiles.Add(v_file_name, v_hash);
                        }
                    }
                }
            }
        }

        public IGAdtScriptReader MakeAdtScriptReader(string a_file_name)
        {
            IGAdtScriptReader v_script_reader = null;
            string v_file_name = a_file_name.ToLower();

            // In-memory scripts bypass both the database and the hash check.
            if (_ScriptsDictionary.ContainsKey(v_file_name))
            {
                v_script_reader = new GAdtScriptReader(new MemoryStream(_ScriptsDictionary[v_file_name], false));
            }
            else
            {
                v_file_name = Path.GetFileName(a_file_name).ToLower();
                if (!_Scripts.ContainsKey(v_file_name))
                    throw new GAdtInvalidArgumentException(21370044, 21300143, null, new string[] { a_file_name });

                MemoryStream v_file_stream = new MemoryStream(this.ReadFileToBlob(a_file_name), false);
                // The hash is compared case-insensitively as hex text.
                if (_check_sign)
                {
                    if (_HashFiles.ContainsKey(v_file_name))
                    {
                        if (!new GAdtHash().ComputeToHexa(v_file_stream).Equals(_HashFiles[v_file_name], StringComparison.OrdinalIgnoreCase))
                            throw new GAdtInvalidArgumentException(21370045, 21300144, null, new string[] { a_file_name });
                    }
                    else
                        throw new GAdtInvalidArgumentException(21370046, 21300145, null, new string[] { a_file_name });
                }

                v_script_reader = new GAdtScriptReader(v_file_stream);
                v_script_reader.script_name = v_file_name;
            }
            return v_script_reader;
        }

        public StreamReader MakeStreamReader(string a_file_name)
        {
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (!_Scripts.ContainsKey(v_file_name))
                throw new GAdtInvalidArgumentException(21370047, 21300146, null, new string[] { a_file_name });

            // Same lookup and hash rules as MakeAdtScriptReader, but without consulting in-memory
            // scripts.
            MemoryStream v_file_stream = new MemoryStream(this.ReadFileToBlob(a_file_name), false);
            if (_check_sign)
            {
                if (_HashFiles.ContainsKey(v_file_name))
                {
                    if (!new GAdtHash().ComputeToHexa(v_file_stream).Equals(_HashFiles[v_file_name], StringComparison.OrdinalIgnoreCase))
                        throw new GAdtInvalidArgumentException(21370049, 21300148, null, new string[] { a_file_name });
                }
                else
                    throw new GAdtInvalidArgumentException(21370048, 21300147, null, new string[] { a_file_name });
            }
            // Encoding is detected from the bytes, and the Peek settles any byte order mark switch
            // before return.
            Encoding v_file_encoding = GFileUtils.DetectEncoding(v_file_stream, true);
            StreamReader v_file_reader = new StreamReader(v_file_stream, v_file_encoding, true);
            v_file_reader.Peek();//vynucení číst bufferu
            return v_file_reader;
        }

        public bool ScriptExists(string a_file_name)
        {
            string v_file_name = a_file_name.ToLower().Trim();
            if (_ScriptsDictionary.ContainsKey(v_file_name))
                return true;
            v_file_name = Path.GetFileName(a_file_name).ToLower();
            return _Scripts.ContainsKey(v_file_name);
        }

        public bool ScriptToDisc(string a_file_name)
        {
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (_Scripts.ContainsKey(v_file_name))
            {
                // The lookup uses only the file name, but the full a_file_name is the path
                // written, created or overwritten.
                File.WriteAllBytes(a_file_name, this.ReadFileToBlob(a_file_name));
                return true;
            }
            return false;
        }

        public bool ScriptToEditor(string a_file_name)
        {
            return false;
        }

        public void Dispose()
        {
            // With _all_to_memory the database connection is left untouched; otherwise it is
            // disconnected if still connected and released.
            if (!_all_to_memory && _database != null)
            {
                if (_database.Connected)
                    _database.Disconnect(true);
                _database = null;
            }
        }

    }
}
