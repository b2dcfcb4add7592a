/*
 * Helpers for the script source manager tests. They create temporary files and password-protected
 * zip packages, build detached signatures, and drain a script reader into text. AssertServes uses
 * ReadAll to check that a manager returns the same script through its reader, stream, blob and
 * existence members.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ionic.Zip;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.AdtScriptSourceManager.Tests
{
    /// <summary>
    /// Files, packages and signatures made for a test.
    /// </summary>
    internal static class TestFiles
    {
        public static string TempDir()
        {
            // Each call makes a new directory, so files from different calls never collide, and
            // nothing here deletes them.
            return Directory.CreateTempSubdirectory("adt").FullName;
        }

        public static string WriteFile(string a_name, string a_text)
        {
            // Since TempDir runs per call, a_name needs no uniqueness across calls.
            string v_path = Path.Combine(TempDir(), a_name);
            File.WriteAllText(v_path, a_text);
            return v_path;
        }

        /// <summary>
        /// Reads to the end as the engine does and returns what the reader collected.
        /// </summary>
        public static string ReadAll(IGAdtScriptReader a_reader)
        {
            // A fresh builder is set first, so the result holds only this drain's text and not
            // text gathered earlier on the same reader.
            a_reader.command_text_orig = new StringBuilder();
            while (a_reader.Peek() != null)
                a_reader.Read();
            return a_reader.command_text_orig.ToString();
        }

        public static byte[] Utf8(string a_text)
        {
            return Encoding.UTF8.GetBytes(a_text);
        }

        /// <summary>
        /// The manager serves the script under the name given through each of its reading members.
        /// </summary>
        public static void AssertServes(IGAdtScriptSourceManager a_manager, string a_name, string a_text, string a_script_name)
        {
            using (IGAdtScriptReader v_reader = a_manager.MakeAdtScriptReader(a_name))
            {
                Assert.Equal(a_text, ReadAll(v_reader));
                Assert.Equal(a_script_name, v_reader.script_name);
            }
            using (StreamReader v_stream_reader = a_manager.MakeStreamReader(a_name))
                Assert.Equal(a_text, v_stream_reader.ReadToEnd());
            // GetBytes adds no byte order mark, so the served blob must be plain UTF-8 of the
            // text.
            Assert.Equal(Utf8(a_text), a_manager.ReadFileToBlob(a_name));
            Assert.True(a_manager.ScriptExists(a_name));
        }

        public static string MakeZip(string a_file_name, string a_password, params (string name, byte[] content)[] a_entries)
        {
            string v_path = Path.Combine(TempDir(), a_file_name);
            using (ZipFile v_zip = new ZipFile())
            {
                // The password is set before any entry is added, so DotNetZip encrypts every added
                // entry with it; null leaves them unencrypted.
                v_zip.Password = a_password;
                foreach ((string name, byte[] content) v_entry in a_entries)
                    v_zip.AddEntry(v_entry.name, v_entry.content);
                v_zip.Save(v_path);
            }
            return v_path;
        }

        /// <summary>
        /// A detached PKCS#7 signature by a throwaway self-signed certificate.
        /// </summary>
        public static byte[] Sign(byte[] a_content)
        {
            using RSA v_key = RSA.Create(2048);
            CertificateRequest v_request = new CertificateRequest("CN=throwaway", v_key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 v_certificate = v_request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Passing true makes the signature detached: Encode returns only the signature, and a
            // verifier needs a_content separately.
            SignedCms v_signed_cms = new SignedCms(new ContentInfo(a_content), true);
            v_signed_cms.ComputeSignature(new CmsSigner(v_certificate));
            return v_signed_cms.Encode();
        }

        public static void Fails(int a_error_number, Action a_action)
        {
            // ThrowsAny also accepts types derived from GAdtException, and the error_number must
            // still match.
            Assert.Equal(a_error_number, Assert.ThrowsAny<GAdtException>(a_action).error_number);
        }
    }
}
