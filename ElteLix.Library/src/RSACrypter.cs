using System;
using System.Security.Cryptography;

namespace ElteLix.Library
{
    /// <summary>
    /// Implementation of RSACryptoServiceProvider.
    /// </summary>
    public sealed class RSACrypter : Crypter, IDisposable
    {
        /// <summary>
        /// The name of the container.
        /// </summary>
        private string containerName;

        /// <summary>
        /// The RSACryptoServiceProvider.
        /// </summary>
        private RSACryptoServiceProvider cryptoAlgorithm;

        /// <summary>
        /// The Cryptographic Service Provider (CSP). There are many CSP implementations
        /// supported by the .NET framework, and CSPParameters provides an extensibility 
        /// mechanism for those CSP implementations.
        /// </summary>
        private CspParameters cspParams;

        /// <summary>
        /// Default key size.
        /// </summary>
        public const int DefaultKeySize = 2048;

        /// <summary>
        /// Constructor that allocates a new crypto object.
        /// </summary>
        /// <param name="containerName">The container name.</param>
        public RSACrypter(string containerName)
        {
            this.containerName = containerName;
            this.cspParams = new CspParameters();
            this.cspParams.KeyContainerName = containerName;
        }

        /// <summary>
        /// Constructor that accepts an object.
        /// </summary>
        /// <param name="cryptoAlgorithm">The RSACryptoServiceProvider.</param>
        public RSACrypter(RSACryptoServiceProvider cryptoAlgorithm)
        {
            this.cryptoAlgorithm = cryptoAlgorithm;
            this.containerName = "";
        }

        /// <summary>
        /// Private method to allocate the cryptoAlgorithm object based on the
        /// provided information.
        /// </summary>
        private void AttachToContainer()
        {
            if (cryptoAlgorithm == null)
            {
                cryptoAlgorithm = new RSACryptoServiceProvider(cspParams);
            }
        }

        /// <summary>
        /// Create and persist a new key in the container.
        /// </summary>
        public void CreateAndPersistKey()
        {
            CreateAndPersistKey(DefaultKeySize);
        }

        /// <summary>
        /// Create and persist a new key in the container.
        /// </summary>
        /// <param name="keySize">The key size.</param>
        public void CreateAndPersistKey(int keySize)
        {
            Dispose();
            cryptoAlgorithm = new RSACryptoServiceProvider(keySize, cspParams);
        }

        /// <summary>
        /// Decrypt the provided data.
        /// </summary>
        /// <param name="dataToDecrypt">The data to decrypt.</param>
        /// <returns>The decrypted data.</returns>
        public override byte[] Decrypt(byte[] dataToDecrypt)
        {
            AttachToContainer();
            return cryptoAlgorithm.Decrypt(dataToDecrypt, false);
        }

        /// <summary>
        /// Delete the key entry holding the container.
        /// </summary>
        public void DeleteKey()
        {
            AttachToContainer();
            cryptoAlgorithm.PersistKeyInCsp = false;
            cryptoAlgorithm.Clear();
            DetachFromContainer();
        }

        /// <summary>
        /// Detach from the container.
        /// </summary>
        private void DetachFromContainer()
        {
            cryptoAlgorithm = null;
        }

        /// <summary>
        /// Encrypt the provided data.
        /// </summary>
        /// <param name="dataToEncrypt">The data to encrypt.</param>
        /// <returns>The encrypted data.</returns>
        public override byte[] Encrypt(byte[] dataToEncrypt)
        {
            AttachToContainer();
            return cryptoAlgorithm.Encrypt(dataToEncrypt, false);
        }

        /// <summary>
        /// Implement IDisposable.
        /// Dispose the crypto object.
        /// </summary>
        public void Dispose()
        {
            if (this.cryptoAlgorithm != null)
            {
                ((IDisposable)cryptoAlgorithm).Dispose();
                cryptoAlgorithm = null;
            }
        }

        /// <summary>
        /// Name of the container.
        /// </summary>
        public string ContainerName
        {
            get
            {
                return this.containerName;
            }
        }
    }
}
