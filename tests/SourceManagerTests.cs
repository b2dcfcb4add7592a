/*
 * Tests the disk, in-memory-text and embedded-resource managers, and scripts put into memory on
 * top of any source. ScriptTextToMem and ScriptToMem add these scripts, lookups prefer them, and
 * ScriptFromMem removes them again. Names in memory and in resources match without regard to case,
 * and each refusal is checked by its error number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;
using static Telvovio.Support.AdtScriptSourceManager.Tests.TestFiles;

namespace Telvovio.Support.AdtScriptSourceManager.Tests
{
    public class SourceManagerTests
    {
        private const string c_namespace = "Telvovio.Support.AdtScriptSourceManager.Tests";

        [Fact]
        public void DiskServesFiles()
        {
            string v_path = WriteFile("main.adt", "a\r\nb");
            using GAdtScriptSourceManagerDisk v_manager = new GAdtScriptSourceManagerDisk(v_path);
            // The disk manager keeps the full path as given for the main name.
            Assert.Equal(v_path, v_manager.MainFileScriptName);
            AssertServes(v_manager, v_path, "a\r\nb", v_path);
            Assert.False(v_manager.ScriptExists(v_path + "x"));
            Assert.True(v_manager.ScriptToDisc(v_path));
            Assert.Equal(File.GetLastWriteTime(v_path), v_manager.GetScriptLastWriteTime(v_path));
            Assert.Equal(4, v_manager.GetScriptLength(v_path));
            // A name with a null character is refused with its own number, 21360093, not the
            // missing-file 21370024 below.
            Fails(21360093, () => v_manager.MakeAdtScriptReader("a\0.adt"));
            Fails(21370024, () => v_manager.MakeAdtScriptReader(v_path + "x"));
        }

        [Fact]
        public void MemoryServesTextsAndFallsBackToDisk()
        {
            string v_dir = TempDir();
            string v_disk_path = WriteFile("disk.adth", "from disk");
            using GAdtScriptSourceManagerMemory v_manager = new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "Main.adt", "x\r\ný" }, { "lib.adth", "z" } });
            // The main name keeps its case from the dictionary key, while lookups ignore case.
            Assert.Equal("Main.adt", v_manager.MainFileScriptName);
            AssertServes(v_manager, "main.adt", "x\r\ný", "main.adt");
            Assert.True(v_manager.ScriptExists("LIB.adth"));
            // A file only on disk isn't reported as existing, yet both readers below fall back to
            // disk for it.
            Assert.False(v_manager.ScriptExists("disk.adth"));
            Assert.Equal(4, v_manager.GetScriptLength("main.adt"));
            Assert.True(v_manager.ScriptToDisc(Path.Combine(v_dir, "lib.adth")));
            Assert.Equal("z", File.ReadAllText(Path.Combine(v_dir, "lib.adth")));
            using (IGAdtScriptReader v_disk_reader = v_manager.MakeAdtScriptReader(v_disk_path))
                Assert.Equal("from disk", ReadAll(v_disk_reader));
            using (StreamReader v_stream_reader = v_manager.MakeStreamReader(v_disk_path))
                Assert.Equal("from disk", v_stream_reader.ReadToEnd());
            // When a script is missing both in memory and on disk, the script reader gives
            // 21370126 and the stream reader 21370127; two .adt texts give 21370050.
            Fails(21370126, () => v_manager.MakeAdtScriptReader(Path.Combine(v_dir, "none.adt")));
            Fails(21370127, () => v_manager.MakeStreamReader(Path.Combine(v_dir, "none.adt")));
            Fails(21370050, () => new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "a.adt", "" }, { "b.adt", "" } }));
        }

        [Fact]
        public void ScriptsInMemoryComeBeforeTheSource()
        {
            string v_path = WriteFile("main.adt", "on disk");
            string v_other = WriteFile("other.adt", "other");
            using GAdtScriptSourceManagerDisk v_manager = new GAdtScriptSourceManagerDisk(v_path);
            // Text put in memory over a disk path is served instead of the file, even under
            // another case.
            Assert.True(v_manager.ScriptTextToMem(v_path, "in memory"));
            using (IGAdtScriptReader v_reader = v_manager.MakeAdtScriptReader(v_path.ToUpper()))
                Assert.Equal("in memory", ReadAll(v_reader));
            // ScriptToMem takes the content of the file v_other under a new name.
            Assert.True(v_manager.ScriptToMem("virtual.adt", v_other));
            Assert.True(v_manager.ScriptExists("Virtual.adt"));
            using (IGAdtScriptReader v_reader = v_manager.MakeAdtScriptReader("virtual.adt"))
                Assert.Equal("other", ReadAll(v_reader));
            // Adding a name twice gives 21370090, or 21370092 through ScriptTextToMem in another
            // case; a missing source file gives 21370089.
            Fails(21370090, () => v_manager.ScriptToMem("virtual.adt", v_other));
            Fails(21370092, () => v_manager.ScriptTextToMem("VIRTUAL.adt", "x"));
            Fails(21370089, () => v_manager.ScriptToMem("x.adt", v_other + "x"));
            // Removing the override serves the disk file again; a second removal finds nothing and
            // gives 21370091.
            Assert.True(v_manager.ScriptFromMem(v_path));
            using (IGAdtScriptReader v_reader = v_manager.MakeAdtScriptReader(v_path))
                Assert.Equal("on disk", ReadAll(v_reader));
            Fails(21370091, () => v_manager.ScriptFromMem(v_path));
        }

        [Fact]
        public void ResourceServesEmbeddedScripts()
        {
            Assembly v_assembly = typeof(SourceManagerTests).Assembly;
            string v_dir = TempDir();
            using GAdtScriptSourceManagerResource v_manager = new GAdtScriptSourceManagerResource(v_assembly, c_namespace, "Scripts", "main.adt");
            Assert.Equal("main.adt", v_manager.MainFileScriptName);
            AssertServes(v_manager, "Main.adt", "main\r\nscript", "Main.adt");
            Assert.True(v_manager.ScriptExists("lib.adth"));
            // root.adt lies outside "Scripts" and isn't seen, while the manager over the root
            // below doesn't see main.adt, so no folder below the chosen one is searched.
            Assert.False(v_manager.ScriptExists("root.adt"));
            // These are the 12 characters of "main\r\nscript".
            Assert.Equal(12, v_manager.GetScriptLength("main.adt"));
            Assert.True(v_manager.ScriptToDisc(Path.Combine(v_dir, "lib.adth")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(v_dir, "lib.adth")));
            Fails(21370128, () => v_manager.MakeAdtScriptReader(Path.Combine(v_dir, "none.adt")));

            using GAdtScriptSourceManagerResource v_root = new GAdtScriptSourceManagerResource(v_assembly, c_namespace, "", "root.adt");
            using (IGAdtScriptReader v_root_reader = v_root.MakeAdtScriptReader("root.adt"))
                Assert.Equal("root", ReadAll(v_root_reader));
            Assert.False(v_root.ScriptExists("main.adt"));
            // A main script missing from the folder fails the constructor with 21370051.
            Fails(21370051, () => new GAdtScriptSourceManagerResource(v_assembly, c_namespace, "Scripts", "root.adt"));
            // GetStream refuses a null assembly and an empty second argument with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => GAdtResourceReader.GetStream(null, c_namespace, "root.adt"));
            Assert.Throws<ArgumentNullException>(() => GAdtResourceReader.GetStream(v_assembly, ""));
        }
    }
}
