// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData, assembly version
// 10.0.0.0) for the Linux test run only; the program itself uses Windows' own. Protect encrypts
// with AES-GCM under a key derived from the current user (name and home folder) and the
// entropy, so data protected for another user or with other entropy fails to unprotect with a
// CryptographicException, as DPAPI does.
using System.Text;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null) throw new ArgumentNullException("userData");
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] tag = new byte[TagSize];
            byte[] cipher = new byte[userData.Length];
            using (AesGcm aes = new AesGcm(KeyFor(optionalEntropy, scope), TagSize))
                aes.Encrypt(nonce, userData, cipher, tag);
            byte[] result = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(result, 0);
            tag.CopyTo(result, NonceSize);
            cipher.CopyTo(result, NonceSize + TagSize);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null) throw new ArgumentNullException("encryptedData");
            if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (AesGcm aes = new AesGcm(KeyFor(optionalEntropy, scope), TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }

        private static byte[] KeyFor(byte[] entropy, DataProtectionScope scope)
        {
            string owner = scope == DataProtectionScope.LocalMachine
                ? "machine\n" + Environment.MachineName
                : "user\n" + Environment.UserName + "\n" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(owner), 32, entropy ?? new byte[0], Encoding.UTF8.GetBytes("ProtectedData stand-in"));
        }
    }
}
