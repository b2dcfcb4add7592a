/*
 * Prints one script as the engine reads it: a source manager is chosen by extension, and a reader
 * for the named script or the main script is read to the end. The collected text and its counts
 * are then printed. Engine errors give exit code 1 and no arguments give 2.
 */
using System;
using System.IO;
using System.Text;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;

// Prints a script of a file or a package as the engine reads it: ScriptDump <file.adt | package.adz/.adl/.zip/.gdz> [script name]
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ScriptDump <file.adt | package.adz/.adl/.zip/.gdz> [script name]");
    return 2;
}
try
{
    // Only .adt and .gdz are told apart; every other extension opens as a zip package.
    string v_extension = Path.GetExtension(args[0]).ToLower();
    using IGAdtScriptSourceManager v_manager = v_extension == ".adt" ? new GAdtScriptSourceManagerDisk(args[0])
        : v_extension == ".gdz" ? new GAdtScriptSourceManagerGdz(args[0])
        : new GAdtScriptSourceManagerAdz(args[0]);
    using IGAdtScriptReader v_reader = v_manager.MakeAdtScriptReader(args.Length > 1 ? args[1] : v_manager.MainFileScriptName);
    v_reader.command_text_orig = new StringBuilder();
    while (v_reader.Peek() != null)
        v_reader.Read();
    Console.WriteLine(v_reader.command_text_orig);
    // akt_line_num counts from zero, hence the + 1.
    Console.WriteLine($"-- {v_reader.script_name}: {v_reader.akt_line_num + 1} lines, {v_reader.akt_char_num} characters");
    return 0;
}
catch (GAdtException e)
{
    Console.Error.WriteLine($"error {e.error_number} (message {e.message_id}): {string.Join(", ", e.parameters)}");
    return 1;
}
