/*
 * Computes HMAC-SHA256 from two SHA-256 instances. Setting Key builds 64-byte inner and outer
 * pads; HashCore streams data into m_hash1 behind the inner pad, and HashFinal feeds the outer pad
 * plus the inner digest to m_hash2. The m_hashing flag is set when the inner pad is first fed and
 * cleared by HashFinal or Initialize, and key changes are refused while it is set.
 */
using System;
using System.Security.Cryptography;

namespace ElteLix.PrintAgent
{
    internal class FipsHMACSHA256 : KeyedHashAlgorithm
    {
        public FipsHMACSHA256(byte[] key)
        {
            Key = key;
        }

        public override int HashSize
        {
            get
            {
                return m_hash1.HashSize;
            }
        }

        public override void Initialize()
        {
            m_hash1.Initialize();
            m_hash2.Initialize();
            m_hashing = false;
        }

        public override byte[] Key
        {
            get
            {
                return (byte[])KeyValue.Clone();
            }
            set
            {
                if (m_hashing)
                    throw new CryptographicException("Cannot change key during hash operation");

                // Keys longer than the 64-byte block are replaced by their 32-byte SHA-256 digest,
                // so KeyValue never exceeds the block and the copies in InitializeKey always fit.
                if (value.Length > blockSizeValue)
                {
                    KeyValue = m_hash1.ComputeHash(value);
                }
                else
                {
                    KeyValue = (byte[])value.Clone();
                }

                InitializeKey(KeyValue);
            }
        }

        private void InitializeKey(byte[] key)
        {
            if (m_hashing)
                throw new CryptographicException("Cannot change key during hash operation");

            // The pads start zeroed, so a short key is right-padded with zeros before the XOR;
            // e.g. a 20-byte key leaves inner bytes 20..63 at 0x36 and outer ones at 0x5C.
            Array.Clear(m_inner, 0, blockSizeValue);
            Array.Copy(key, 0, m_inner, 0, key.Length);
            Array.Clear(m_outer, 0, blockSizeValue);
            Array.Copy(key, 0, m_outer, 0, key.Length);

            for (int i = 0; i < blockSizeValue; i++)
            {
                m_inner[i] ^= 0x36;
                m_outer[i] ^= 0x5C;
            }

            Initialize();
        }

        private void HashInnerBufferOnce()
        {
            if (!m_hashing)
            {
                m_hash1.Initialize();
                m_hashing = true;
            }

            // Runs once per message, before any data, because HashCore and HashFinal call it only
            // while m_hashing is false.
            m_hash1.TransformBlock(m_inner, 0, blockSizeValue, null, 0);
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            if (!m_hashing)
            {
                HashInnerBufferOnce();
            }

            // The input array doubles as the output buffer at the same offset, so TransformBlock's
            // copy leaves it unchanged.
            m_hash1.TransformBlock(array, ibStart, cbSize, array, ibStart);
        }

        protected override byte[] HashFinal()
        {
            if (!m_hashing)
            {
                HashInnerBufferOnce();
            }

            // Finishing with an empty final block makes m_hash1.Hash the inner digest over pad
            // plus message; an empty message still hashes the inner pad.
            m_hash1.TransformFinalBlock(new byte[0], 0, 0);

            m_hash2.Initialize();
            m_hash2.TransformBlock(m_outer, 0, blockSizeValue, null, 0);
            m_hash2.TransformFinalBlock(m_hash1.Hash, 0, m_hash1.Hash.Length);
            // Clearing the flag lets the next message re-initialise m_hash1 and allows the key to
            // be set again.
            m_hashing = false;
            return m_hash2.Hash;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            try
            {
                Array.Clear(m_inner, 0, m_inner.Length);
                Array.Clear(m_outer, 0, m_outer.Length);
            }
            finally
            {
                if (disposing)
                {
                    if (m_hash1 != null)
                    {
                        m_hash1.Clear();
                    }

                    if (m_hash2 != null)
                    {
                        m_hash2.Clear();
                    }
                }
            }
        }

        private const int blockSizeValue = 64;

        private HashAlgorithm m_hash1 = new SHA256CryptoServiceProvider();
        private HashAlgorithm m_hash2 = new SHA256CryptoServiceProvider();
        private bool m_hashing = false;
        private byte[] m_inner = new byte[blockSizeValue];
        private byte[] m_outer = new byte[blockSizeValue];
    }
}
