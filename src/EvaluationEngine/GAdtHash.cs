using System;
using System.IO;
using System.Security.Cryptography;

namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtHash
    {
        /// <summary>
        /// SHA-256 of the stream from its current position, as hexadecimal text (the sha2= of .tst files).
        /// </summary>
        public string ComputeToHexa(Stream a_stream)
        {
            return Convert.ToHexStringLower(SHA256.HashData(a_stream));
        }
    }
}
