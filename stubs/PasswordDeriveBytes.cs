// Stand-in for System.Security.Cryptography.PasswordDeriveBytes.CryptDeriveKey, which needs Windows CAPI and throws
// elsewhere. It derives the key as CAPI's CryptDeriveKey does: SHA-1 of the password (CAPI ignores the salt here),
// stretched with the 0x36/0x5C pads when the key is longer than the hash, DES parity set on TripleDES keys.
using System;
using System.Security.Cryptography;
using System.Text;

namespace NORRIREL
{
    public class PasswordDeriveBytes
    {
        readonly byte[] _password;

        public PasswordDeriveBytes(string password, byte[] salt) { _password = Encoding.UTF8.GetBytes(password); }

        public byte[] CryptDeriveKey(string algname, string alghashname, int keySize, byte[] rgbIV)
        {
            // Only SHA1 is accepted here; the Windows class also takes other CAPI hash names such
            // as MD5.
            if (alghashname != "SHA1") throw new CryptographicException("Unsupported hash: " + alghashname);
            byte[] hash = SHA1.HashData(_password);
            int keyBytes = keySize / 8;
            byte[] derived = hash;
            if (keyBytes > hash.Length)
            {
                byte[] pad1 = new byte[64], pad2 = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    byte h = i < hash.Length ? hash[i] : (byte)0;
                    pad1[i] = (byte)(0x36 ^ h);
                    pad2[i] = (byte)(0x5C ^ h);
                }
                derived = new byte[40];
                SHA1.HashData(pad1).CopyTo(derived, 0);
                SHA1.HashData(pad2).CopyTo(derived, 20);
            }
            byte[] key = new byte[keyBytes];
            Array.Copy(derived, key, keyBytes);
            if (algname == "TripleDES" || algname == "DES")
                for (int i = 0; i < key.Length; i++)
                {
                    int bits = 0;
                    for (int b = 1; b < 8; b++) bits += (key[i] >> b) & 1;
                    key[i] = (byte)((key[i] & 0xFE) | (bits % 2 == 0 ? 1 : 0));
                }
            return key;
        }
    }
}
