/*
 * Serves scripts embedded as manifest resources in an assembly. The constructor maps each resource
 * that sits directly under a namespace-and-folder prefix to its lowered file name, and it fails
 * unless the main script is among them. Readers, blobs, lengths and disk copies open the resource
 * stream on demand. Readers and blobs fall back to the named file on disk when the name is not a
 * resource. The base class's in-memory copies are checked first for script readers and existence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
namespace Telvovio.Support.AdtScriptSourceManager;

public class GAdtScriptSourceManagerResource : GAdtScriptSourceManagerBase, IGAdtScriptSourceManager, IDisposable
{
	private Assembly _assembly;

	private string _name_space = "";

	private string _scripts_path = "";

	/// <summary>
	/// Maps a lowered short script name, such as "main.adt", to its full manifest resource name.
	/// </summary>
	private Dictionary<string, string> _Scripts;

	protected string _MainFileScriptName = "";

	public string ScriptSource
	{
		get
		{
			return "resource";
		}
	}

	public string AdzFileName => "";

	public string MainFileScriptName => _MainFileScriptName;

	public GAdtScriptSourceManagerResource(Assembly a_knihovna, string a_namespace, string a_path, string a_file_name)
	{
		_assembly = a_knihovna;
		_name_space = a_namespace;
		_scripts_path = a_path;
		_MainFileScriptName = a_file_name;
		string mainKey = Path.GetFileName(a_file_name).ToLower();
		// Builds the lowered prefix from the namespace and folder: namespace "App" with path
		// "Scripts\Sub\" gives "app.scripts.sub.".
		string prefix = _name_space + ".";
		if (_scripts_path != "")
		{
			// Resource names separate folders with dots, so backslashes become dots and a trailing
			// dot is dropped to avoid a doubled one.
			_scripts_path = _scripts_path.Replace('\\', '.');
			if (_scripts_path.EndsWith("."))
			{
				_scripts_path = _scripts_path.Substring(0, _scripts_path.Length - 1);
			}
			prefix = prefix + _scripts_path + ".";
		}
		prefix = prefix.ToLower();
		_Scripts = new Dictionary<string, string>();
		string[] manifestResourceNames = _assembly.GetManifestResourceNames();
		foreach (string resourceName in manifestResourceNames)
		{
			if (resourceName.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
			{
				string scriptName = GStrFce.CutFrom(resourceName, resourceName.ToLower(), prefix, false);
				// Only names with exactly one dot after the prefix are kept, so "main.adt" is
				// taken but "deeper.main.adt", from a subfolder, is not.
				if (GStrFce.CountExist(scriptName, ".") == 1)
				{
					_Scripts.Add(scriptName.ToLower(), resourceName);
				}
			}
		}
		// The check runs after the scan so the error can report both the wanted file and the
		// prefix searched.
		if (!_Scripts.ContainsKey(mainKey))
		{
			throw new GAdtInternalException(21370051, 21300178, null, new string[2] { a_file_name, prefix });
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
				string resourceName = _Scripts[key];
				using Stream stream = GAdtResourceReader.GetStream(_assembly, resourceName);
				MemoryStream memoryStream = new MemoryStream();
				stream.CopyTo(memoryStream);
				scriptReader = new GAdtScriptReader(memoryStream);
			}
			else
			{
				if (!File.Exists(a_file_name))
				{
					throw new GAdtInvalidScriptException(21370128, 21300176, null, new string[1] { a_file_name });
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
			string resourceName = _Scripts[key];
			// Resources are read as UTF-8 unless a byte-order mark says otherwise; the returned
			// reader owns the resource stream.
			streamReader = new StreamReader(GAdtResourceReader.GetStream(_assembly, resourceName), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
			streamReader.Peek();
		}
		else
		{
			if (!File.Exists(a_file_name))
			{
				throw new GAdtInvalidScriptException(21370129, 21300177, null, new string[1] { a_file_name });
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
		byte[] blob;
		string key = Path.GetFileName(a_file_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			string resourceName = _Scripts[key];
			Stream stream = GAdtResourceReader.GetStream(_assembly, resourceName);
			using BinaryReader binaryReader = new BinaryReader(stream);
			blob = binaryReader.ReadBytes((int)stream.Length);
		}
		else
		{
			if (!File.Exists(a_file_name))
			{
				throw new GAdtInvalidScriptException(21370132, 21300177, null, new string[1] { a_file_name });
			}
			using BinaryReader fileReader = new BinaryReader(new FileStream(a_file_name, FileMode.Open, FileAccess.Read, FileShare.Read));
			blob = fileReader.ReadBytes((int)new FileInfo(a_file_name).Length);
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
		key = Path.GetFileName(a_file_name).ToLower();
		return _Scripts.ContainsKey(key);
	}

	public bool ScriptToDisc(string a_file_name)
	{
		string key = Path.GetFileName(a_file_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			string resourceName = _Scripts[key];
			// Copies the raw resource bytes unchanged; FileMode.Create replaces any existing file
			// at the path.
			using (Stream source = GAdtResourceReader.GetStream(_assembly, resourceName))
			{
				using FileStream destination = new FileStream(a_file_name, FileMode.Create, FileAccess.Write);
				source.CopyTo(destination);
			}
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
		// The result is the resource's length in bytes; a name that is not a resource gives null,
		// with no disk fallback.
		long? result = null;
		string key = Path.GetFileName(a_script_name).ToLower();
		if (_Scripts.ContainsKey(key))
		{
			string resourceName = _Scripts[key];
			using Stream stream = GAdtResourceReader.GetStream(_assembly, resourceName);
			result = stream.Length;
		}
		return result;
	}
}
