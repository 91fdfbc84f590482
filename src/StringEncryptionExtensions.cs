using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Taxation.Gateway.Agent
{
    /// <summary>
    /// Encrypts text with AES-GCM under a key kept in a file named after the key container, in the
    /// user's local application-data folder. The key is made on first use.
    /// </summary>
    public static class StringEncryptionExtensions
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object KeyLock = new object();
        private static readonly ConcurrentDictionary<string, byte[]> Keys = new ConcurrentDictionary<string, byte[]>();

        public static string Encrypt(this string text, string keyContainerName)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] result = new byte[NonceSize + TagSize + plain.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(GetKey(keyContainerName), TagSize))
            {
                aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            }
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Throws a CryptographicException or FormatException for text that this key did not
        /// encrypt.
        /// </summary>
        public static string Decrypt(this string text, string keyContainerName)
        {
            byte[] data = Convert.FromBase64String(text);
            if (data.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The text is not encrypted with this key.");
            }
            byte[] plain = new byte[data.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetKey(keyContainerName), TagSize))
            {
                aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            }
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] GetKey(string keyContainerName)
        {
            // Read once per container; every data source load decrypts with it.
            return Keys.GetOrAdd(keyContainerName, name =>
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                string keyPath = Path.Join(folder, name + ".key");
                lock (KeyLock)
                {
                    if (!File.Exists(keyPath))
                    {
                        File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
                    }
                    return File.ReadAllBytes(keyPath);
                }
            });
        }
    }
}
