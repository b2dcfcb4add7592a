/*
 * Tests the zip-backed managers. GAdtScriptSourceManagerAdz serves a plain or password-protected
 * zip by file name, whatever the entry's folder or case. GAdtScriptSourceManagerGdz reads signed
 * packages, where each broken piece has its own error number and a valid signature from the wrong
 * signer gives -13000.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.Support.EvaluationEngine;
using Xunit;
using static Telvovio.Support.AdtScriptSourceManager.Tests.TestFiles;

namespace Telvovio.Support.AdtScriptSourceManager.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// A small .tst used as the signed content in the Gdz tests.
        /// </summary>
        private const string c_tst = "[program]\r\nrevize=7\r\n[files]\r\n main.adt s=4 sha2=0bad\r\n";

        [Fact]
        public void ZipServesEntriesByFileName()
        {
            string v_path = MakeZip("pkg.zip", null, ("scripts/Main.adt", Utf8("a\r\nb")), ("scripts/lib.adth", Utf8("lib")));
            string v_dir = TempDir();
            using GAdtScriptSourceManagerAdz v_manager = new GAdtScriptSourceManagerAdz(v_path);
            Assert.Equal("main.adt", v_manager.MainFileScriptName);
            // ZipFiles maps the lowercased file name to the entry's full path.
            Assert.Equal("scripts/Main.adt", v_manager.ZipFiles["main.adt"]);
            // Folder and case of the request are ignored.
            AssertServes(v_manager, "x/MAIN.adt", "a\r\nb", "main.adt");
            Assert.True(v_manager.ScriptExists("lib.adth"));
            Assert.False(v_manager.ScriptExists("none.adth"));
            Assert.Equal(4, v_manager.GetScriptLength("main.adt"));
            // The zip was just made, so its write time is only checked to lie within five minutes
            // of now.
            Assert.InRange(v_manager.GetScriptLastWriteTime("main.adt").Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
            Assert.True(v_manager.ScriptToDisc(Path.Combine(v_dir, "lib.adth")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(v_dir, "lib.adth")));
            // Unknown scripts throw 21370022 here, where the table-backed manager uses 21370044.
            Fails(21370022, () => v_manager.MakeAdtScriptReader("none.adt"));

            using GAdtScriptSourceManagerAdz v_adz = new GAdtScriptSourceManagerAdz(MakeZip("pkg.adz", "<ADZ_PASSWORD>", ("Main.adt", Utf8("a\r\nb"))));
            using IGAdtScriptReader v_adz_reader = v_adz.MakeAdtScriptReader("main.adt");
            Assert.Equal("a\r\nb", ReadAll(v_adz_reader));
        }

        [Fact]
        public void ZipPackageErrors()
        {
            // A missing file, an empty zip, one file name in two folders differing only in case,
            // and two .adt files each have their own number.
            Fails(21370104, () => new GAdtScriptSourceManagerAdz(Path.Combine(TempDir(), "none.zip")));
            Fails(21370105, () => new GAdtScriptSourceManagerAdz(MakeZip("empty.zip", null)));
            Fails(21370106, () => new GAdtScriptSourceManagerAdz(MakeZip("twice.zip", null, ("a/x.adth", Utf8("")), ("b/X.adth", Utf8("")))));
            Fails(21370107, () => new GAdtScriptSourceManagerAdz(MakeZip("two.zip", null, ("a.adt", Utf8("")), ("b.adt", Utf8("")))));
        }

        [Fact]
        public void SignedPackageOfAnotherSignerIsRefused()
        {
            byte[] v_tst = Utf8(c_tst);
            string v_path = MakeZip("pkg.gdz", "<DEFAULT_PASSWORD>", ("main.adt", Utf8("a")), ("pkg.tst", v_tst), ("pkg.p7s", Sign(v_tst)));
            // The signature itself is valid, so only the signer's thumbprint refuses it.
            Assert.Equal(-13000, Assert.Throws<GAdtCommandException>(() => new GAdtScriptSourceManagerGdz(v_path)).error_number);
        }

        [Fact]
        public void SignedPackageErrorsBeforeTheSigner()
        {
            byte[] v_tst = Utf8(c_tst);
            (string, byte[]) v_main = ("main.adt", Utf8("a"));
            (string, byte[]) v_tst_entry = ("pkg.tst", v_tst);
            (string, byte[]) v_p7s_entry = ("pkg.p7s", Sign(v_tst));
            // Without .p7s (21370120), without .tst (21370119), with two .tst files (21370117),
            // with a .p7s that isn't a signature (21370121), and with a .tst other than the signed
            // one (21370122), each package is refused with its own number instead of -13000.
            Fails(21370120, () => new GAdtScriptSourceManagerGdz(MakeZip("a.gdz", "<DEFAULT_PASSWORD>", v_main, v_tst_entry)));
            Fails(21370119, () => new GAdtScriptSourceManagerGdz(MakeZip("b.gdz", "<DEFAULT_PASSWORD>", v_main, v_p7s_entry)));
            Fails(21370117, () => new GAdtScriptSourceManagerGdz(MakeZip("c.gdz", "<DEFAULT_PASSWORD>", v_main, v_tst_entry, ("more.tst", v_tst), v_p7s_entry)));
            Fails(21370121, () => new GAdtScriptSourceManagerGdz(MakeZip("d.gdz", "<DEFAULT_PASSWORD>", v_main, v_tst_entry, ("pkg.p7s", Utf8("no signature")))));
            Fails(21370122, () => new GAdtScriptSourceManagerGdz(MakeZip("e.gdz", "<DEFAULT_PASSWORD>", v_main, ("pkg.tst", Utf8(c_tst + " lib.adth\r\n")), v_p7s_entry)));
        }
    }
}
