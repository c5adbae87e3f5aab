/*
 * Encrypts stored passwords with AES, whose key and IV are kept in the store file wrapped by the
 * RSA key pair of the machine key container named at construction. When the file is first created,
 * the key and IV of a new Aes instance are wrapped and added under the root as a Base64 Key
 * element. Each later Protect or Unprotect reads that element back, unwraps it and builds a new
 * Aes just for that one transform. The container name has to be set before CreateIfMissing runs,
 * because creating the store needs it.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Linq;
using PelroTo.Vss.Common.Encryption;

namespace PelroTo.Vss.Common.Configuration
{
    /// <summary>
    /// The configuration store: passwords are encrypted with a symmetric key that the file keeps
    /// wrapped by the RSA key pair of a machine key container.
    /// </summary>
    public class V2ClusterConfigurationProvider : XmlClusterConfigurationProvider
    {
        private readonly string _containerName;

        public V2ClusterConfigurationProvider(string filePath, string containerName)
            : base(filePath)
        {
            // Set before CreateIfMissing, which may call the CreateEmptyStore override and so read
            // this field.
            _containerName = containerName;
            CreateIfMissing();
        }

        protected override XDocument CreateEmptyStore()
        {
            var document = base.CreateEmptyStore();

            using (var aes = Aes.Create())
            using (var keyProvider = new PublicPrivateEncryptionProvider(_containerName))
            {
                var keyInfo = new SymmetricKeyInfo
                {
                    EncryptedKey = keyProvider.Encrypt(aes.Key),
                    EncryptedIv = keyProvider.Encrypt(aes.IV)
                };
                // Only this element holds the key; if the container's key pair is cleared, OpenKey
                // can no longer unwrap it.
                document.Root.Add(new XElement("Key", Convert.ToBase64String(keyInfo.SerializeObject())));
            }

            return document;
        }

        protected override byte[] Protect(XElement store, byte[] data)
        {
            using (var aes = OpenKey(store))
            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        protected override byte[] Unprotect(XElement store, byte[] data)
        {
            using (var aes = OpenKey(store))
            using (var decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private Aes OpenKey(XElement store)
        {
            // A root without a Key element gives a null string here, and FromBase64String then
            // throws.
            var keyInfo = Convert.FromBase64String((string)store.Element("Key")).DeserializeObject<SymmetricKeyInfo>();

            using (var keyProvider = new PublicPrivateEncryptionProvider(_containerName))
            {
                var aes = Aes.Create();
                aes.Key = keyProvider.Decrypt(keyInfo.EncryptedKey);
                aes.IV = keyProvider.Decrypt(keyInfo.EncryptedIv);
                // The caller owns the returned Aes and disposes it; only the RSA provider is
                // disposed here.
                return aes;
            }
        }
    }
}
