/*
 * Tests the table-backed manager against a SQLite database built from the shipped
 * adt_script_file.sql, with rows under the package id "pkg". It covers files fetched one at a time
 * and cached, everything read up front with the connection closed, and the errors of listing and
 * signature checking. The numbers handed to Fails are the error_number values thrown.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;
using static Telvovio.Support.AdtScriptSourceManager.Tests.TestFiles;

namespace Telvovio.Support.AdtScriptSourceManager.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// One fixed time is written to every row, so last write times compare exactly.
        /// </summary>
        private static readonly DateTime s_written = new DateTime(2026, 1, 2, 3, 4, 5);

        /// <summary>
        /// A database made from the shipped adt_script_file.sql, holding the files given under the package id "pkg".
        /// </summary>
        private static SqliteConnection MakeDatabase(params (string name, byte[] content)[] a_files)
        {
            // The connection is returned open; GDatabase only opens it when it is closed.
            SqliteConnection v_connection = new SqliteConnection("Data Source=" + Path.Combine(TempDir(), "scripts.db"));
            v_connection.Open();
            using SqliteCommand v_command = v_connection.CreateCommand();
            v_command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "adt_script_file.sql"));
            v_command.ExecuteNonQuery();
            v_command.CommandText = "INSERT INTO adt_script_file (ixs_gdt, file_name, content, last_write_time) VALUES ('pkg', @name, @content, @time)";
            foreach ((string name, byte[] content) v_file in a_files)
            {
                // The one command is reused, so the previous file's parameters are cleared first.
                v_command.Parameters.Clear();
                v_command.Parameters.AddWithValue("@name", v_file.name);
                v_command.Parameters.AddWithValue("@content", v_file.content);
                v_command.Parameters.AddWithValue("@time", s_written);
                v_command.ExecuteNonQuery();
            }
            return v_connection;
        }

        [Fact]
        public void DatabaseServesThePackage()
        {
            // The row keeps its folder and case, yet the manager must answer to "main.adt".
            // Arguments: no preload, cache on, no signature check.
            SqliteConnection v_connection = MakeDatabase(("scripts/Main.adt", Utf8("a\r\nb")), ("lib.adth", Utf8("lib")));
            string v_dir = TempDir();
            using (GAdtScriptSourceManagerDb v_manager = new GAdtScriptSourceManagerDb(new GDatabase(v_connection), "pkg", false, true, false))
            {
                Assert.Equal(("main.adt", "pkg"), (v_manager.MainFileScriptName, v_manager.AdzFileName));
                AssertServes(v_manager, "Main.adt", "a\r\nb", "main.adt");
                Assert.True(v_manager.ScriptExists("LIB.adth"));
                Assert.False(v_manager.ScriptExists("none.adt"));
                // This is 4 bytes of "a\r\nb"; the call also caches main.adt through
                // ReadFileToBlob.
                Assert.Equal(4, v_manager.GetScriptLength("main.adt"));
                Assert.Equal(s_written, v_manager.GetScriptLastWriteTime("main.adt"));
                Assert.True(v_manager.ScriptToDisc(Path.Combine(v_dir, "lib.adth")));
                Assert.Equal("lib", File.ReadAllText(Path.Combine(v_dir, "lib.adth")));
                Fails(21370044, () => v_manager.MakeAdtScriptReader("none.adt"));
                // With every row gone, main.adt still comes from the cache filled above.
                using (SqliteCommand v_delete = new SqliteCommand("DELETE FROM adt_script_file", v_connection))
                    v_delete.ExecuteNonQuery();
                Assert.Equal(Utf8("a\r\nb"), v_manager.ReadFileToBlob("main.adt"));
            }
            // Disposing the manager leaves the caller's connection closed.
            Assert.Equal(ConnectionState.Closed, v_connection.State);
        }

        [Fact]
        public void AllToMemoryReadsWithTheConnectionClosed()
        {
            // Preloading closes the connection in the constructor, yet reading and the write time
            // still work from memory.
            SqliteConnection v_connection = MakeDatabase(("main.adt", Utf8("a")));
            using GAdtScriptSourceManagerDb v_manager = new GAdtScriptSourceManagerDb(new GDatabase(v_connection), "pkg", true, false, false);
            Assert.Equal(ConnectionState.Closed, v_connection.State);
            using IGAdtScriptReader v_reader = v_manager.MakeAdtScriptReader("main.adt");
            Assert.Equal("a", ReadAll(v_reader));
            Assert.Equal(s_written, v_manager.GetScriptLastWriteTime("main.adt"));
        }

        [Fact]
        public void PackageErrors()
        {
            // No rows for "other" (21370034), then two .adt files (21370036).
            Fails(21370034, () => new GAdtScriptSourceManagerDb(new GDatabase(MakeDatabase(("a.adt", Utf8("")))), "other", false, false, false));
            Fails(21370036, () => new GAdtScriptSourceManagerDb(new GDatabase(MakeDatabase(("a.adt", Utf8("")), ("b.adt", Utf8("")))), "pkg", false, false, false));
            byte[] v_tst = Utf8("[files]\r\n main.adt sha2=0bad\r\n");
            // Signature checking with no .p7s stops at 21370038, before the .tst is read.
            Fails(21370038, () => new GAdtScriptSourceManagerDb(new GDatabase(MakeDatabase(("main.adt", Utf8("a")), ("pkg.tst", v_tst))), "pkg", false, false, true));
            // A valid signature from the test certificate passes decoding and verification but not
            // the thumbprint check, which throws GAdtCommandException -13000.
            GDatabase v_signed = new GDatabase(MakeDatabase(("main.adt", Utf8("a")), ("pkg.tst", v_tst), ("pkg.p7s", Sign(v_tst))));
            Assert.Equal(-13000, Assert.Throws<GAdtCommandException>(() => new GAdtScriptSourceManagerDb(v_signed, "pkg", false, false, true)).error_number);
        }
    }
}
