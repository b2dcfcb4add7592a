/*
 * Serves scripts straight from the file system. Script readers and existence checks first try the
 * base class's in-memory copies in _ScriptsDictionary, keyed by lowered name, and otherwise use
 * the named path on disk. MakeAdtScriptReader also records the last script it resolved as the main
 * script name, so that property depends on the order of calls. Stream readers and blobs always
 * come from disk, and ScriptToEditor always reports false.
 */
using System;
using System.IO;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
namespace Telvovio.Support.AdtScriptSourceManager;

public class GAdtScriptSourceManagerDisk : GAdtScriptSourceManagerBase, IGAdtScriptSourceManager, IDisposable
{
	/// <summary>
	/// Starts as the constructor argument and is overwritten by MakeAdtScriptReader whenever a name
	/// misses the first, untrimmed lookup.
	/// </summary>
	private string _MainFileScriptName = "";

	public string ScriptSource
	{
		get
		{
			return "file";
		}
	}

	public string MainFileScriptName => _MainFileScriptName;

	public string AdzFileName => "";

	public GAdtScriptSourceManagerDisk(string a_main_script)
	{
		_MainFileScriptName = a_main_script;
	}

	public IGAdtScriptReader MakeAdtScriptReader(string a_file_name)
	{
		IGAdtScriptReader scriptReader = null;
		// The first lookup uses the lowered name as given; a trimmed key is tried only after the
		// path characters are validated, so " main.adt" can still match a stored "main.adt".
		string key = a_file_name.ToLower();
		if (_ScriptsDictionary.ContainsKey(key))
		{
			scriptReader = new GAdtScriptReader(new MemoryStream(_ScriptsDictionary[key], writable: false));
		}
		else
		{
			if (!GFileUtils.IsValidPathCharacters(a_file_name))
			{
				throw new GAdtInvalidArgumentException(21360093, 21300151, null, new string[1] { a_file_name });
			}
			key = a_file_name.ToLower().Trim();
			if (_ScriptsDictionary.ContainsKey(key))
			{
				scriptReader = new GAdtScriptReader(new MemoryStream(_ScriptsDictionary[key], writable: false));
			}
			else
			{
				if (!File.Exists(a_file_name))
				{
					throw new GAdtInvalidArgumentException(21370024, 21300152, null, new string[1] { a_file_name });
				}
				scriptReader = new GAdtScriptReader(a_file_name);
			}
			_MainFileScriptName = a_file_name;
			scriptReader.script_name = a_file_name;
		}
		return scriptReader;
	}

	public StreamReader MakeStreamReader(string a_file_name)
	{
		FileStream fileStream = new FileStream(a_file_name, FileMode.Open, FileAccess.Read, FileShare.Read);
		Encoding encoding = GFileUtils.DetectEncoding(fileStream, true);
		StreamReader streamReader = new StreamReader(fileStream, encoding, detectEncodingFromByteOrderMarks: true);
		// Peek makes the reader fill its buffer now, so byte-order-mark detection has run before
		// the caller gets it; the caller owns the reader and its file stream and must dispose
		// them.
		streamReader.Peek();
		return streamReader;
	}

	public byte[] ReadFileToBlob(string a_file_name)
	{
		byte[] blob;
		using (FileStream input = new FileStream(a_file_name, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			blob = new BinaryReader(input).ReadBytes((int)new FileInfo(a_file_name).Length);
		}
		return blob;
	}

	public bool ScriptExists(string a_file_name)
	{
		string key = a_file_name.ToLower().Trim();
		if (_ScriptsDictionary.ContainsKey(key))
		{
			return true;
		}
		return File.Exists(a_file_name);
	}

	public bool ScriptToDisc(string a_file_name)
	{
		return ScriptExists(a_file_name);
	}

	public bool ScriptToEditor(string a_file_name)
	{
		return false;
	}

	public DateTime? GetScriptLastWriteTime(string a_script_name)
	{
		return new FileInfo(a_script_name).LastWriteTime;
	}

	public long? GetScriptLength(string a_script_name)
	{
		return new FileInfo(a_script_name).Length;
	}

	public void Dispose()
	{
	}
}
