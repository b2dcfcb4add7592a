/*
 * Describes a character reader over script text that counts characters, lines and columns, reports
 * stream positions and progress, and can seek back and have its counters restored.
 */
using System;
using System.Text;
namespace Telvovio.Support.AdtScriptSourceManager;

public interface IGAdtScriptReader : IDisposable
{
	StringBuilder command_text_orig { get; set; }

	int akt_char_num { get; }

	int akt_line_num { get; }

	int akt_line_char_num { get; }

	long stream_position { get; }

	long stream_position_peek { get; }

	long stream_end_position { get; }

	bool EndOfStream { get; }

	string percent_position { get; }

	string script_name { get; set; }

	Encoding encoding { get; set; }

	VSCRIPTREADERTYPE scriptreadertype { get; }

	char Read();

	char? Peek();

	int GetByteCountForChar(char a_znak);

	/// <summary>
	/// Takes separate read and peek positions so that both can be restored together.
	/// </summary>
	void Seek(long a_position, long a_position_peek);

	void Set_akt_char_num(int a_akt_char_num);

	void Set_akt_line_char_num(int a_akt_line_char_num);

	void Set_akt_line_num(int a_akt_line_num);

	void Set_last_char(char? a_last_char);
}
