using System;
using System.Security.Cryptography.Pkcs;

namespace Telvovio.General
{
    public static class GSignUtils
    {
        /// <summary>
        /// True when a signer certificate of the detached PKCS#7 signature over a_content has the SHA-1 thumbprint given.
        /// </summary>
        public static bool CheckSignThumbprint(byte[] a_content, byte[] a_signature, string a_thumbprint)
        {
            SignedCms v_signed_cms = new SignedCms(new ContentInfo(a_content), true);
            v_signed_cms.Decode(a_signature);
            foreach (SignerInfo v_signer in v_signed_cms.SignerInfos)
            {
                if (v_signer.Certificate != null && string.Equals(v_signer.Certificate.Thumbprint, a_thumbprint, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
