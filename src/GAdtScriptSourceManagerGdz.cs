/*
 * Opens a signed script package, a zip archive handled by the GAdtScriptSourceManagerAdz base. The
 * package is refused unless it holds exactly one .tst manifest and one detached .p7s signature
 * that verifies over it. Only after the signature checks pass is the manifest parsed: its
 * [program] section fills the descriptive fields, and its [files] section supplies the file list
 * and the expected sha2= hashes. Every script later opened from the package is extracted into
 * memory and checked against its manifest hash, and a file with no hash entry is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
using Ionic.Zip;
namespace Telvovio.Support.AdtScriptSourceManager;

public class GAdtScriptSourceManagerGdz : GAdtScriptSourceManagerAdz, IGAdtScriptSourceManager, IDisposable
{
	private string _TstFileName = "";

	private string _P7sFileName = "";

	private int _verze;

	private string _ixs_gdt = "";

	private string _nazev = "";

	private string _popis = "";

	private string _orj = "";

	private int _typ_gdt;

	private int _priorita_gdt;

	private string _run_cond = "";

	/// <summary>
	/// Maps a lowered file name to the expected hash text from the manifest; a second sha2 entry
	/// for the same name throws.
	/// </summary>
	private Dictionary<string, string> _HashFiles = new Dictionary<string, string>();

	/// <summary>
	/// Lowered file names listed under [files], in manifest order and without duplicates; names
	/// that have no hash still appear here.
	/// </summary>
	private List<string> _GdzFiles = new List<string>();

	public string ixs_gdt => _ixs_gdt;

	public int verze => _verze;

	public string nazev => _nazev;

	public string popis => _popis;

	public string orj => _orj;

	public int typ_gdt => _typ_gdt;

	public int priorita_gdt => _priorita_gdt;

	public string run_cond => _run_cond;

	public List<string> GdzFiles => _GdzFiles;

	public GAdtScriptSourceManagerGdz(string a_adz_file)
		: base(a_adz_file)
	{
		foreach (string entryFileName in _ZipArchive.EntryFileNames)
		{
			// Only the file-name part is kept, lowered, so folders inside the archive are ignored;
			// directory entries give an empty name and are skipped.
			string entryName = Path.GetFileName(entryFileName).ToLower();
			if (entryName == "")
			{
				continue;
			}
			if (entryName.EndsWith(".tst", StringComparison.OrdinalIgnoreCase))
			{
				if (_TstFileName != "")
				{
					throw new GAdtInvalidScriptException(21370117, 21300153, null, new string[1] { a_adz_file });
				}
				_TstFileName = entryName;
			}
			if (entryName.EndsWith(".p7s", StringComparison.OrdinalIgnoreCase))
			{
				if (_P7sFileName != "")
				{
					throw new GAdtInvalidScriptException(21370118, 21300154, null, new string[1] { a_adz_file });
				}
				_P7sFileName = entryName;
			}
		}
		if (_TstFileName == "")
		{
			throw new GAdtInvalidScriptException(21370119, 21300156, null, new string[1] { a_adz_file });
		}
		if (_P7sFileName == "")
		{
			throw new GAdtInvalidScriptException(21370120, 21300155, null, new string[1] { a_adz_file });
		}
		try
		{
			// The manifest bytes read here serve both as the signed content and as the text parsed
			// below.
			byte[] tstBuffer = ReadFileToBlob(_TstFileName);
			byte[] p7sBuffer = ReadFileToBlob(_P7sFileName);
			SignedCms signedCms = null;
			try
			{
				// detached: true means the .p7s holds only the signature, and the .tst bytes are
				// supplied as the content it covers.
				signedCms = new SignedCms(new ContentInfo(tstBuffer), detached: true);
				signedCms.Decode(p7sBuffer);
			}
			catch (Exception ex)
			{
				throw new GAdtInvalidScriptException(21370121, 21300157, null, new string[1] { ex.Message });
			}
			try
			{
				// verifySignatureOnly: true checks the signature value without validating the
				// signer's certificate chain; the separate thumbprint check below then judges the
				// signer.
				signedCms.CheckSignature(verifySignatureOnly: true);
			}
			catch (System.Security.Cryptography.CryptographicException cryptoEx)
			{
				throw new GAdtInvalidScriptException(21370122, 21300158, null, new string[1] { cryptoEx.Message });
			}
			catch (Exception ex)
			{
				throw new GAdtInvalidScriptException(21370123, 21300159, null, new string[1] { ex.Message });
			}
			if (!GSignUtils.CheckSignThumbprint(tstBuffer, p7sBuffer, "0640396947a2378df1748db6e986123d9f950bc4"))
			{
				throw new GAdtCommandException(-13000, 21300160, null);
			}
			// Parsing comes last, so no field is ever set from an unverified manifest.
			ReadTstFile(tstBuffer);
		}
		catch (BadPasswordException)
		{
			throw new GAdtInvalidScriptException(21370124, 21300162, null, new string[1] { a_adz_file });
		}
	}

	/// <summary>
	/// Reads the manifest line by line while tracking the current bracketed section. Tabs become
	/// spaces first, and section headers match case-insensitively after trimming. Any other
	/// [header] ends both known sections.
	/// </summary>
	private void ReadTstFile(byte[] a_buffer)
	{
		bool inProgramSection = false;
		bool inFilesSection = false;
		MemoryStream stream = new MemoryStream(a_buffer);
		Encoding encoding = GFileUtils.DetectEncoding(stream, true);
		StreamReader streamReader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
		while (streamReader.Peek() >= 0)
		{
			string line = streamReader.ReadLine();
			line = GStrFce.ReplaceText(line, "\t", " ");
			if (line.ToLower().Trim().StartsWith("[program]"))
			{
				inProgramSection = true;
				inFilesSection = false;
			}
			else if (line.ToLower().Trim().StartsWith("[files]"))
			{
				inProgramSection = false;
				inFilesSection = true;
			}
			else if (line.ToLower().Trim().StartsWith("["))
			{
				inProgramSection = false;
				inFilesSection = false;
			}
			if (inProgramSection && !line.ToLower().Trim().StartsWith("["))
			{
				// Keys here are case-sensitive and must start in the first column, so "revize=1"
				// is read but " revize=1" is ignored.
				if (line.StartsWith("revize="))
				{
					_ixs_gdt = GStrFce.CutFrom(line, "=", false);
				}
				else if (line.StartsWith("version="))
				{
					// The numeric keys throw on a non-integer value rather than keeping the
					// previous one.
					if (int.TryParse(GStrFce.CutFrom(line, "=", false), out var version))
					{
						_verze = version;
					}
					else
					{
						throw new GAdtCommandException(-13001, 21300164, null);
					}
				}
				else if (line.StartsWith("run_cond="))
				{
					_run_cond = GStrFce.CutFrom(line, "=", false);
				}
				else if (line.StartsWith("nazev="))
				{
					_nazev = GStrFce.CutFrom(line, "=", false);
				}
				else if (line.StartsWith("popis="))
				{
					_popis = GStrFce.CutFrom(line, "=", false);
				}
				else if (line.StartsWith("orj="))
				{
					_orj = GStrFce.CutFrom(line, "=", false);
				}
				else if (line.StartsWith("typ_gdt="))
				{
					if (int.TryParse(GStrFce.CutFrom(line, "=", false), out var type))
					{
						_typ_gdt = type;
					}
					else
					{
						throw new GAdtCommandException(-13001, 21300165, null);
					}
				}
				else if (line.StartsWith("priorita_gdt="))
				{
					if (int.TryParse(GStrFce.CutFrom(line, "=", false), out var priority))
					{
						_priorita_gdt = priority;
					}
					else
					{
						throw new GAdtCommandException(-13001, 21300166, null);
					}
				}
			}
			else if (inFilesSection && !line.ToLower().Trim().StartsWith("[") && line.Trim() != "" && !line.Trim().StartsWith(";") && line.StartsWith(" "))
			{
				string fileName = line.Trim();
				// The four CutTo calls strip the s=, c=, t= and sha2= attributes from the trimmed
				// line, searching a lowered copy, to leave the bare file name.
				fileName = GStrFce.CutTo(fileName, fileName.ToLower() + "s=", "s=", false);
				fileName = GStrFce.CutTo(fileName, fileName.ToLower() + "c=", "c=", false);
				fileName = GStrFce.CutTo(fileName, fileName.ToLower() + "t=", "t=", false);
				fileName = GStrFce.CutTo(fileName, fileName.ToLower() + "sha2=", "sha2=", false);
				fileName = fileName.Trim().ToLower();
				if (fileName != "")
				{
					if (!_GdzFiles.Contains(fileName))
					{
						_GdzFiles.Add(fileName);
					}
					// The appended space ends a hash that sits last on the line; for "  main.adt
					// sha2=AB12" the stored hash is "ab12", which is later compared ignoring case.
					string hash = GStrFce.CutFromTo(line.ToLower() + " ", "sha2=", " ", false);
					if (hash != "")
					{
						if (_HashFiles.ContainsKey(fileName))
						{
							throw new GAdtInvalidScriptException(21370125, 21300161, null, new string[1] { fileName });
						}
						_HashFiles.Add(fileName, hash);
					}
				}
			}
		}
	}

	/// <summary>
	/// Memory copies win. Otherwise the archive entry is looked up by its lowered file-name part,
	/// extracted into a buffer of exactly its uncompressed size, and accepted only if it has a
	/// manifest hash that matches.
	/// </summary>
	public override IGAdtScriptReader MakeAdtScriptReader(string a_file_name)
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
			if (!_ZipFiles.ContainsKey(key))
			{
				throw new GAdtInvalidArgumentException(21370029, 21300169, null, new string[1] { a_file_name });
			}
			string entryFileName = _ZipFiles[key];
			// The stream wraps a fixed array and cannot grow, so its size must equal what Extract
			// writes.
			MemoryStream memoryStream = new MemoryStream(new byte[_ZipArchive[entryFileName].UncompressedSize], writable: true);
			_ZipArchive[entryFileName].Extract(memoryStream);
			if (_HashFiles.ContainsKey(key))
			{
				// ComputeToHexa reads from the stream's current position, so the extracted data is
				// rewound first.
				memoryStream.Position = 0;
				string hash = new GAdtHash().ComputeToHexa(memoryStream);
				if (!hash.Equals(_HashFiles[key], StringComparison.OrdinalIgnoreCase))
				{
					throw new GAdtInvalidArgumentException(21370030, 21300168, null, new string[1] { a_file_name });
				}
			}
			else
			{
				// Entries with no sha2 line in the manifest are refused even though they exist in
				// the archive.
				throw new GAdtInvalidArgumentException(21370028, 21300167, null, new string[1] { a_file_name });
			}
			scriptReader = new GAdtScriptReader(memoryStream);
			// The reader is named by the lowered file name, not by the path the caller passed.
			scriptReader.script_name = key;
		}
		return scriptReader;
	}

	public override StreamReader MakeStreamReader(string a_file_name)
	{
		string key = Path.GetFileName(a_file_name).ToLower();
		if (!_ZipFiles.ContainsKey(key))
		{
			throw new GAdtInvalidArgumentException(21370031, 21300170, null, new string[1] { a_file_name });
		}
		string entryFileName = _ZipFiles[key];
		MemoryStream memoryStream = new MemoryStream(new byte[_ZipArchive[entryFileName].UncompressedSize], writable: true);
		_ZipArchive[entryFileName].Extract(memoryStream);
		if (_HashFiles.ContainsKey(key))
		{
			memoryStream.Position = 0;
			string hash = new GAdtHash().ComputeToHexa(memoryStream);
			if (!hash.Equals(_HashFiles[key], StringComparison.OrdinalIgnoreCase))
			{
				throw new GAdtInvalidArgumentException(21370033, 21300171, null, new string[1] { a_file_name });
			}
		}
		else
		{
			throw new GAdtInvalidArgumentException(21370032, 21300172, null, new string[1] { a_file_name });
		}
		Encoding encoding = GFileUtils.DetectEncoding(memoryStream, true);
		StreamReader streamReader = new StreamReader(memoryStream, encoding, detectEncodingFromByteOrderMarks: true);
		streamReader.Peek();
		return streamReader;
	}
}
