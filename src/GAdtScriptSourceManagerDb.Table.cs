/*
 * Loads a script package from the adt_script_file table, one row per file under a package id. The
 * constructor keys every file by its lowercased name without folder, takes the single .adt as main
 * script and notes the .tst and .p7s files. With a_all_to_memory it takes all contents and closes
 * the connection; with a_check_sign it checks the detached signature and its signer before
 * ReadTstFile reads the .tst. ReadFileToBlob serves contents from memory or by one query per file,
 * and the length and time lookups look in _ScriptsDictionary first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Telvovio.General;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptSourceManager
{
  /// <summary>
  /// The part that reads the package from the table of adt_script_file.sql: one row a file.
  /// </summary>
  public partial class GAdtScriptSourceManagerDb
  {
        private Dictionary<string, DateTime?> _Scripts_LastWriteTime;

        public GAdtScriptSourceManagerDb(GDatabase a_database, string a_ixs_gdt, bool a_all_to_memory, bool a_use_cache, bool a_check_sign) : base()
        {
            _database = a_database;
            _ixs_gdt = a_ixs_gdt;
            _all_to_memory = a_all_to_memory;
            _use_cache = a_use_cache;
            _check_sign = a_check_sign;
            _MainFileScriptName = "";
            _TstFileName = "";
            _P7sFileName = "";
            _HashFiles = new Dictionary<string, string>();
            _Scripts_Content = new Dictionary<string, byte[]>();
            _Scripts = new Dictionary<string, string>();
            _Scripts_LastWriteTime = new Dictionary<string, DateTime?>();

            // The content column is fetched only with a_all_to_memory, so v_row[2] exists only
            // then; no row for the id is error 21370034.
            List<object[]> v_rows = _database.Select("SELECT file_name, last_write_time" + (a_all_to_memory ? ", content" : "") + " FROM adt_script_file WHERE ixs_gdt = @p0", a_ixs_gdt);
            if (v_rows.Count == 0)
                throw new GAdtInvalidScriptException(21370034, 21300128, null, new string[] { a_ixs_gdt });
            foreach (object[] v_row in v_rows)
            {
                string v_fn = (string)v_row[0];
                // Keys drop folder and case: "scripts/Main.adt" becomes "main.adt", while _Scripts
                // keeps "scripts/Main.adt" for the per-file query. Two names that meet on one key,
                // such as "a/X.adth" and "b/x.adth", throw 21370035.
                string v_file_name = Path.GetFileName(v_fn).ToLower();
                if (_Scripts.ContainsKey(v_file_name))
                    throw new GAdtInvalidScriptException(21370035, 21300129, null, new string[] { a_ixs_gdt, v_file_name });
                _Scripts.Add(v_file_name, v_fn);
                _Scripts_LastWriteTime.Add(v_file_name, v_row[1] is DBNull ? null : Convert.ToDateTime(v_row[1], CultureInfo.InvariantCulture));
                if (a_all_to_memory)
                    _Scripts_Content.Add(v_file_name, (byte[])v_row[2]);
                // A second .adt throws 21370036, while a later .tst or .p7s just replaces the one
                // noted before; a package without .adt keeps an empty main name.
                if (v_file_name.EndsWith(".adt", StringComparison.OrdinalIgnoreCase))
                {
                    if (_MainFileScriptName != "")
                        throw new GAdtInvalidScriptException(21370036, 21300130, null, new string[] { a_ixs_gdt });
                    _MainFileScriptName = v_file_name;
                }
                else if (v_file_name.EndsWith(".tst", StringComparison.OrdinalIgnoreCase))
                    _TstFileName = v_file_name;
                else if (v_file_name.EndsWith(".p7s", StringComparison.OrdinalIgnoreCase))
                    _P7sFileName = v_file_name;
            }
            // Every content is already in _Scripts_Content, so ReadFileToBlob won't need the
            // connection, which is closed and disposed here.
            if (a_all_to_memory)
                _database.Disconnect(true);
            // Checks run in this order: a missing .tst (21370037) or .p7s (21370038), a .p7s that
            // doesn't decode (21370039), a signature that fails (21370040, or 21370041 for other
            // exceptions), then a signer without the expected thumbprint (-13000).
            if (a_check_sign)
            {
                if (_TstFileName == "")
                    throw new GAdtInvalidScriptException(21370037, 21300131, null, new string[] { a_ixs_gdt });
                if (_P7sFileName == "")
                    throw new GAdtInvalidScriptException(21370038, 21300132, null, new string[] { a_ixs_gdt });
                byte[] v_tst = this.ReadFileToBlob(_TstFileName);
                byte[] v_p7s = this.ReadFileToBlob(_P7sFileName);
                SignedCms v_signed_cms;
                try
                {
                    v_signed_cms = new SignedCms(new ContentInfo(v_tst), true);
                    v_signed_cms.Decode(v_p7s);
                }
                catch (Exception e)
                {
                    throw new GAdtInvalidScriptException(21370039, 21300133, null, new string[] { e.Message });
                }
                try
                {
                    // The .tst bytes are the detached content. With true only the signature is
                    // verified, not the certificate chain; the signer is matched by thumbprint
                    // below.
                    v_signed_cms.CheckSignature(true);
                }
                catch (CryptographicException e)
                {
                    throw new GAdtInvalidScriptException(21370040, 21300134, null, new string[] { e.Message });
                }
                catch (Exception e)
                {
                    throw new GAdtInvalidScriptException(21370041, 21300136, null, new string[] { e.Message });
                }
                if (!GSignUtils.CheckSignThumbprint(v_tst, v_p7s, "0640396947a2378df1748db6e986123d9f950bc4"))
                    throw new GAdtCommandException(-13000, 21300160, null);
                ReadTstFile(v_tst);
            }
        }

        /// <summary>
        /// Folder and case of a_file_name are dropped before lookup, and an unknown name throws
        /// 21370042. Cached content is returned as is; otherwise the row is fetched by its stored
        /// name and kept only when a_use_cache was set.
        /// </summary>
        public byte[] ReadFileToBlob(string a_file_name)
        {
            string v_file_name = Path.GetFileName(a_file_name).ToLower();
            if (!_Scripts.ContainsKey(v_file_name))
                throw new GAdtInvalidArgumentException(21370042, 21300137, null, new string[] { a_file_name });
            if (_Scripts_Content.ContainsKey(v_file_name))
                return _Scripts_Content[v_file_name];
            byte[] v_content = (byte[])_database.Select("SELECT content FROM adt_script_file WHERE ixs_gdt = @p0 AND file_name = @p1", _ixs_gdt, _Scripts[v_file_name])[0][0];
            if (_use_cache)
                _Scripts_Content.Add(v_file_name, v_content);
            return v_content;
        }

        public DateTime? GetScriptLastWriteTime(string a_script_name)
        {
            // Scripts held in _ScriptsDictionary have no time, so null is returned for them.
            // Others are looked up by lowercased file name, with 21370043 when unknown.
            if (_ScriptsDictionary.ContainsKey(a_script_name.ToLower()))
                return null;
            string v_file_name = Path.GetFileName(a_script_name).ToLower();
            if (!_Scripts_LastWriteTime.ContainsKey(v_file_name))
                throw new GAdtInvalidArgumentException(21370043, 21300138, null, new string[] { a_script_name });
            return _Scripts_LastWriteTime[v_file_name];
        }

        public long? GetScriptLength(string a_script_name)
        {
            string v_file_name = a_script_name.ToLower();
            // For table files the length is the byte count of the content, so "a\r\nb" in UTF-8
            // gives 4; fetching it through ReadFileToBlob may cache it.
            if (_ScriptsDictionary.ContainsKey(v_file_name))
                return _ScriptsDictionary[v_file_name].Length;
            return this.ReadFileToBlob(a_script_name).Length;
        }
  }
}
