/*
 * Carries engine errors as an error number, a message id and text parameters. The subclasses
 * differ only by type, so a catch can pick a kind, and the base message joins all three values.
 */
using System;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// An error of the script engine: its number, the id of its message and the message's parameters.
    /// </summary>
    public class GAdtException : Exception
    {
        public int error_number { get; }

        public int message_id { get; }

        public string[] parameters { get; }

        /// <summary>
        /// The message is the number, then the message id in brackets, then the parameters joined
        /// by commas: 21370034, 21300128 and { "pkg" } give "21370034 (21300128): pkg". Without
        /// parameters the colon part is left off.
        /// </summary>
        public GAdtException(int a_error_number, int a_message_id, Exception a_inner_exception, string[] a_parameters = null)
            : base(a_error_number + " (" + a_message_id + ")" + (a_parameters == null ? "" : ": " + string.Join(", ", a_parameters)), a_inner_exception)
        {
            this.error_number = a_error_number;
            this.message_id = a_message_id;
            // Null parameters become an empty array, so callers such as string.Join never get
            // null.
            this.parameters = a_parameters ?? new string[0];
        }
    }

    /// <summary>
    /// Thrown for faults of a script package, such as a package with two .adt files.
    /// </summary>
    public class GAdtInvalidScriptException : GAdtException
    {
        public GAdtInvalidScriptException(int a_error_number, int a_message_id, Exception a_inner_exception, string[] a_parameters = null)
            : base(a_error_number, a_message_id, a_inner_exception, a_parameters) { }
    }

    public class GAdtInvalidArgumentException : GAdtException
    {
        public GAdtInvalidArgumentException(int a_error_number, int a_message_id, Exception a_inner_exception, string[] a_parameters = null)
            : base(a_error_number, a_message_id, a_inner_exception, a_parameters) { }
    }

    public class GAdtCommandException : GAdtException
    {
        public GAdtCommandException(int a_error_number, int a_message_id, Exception a_inner_exception, string[] a_parameters = null)
            : base(a_error_number, a_message_id, a_inner_exception, a_parameters) { }
    }

    public class GAdtInternalException : GAdtException
    {
        public GAdtInternalException(int a_error_number, int a_message_id, Exception a_inner_exception, string[] a_parameters = null)
            : base(a_error_number, a_message_id, a_inner_exception, a_parameters) { }
    }
}
