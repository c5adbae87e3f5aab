using System;
using System.Security.Cryptography;

namespace PelroTo.Vss.Common.Encryption
{
    /// <summary>
    /// Encrypts and decrypts with the RSA key pair kept in a machine key container, which is made
    /// the first time it is opened.
    /// </summary>
    public sealed class PublicPrivateEncryptionProvider : IDisposable
    {
        public const string DefaultContainerName = "PelroToVss";

        private readonly RSACryptoServiceProvider _rsa;

        /// <param name="containerName">The key container; null for the default one.</param>
        public PublicPrivateEncryptionProvider(string containerName)
        {
            _rsa = new RSACryptoServiceProvider(2048, CreateParameters(containerName));
        }

        public byte[] Encrypt(byte[] data)
        {
            return _rsa.Encrypt(data, true);
        }

        public byte[] Decrypt(byte[] data)
        {
            return _rsa.Decrypt(data, true);
        }

        /// <summary>
        /// Deletes the key pair, so the container is made anew the next time it is opened.
        /// </summary>
        public static void ClearKeyContainer(string containerName)
        {
            using (var rsa = new RSACryptoServiceProvider(CreateParameters(containerName)) { PersistKeyInCsp = false })
            {
                rsa.Clear();
            }
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }

        private static CspParameters CreateParameters(string containerName)
        {
            return new CspParameters
            {
                KeyContainerName = containerName ?? DefaultContainerName,
                Flags = CspProviderFlags.UseMachineKeyStore
            };
        }
    }
}
