/*
 * Contract shared by the disk, package, memory and resource script sources: it names the source
 * and main script, opens scripts as character or text readers, returns raw bytes, and answers
 * existence and disk-copy requests.
 */
using System;
using System.IO;
namespace Telvovio.Support.AdtScriptSourceManager;

public interface IGAdtScriptSourceManager : IDisposable
{
	string ScriptSource { get; }

	string AdzFileName { get; }

	string MainFileScriptName { get; }

	IGAdtScriptReader MakeAdtScriptReader(string a_file_name);

	StreamReader MakeStreamReader(string a_file_name);

	byte[] ReadFileToBlob(string a_file_name);

	bool ScriptExists(string a_file_name);

	bool ScriptToDisc(string a_file_name);

	bool ScriptToEditor(string a_file_name);

	/// <summary>
	/// ScriptToMem, ScriptTextToMem and ScriptFromMem are implemented once, in
	/// GAdtScriptSourceManagerBase, for every manager.
	/// </summary>
	bool ScriptToMem(string a_script_name, string a_file_name);

	bool ScriptTextToMem(string a_script_name, string a_script_text);

	bool ScriptFromMem(string a_script_name);

	/// <summary>
	/// Null where a source has no file time or length to give.
	/// </summary>
	DateTime? GetScriptLastWriteTime(string a_script_name);

	long? GetScriptLength(string a_script_name);
}
