/*
 * Validates its arguments and opens an embedded manifest resource from an assembly; the two-part
 * overload joins namespace and name with a dot, so "Ns" and "a.txt" give "Ns.a.txt", then
 * delegates to the one-part overload.
 */
using System;
using System.IO;
using System.Reflection;

namespace Telvovio.Support.AdtScriptSourceManager
{
    public class GAdtResourceReader
    {
        public static Stream GetStream(Assembly a_assembly, string a_namespace, string name)
        {
            if (a_assembly == null)
                throw new ArgumentNullException("a_assembly");
            if (string.IsNullOrEmpty(a_namespace))
                throw new ArgumentNullException("a_namespace");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            return GetStream(a_assembly, a_namespace + "." + name);
        }

        public static Stream GetStream(Assembly a_assembly, string name)
        {
            if (a_assembly == null)
                throw new ArgumentNullException("a_assembly");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            // Returns null rather than throwing when no resource has that name.
            return a_assembly.GetManifestResourceStream(name);
        }
    }
}
