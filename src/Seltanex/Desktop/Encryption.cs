using System.Security.Cryptography;

namespace Seltanex.Desktop
{
    /// <summary>
    /// Decrypts the encrypted data files: AES-256 in CBC mode with PKCS7 padding, where the
    /// first 16 bytes are the IV and the rest is the cipher text.
    /// </summary>
    public static class Encryption
    {
        internal static readonly byte[] Key =
        {
            0xA8, 0x48, 0x81, 0x99, 0x4D, 0xE1, 0x5B, 0x61, 0xEC, 0xA5, 0xD8, 0x5F, 0xFB, 0x71, 0x2B, 0xE2,
            0x25, 0x56, 0x63, 0xA6, 0x79, 0xDD, 0x5B, 0x78, 0xF3, 0x47, 0x0D, 0xDA, 0xA9, 0x36, 0x5F, 0xBA
        };

        public static byte[] Decrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var iv = new byte[16];
                System.Array.Copy(data, iv, iv.Length);
                using (var decryptor = aes.CreateDecryptor(Key, iv))
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }
    }
}
