/*
 * Kinds of source behind a script reader: memory stream, file or editor.
 */
namespace Telvovio.Support.AdtScriptSourceManager;

public enum VSCRIPTREADERTYPE
{
	MemoryStream,
	File,
	Editor
}
