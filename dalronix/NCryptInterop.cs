using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace dalronix
{
    // Signs through Windows' CNG directly, so that a smart card's key signs data that already
    // holds its DigestInfo.
    internal static class NCryptInterop
    {
        private const int NCRYPT_PAD_PKCS1_FLAG = 0x2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BCRYPT_PKCS1_PADDING_INFO
        {
            public string pszAlgId;
        }

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptSignHash(SafeNCryptKeyHandle hKey, ref BCRYPT_PKCS1_PADDING_INFO pPaddingInfo,
            byte[] pbHashValue, int cbHashValue, byte[] pbSignature, int cbSignature, out int pcbResult, int dwFlags);

        // PKCS#1 padding with no algorithm id: the input already is the DigestInfo.
        public static byte[] SignHashRaw(CngKey key, byte[] digestInfo, int keySize)
        {
            var padding = new BCRYPT_PKCS1_PADDING_INFO { pszAlgId = null };
            var signature = new byte[keySize / 8];
            using (SafeNCryptKeyHandle handle = key.Handle)
            {
                int status = NCryptSignHash(handle, ref padding, digestInfo, digestInfo.Length, signature, signature.Length, out int written, NCRYPT_PAD_PKCS1_FLAG);
                if (status != 0)
                    throw new CryptographicException(status);
                Array.Resize(ref signature, written);
            }
            return signature;
        }
    }
}
