/*
 * Serves scripts held as strings in a dictionary passed in at construction, keyed by lowered file
 * name. The base class's in-memory copies are checked first, and script readers fall back to the
 * disk. The single entry ending in .adt becomes the main script name, and a second one throws.
 * Text is turned into UTF-8 bytes whenever a reader or blob is made. Dispose drops the dictionary,
 * so any later lookup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
namespace Telvovio.Support.AdtScriptSourceManager;

public class GAdtScriptSourceManagerMemory : GAdtScriptSourceManagerBase, IGAdtScriptSourceManager, IDisposable
{
	/// <summary>
	/// Keys are lowered on insert, and lookups use only the lowered file-name part of a path, so
	/// "dir/Main.adt" finds "main.adt".
	/// </summary>
	private Dictionary<string, string> _Scripts;

	protected string _MainFileScriptName = "";

	public string ScriptSource
	{
		get
		{
			return "memory";
		}
	}

	public string AdzFileName => "";

	public string MainFileScriptName => _MainFileScriptName;

	public GAdtScriptSourceManagerMemory(Dictionary<string, string> a_scripts)
	{
		_Scripts = new Dictionary<string, string>();
		foreach (string key in a_scripts.Keys)
		{
			if (key.EndsWith(".adt", StringComparison.OrdinalIgnoreCase))
			{
				if (_MainFileScriptName != "")
				{
					throw new GAdtCommandException(21370050, 21300175, null);
				}
				// The name keeps its original case, while the dictionary key is lowered.
				_MainFileScriptName = key;
			}
			// Dictionary.Add throws when two input keys differ only in case, since both lower to
			// the same key.
			_Scripts.Add(key.ToLower(), a_scripts[key]);
		}
	}

	public void Dispose()
	{
		_Scripts = null;
	}

	public IGAdtScriptReader MakeAdtScriptReader(string a_file_name)
	{
		IGAdtScriptReader scriptReader = null;
		string key = a_file_name.ToLower();
		if (_ScriptsDictionary.ContainsKey(key))
		{
			scriptReader = new GAdtScriptReader(new MemoryStream(_ScriptsDictionary[key], writable: false));
		}
		else
		{
			key = Path.GetFileName(a_file_name).ToLower();
			if (_Scripts.ContainsKey(key))
			{
				Encoding encoding = Encoding.UTF8;
				// Encoding.GetBytes writes no byte-order mark, so the encoding is passed to the
				// reader explicitly.
				scriptReader = new GAdtScriptReader(new MemoryStream(encoding.GetBytes(_Scripts[key]), writable: false), encoding);
			}
			else
			{
				if (!File.Exists(a_file_name))
				{
					throw new GAdtInvalidScriptException(21370126, 21300173, null, new string[1] { a_file_name });
				}
				scriptReader = new GAdtScriptReader(a_file_name);
			}
			scriptReader.script_name = a_file_name;
		}
		return scriptReader;
	}

	public StreamReader MakeStreamReader(string a_file_name)
	{
		StreamReader streamReader = null;
		string key = Path.GetFileName(a_file_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			Encoding encoding = Encoding.UTF8;
			streamReader = new StreamReader(new MemoryStream(encoding.GetBytes(_Scripts[key]), writable: false), encoding, detectEncodingFromByteOrderMarks: true);
			streamReader.Peek();
		}
		else
		{
			if (!File.Exists(a_file_name))
			{
				throw new GAdtInvalidScriptException(21370127, 21300174, null, new string[1] { a_file_name });
			}
			FileStream fileStream = new FileStream(a_file_name, FileMode.Open, FileAccess.Read, FileShare.Read);
			Encoding encoding = GFileUtils.DetectEncoding(fileStream, true);
			streamReader = new StreamReader(fileStream, encoding, detectEncodingFromByteOrderMarks: true);
			streamReader.Peek();
		}
		return streamReader;
	}

	public byte[] ReadFileToBlob(string a_file_name)
	{
		// There is no disk fallback here: a name not in the dictionary throws KeyNotFoundException
		// from the indexer.
		return Encoding.UTF8.GetBytes(_Scripts[Path.GetFileName(a_file_name).ToLower()]);
	}

	public bool ScriptExists(string a_file_name)
	{
		string key = a_file_name.ToLower().Trim();
		if (_ScriptsDictionary.ContainsKey(key))
		{
			return true;
		}
		key = Path.GetFileName(a_file_name).ToLower();
		return _Scripts.ContainsKey(key);
	}

	public bool ScriptToDisc(string a_file_name)
	{
		string key = Path.GetFileName(a_file_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			// Writes the stored text to the given path, replacing any existing file; returns false
			// without touching the disk when the name is unknown.
			File.WriteAllText(a_file_name, _Scripts[key], Encoding.UTF8);
			return true;
		}
		return false;
	}

	public bool ScriptToEditor(string a_file_name)
	{
		return false;
	}

	public DateTime? GetScriptLastWriteTime(string a_script_name)
	{
		return null;
	}

	public long? GetScriptLength(string a_script_name)
	{
		// The result counts characters, not bytes.
		string key = Path.GetFileName(a_script_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			return _Scripts[key].Length;
		}
		return null;
	}
}
