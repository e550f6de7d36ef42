// Stand-in for Lextm.SharpSnmpLib.Security and the SharpSnmpLib BouncyCastle providers: USM key localization (RFC 3414/7860), HMAC authentication, DES-CBC and AES-CFB privacy (RFC 3826) on System.Security.Cryptography.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
        /// <summary>Length of the truncated HMAC carried in msgAuthenticationParameters (0: none).</summary>
        int DigestLength { get; }
        byte[] ComputeHash(byte[] message, OctetString engineId);
        byte[] PasswordToKey(byte[] password, byte[] engineId);
    }

    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }
        /// <summary>A fresh msgPrivacyParameters value for an outgoing message (empty: no privacy).</summary>
        OctetString Salt { get; }
        byte[] Encrypt(byte[] data, SecurityParameters parameters);
        byte[] Decrypt(byte[] data, SecurityParameters parameters);
    }

    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
        private DefaultAuthenticationProvider() { }
        public int DigestLength => 0;
        public byte[] ComputeHash(byte[] message, OctetString engineId) => new byte[0];
        public byte[] PasswordToKey(byte[] password, byte[] engineId) => new byte[0];
    }

    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) { AuthenticationProvider = auth ?? DefaultAuthenticationProvider.Instance; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public OctetString Salt => OctetString.Empty;
        public byte[] Encrypt(byte[] data, SecurityParameters parameters) => data;
        public byte[] Decrypt(byte[] data, SecurityParameters parameters) => data;
    }

    /// <summary>HMAC-based USM authentication with a given hash function.</summary>
    public abstract class HashAuthenticationProvider : IAuthenticationProvider
    {
        private readonly byte[] _password;
        private readonly ConcurrentDictionary<string, byte[]> _keys = new ConcurrentDictionary<string, byte[]>();

        protected HashAuthenticationProvider(OctetString phrase, int digestLength)
        {
            if (phrase == null) throw new ArgumentNullException(nameof(phrase));
            _password = phrase.GetRaw();
            DigestLength = digestLength;
        }

        public int DigestLength { get; }
        protected abstract HashAlgorithm CreateHash();
        protected abstract HMAC CreateHmac(byte[] key);

        public byte[] PasswordToKey(byte[] password, byte[] engineId)
        {
            if (password.Length == 0) throw new ArgumentException("empty pass phrase", nameof(password));
            byte[] ku;
            using (var hash = CreateHash())
            {
                // RFC 3414 A.2: hash one megabyte of the repeated pass phrase.
                var chunk = new byte[64];
                var index = 0;
                for (var count = 0; count < 1048576; count += 64)
                {
                    for (var i = 0; i < 64; i++) chunk[i] = password[index++ % password.Length];
                    hash.TransformBlock(chunk, 0, 64, null, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                ku = hash.Hash;
            }
            using (var hash = CreateHash())
            {
                return hash.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
            }
        }

        internal byte[] LocalizedKey(OctetString engineId)
            => _keys.GetOrAdd(engineId.ToHexString(), _ => PasswordToKey(_password, engineId.GetRaw()));

        public byte[] ComputeHash(byte[] message, OctetString engineId)
        {
            using (var hmac = CreateHmac(LocalizedKey(engineId)))
            {
                return hmac.ComputeHash(message).Take(DigestLength).ToArray();
            }
        }
    }

    public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
    {
        public MD5AuthenticationProvider(OctetString phrase) : base(phrase, 12) { }
        protected override HashAlgorithm CreateHash() => MD5.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACMD5(key);
    }

    public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA1AuthenticationProvider(OctetString phrase) : base(phrase, 12) { }
        protected override HashAlgorithm CreateHash() => SHA1.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
    }

    public sealed class SHA256AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA256AuthenticationProvider(OctetString phrase) : base(phrase, 24) { }
        protected override HashAlgorithm CreateHash() => SHA256.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA256(key);
    }

    public sealed class SHA384AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA384AuthenticationProvider(OctetString phrase) : base(phrase, 32) { }
        protected override HashAlgorithm CreateHash() => SHA384.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA384(key);
    }

    public sealed class SHA512AuthenticationProvider : HashAuthenticationProvider
    {
        public SHA512AuthenticationProvider(OctetString phrase) : base(phrase, 48) { }
        protected override HashAlgorithm CreateHash() => SHA512.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA512(key);
    }

    /// <summary>Shared part of DES/AES privacy: the localized privacy key and the salt counter.</summary>
    public abstract class KeyedPrivacyProvider : IPrivacyProvider
    {
        private readonly byte[] _phrase;
        private long _salt = new Random().Next();

        protected KeyedPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            _phrase = (phrase ?? throw new ArgumentNullException(nameof(phrase))).GetRaw();
            AuthenticationProvider = auth ?? throw new ArgumentNullException(nameof(auth));
            if (!(auth is HashAuthenticationProvider)) throw new ArgumentException("privacy needs an authentication provider", nameof(auth));
        }

        public IAuthenticationProvider AuthenticationProvider { get; }
        protected abstract int SaltLength { get; }

        public OctetString Salt
        {
            get
            {
                var value = Interlocked.Increment(ref _salt);
                var bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                return new OctetString(bytes.Skip(8 - SaltLength).ToArray());
            }
        }

        /// <summary>The privacy key localized to the engine, extended by hashing when the cipher needs more bytes (Blumenthal).</summary>
        protected byte[] Key(OctetString engineId, int length)
        {
            var auth = (HashAuthenticationProvider)AuthenticationProvider;
            var key = auth.PasswordToKey(_phrase, engineId.GetRaw()).ToList();
            using (var sha = (HashAlgorithm)(key.Count == 16 ? (HashAlgorithm)MD5.Create() : key.Count == 20 ? SHA1.Create() : key.Count == 32 ? SHA256.Create() : key.Count == 48 ? (HashAlgorithm)SHA384.Create() : SHA512.Create()))
            {
                while (key.Count < length) key.AddRange(sha.ComputeHash(key.ToArray()));
            }
            return key.ToArray();
        }

        protected static byte[] Int32Bytes(int value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        public abstract byte[] Encrypt(byte[] data, SecurityParameters parameters);
        public abstract byte[] Decrypt(byte[] data, SecurityParameters parameters);
    }

    /// <summary>CBC-DES privacy (RFC 3414 8.1.1).</summary>
    public class DESPrivacyProvider : KeyedPrivacyProvider
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }
        protected override int SaltLength => 8;

        private ICryptoTransform Transform(SecurityParameters parameters, bool encrypt)
        {
            var key = Key(parameters.EngineId, 16);
            var salt = parameters.PrivacyParameters.GetRaw();
            if (salt.Length != 8) throw new SnmpException("invalid DES privacy parameters");
            var iv = new byte[8];
            for (var i = 0; i < 8; i++) iv[i] = (byte)(key[8 + i] ^ salt[i]);
            var des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            var desKey = key.Take(8).ToArray();
            return encrypt ? des.CreateEncryptor(desKey, iv) : des.CreateDecryptor(desKey, iv);
        }

        public override byte[] Encrypt(byte[] data, SecurityParameters parameters)
        {
            var padded = new byte[(data.Length + 7) / 8 * 8];
            Buffer.BlockCopy(data, 0, padded, 0, data.Length);
            using (var t = Transform(parameters, true)) return t.TransformFinalBlock(padded, 0, padded.Length);
        }

        public override byte[] Decrypt(byte[] data, SecurityParameters parameters)
        {
            var length = data.Length / 8 * 8;
            using (var t = Transform(parameters, false)) return t.TransformFinalBlock(data, 0, length);
        }
    }

    /// <summary>CFB128-AES privacy (RFC 3826), built on AES-ECB so that any key size and platform works.</summary>
    public class AESPrivacyProvider : KeyedPrivacyProvider
    {
        private readonly int _keyBytes;
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : this(phrase, auth, 16) { }
        protected AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyBytes) : base(phrase, auth) { _keyBytes = keyBytes; }
        protected override int SaltLength => 8;

        private byte[] Cfb(byte[] data, SecurityParameters parameters, bool encrypt)
        {
            var key = Key(parameters.EngineId, _keyBytes).Take(_keyBytes).ToArray();
            var salt = parameters.PrivacyParameters.GetRaw();
            if (salt.Length != 8) throw new SnmpException("invalid AES privacy parameters");
            var register = Int32Bytes(parameters.EngineBoots.ToInt32()).Concat(Int32Bytes(parameters.EngineTime.ToInt32())).Concat(salt).ToArray();
            var output = new byte[data.Length];
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (var ecb = aes.CreateEncryptor(key, null))
                {
                    var stream = new byte[16];
                    for (var offset = 0; offset < data.Length; offset += 16)
                    {
                        ecb.TransformBlock(register, 0, 16, stream, 0);
                        var n = Math.Min(16, data.Length - offset);
                        for (var i = 0; i < n; i++) output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
                        register = (encrypt ? output : data).Skip(offset).Take(16).ToArray();
                    }
                }
            }
            return output;
        }

        public override byte[] Encrypt(byte[] data, SecurityParameters parameters) => Cfb(data, parameters, true);
        public override byte[] Decrypt(byte[] data, SecurityParameters parameters) => Cfb(data, parameters, false);
    }

    public class AES192PrivacyProvider : AESPrivacyProvider
    {
        public AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 24) { }
    }

    public class AES256PrivacyProvider : AESPrivacyProvider
    {
        public AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth, 32) { }
    }

    /// <summary>User name to privacy provider table used when decoding v3 messages.</summary>
    public sealed class UserRegistry
    {
        private readonly Dictionary<OctetString, IPrivacyProvider> _users = new Dictionary<OctetString, IPrivacyProvider>();

        public UserRegistry()
        {
            _users[OctetString.Empty] = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
        }

        public UserRegistry Add(OctetString userName, IPrivacyProvider privacy)
        {
            lock (_users) _users[userName ?? throw new ArgumentNullException(nameof(userName))] = privacy ?? throw new ArgumentNullException(nameof(privacy));
            return this;
        }

        public IPrivacyProvider Find(OctetString userName)
        {
            lock (_users) return _users.TryGetValue(userName, out var privacy) ? privacy : null;
        }
    }
}

namespace Lextm.SharpSnmpLib.BouncyCastle
{
    using Lextm.SharpSnmpLib.Security;

    public sealed class BouncyCastleMD5AuthenticationProvider : HashAuthenticationProvider
    {
        public BouncyCastleMD5AuthenticationProvider(OctetString phrase) : base(phrase, 12) { }
        protected override HashAlgorithm CreateHash() => MD5.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACMD5(key);
    }

    public sealed class BouncyCastleSHA1AuthenticationProvider : HashAuthenticationProvider
    {
        public BouncyCastleSHA1AuthenticationProvider(OctetString phrase) : base(phrase, 12) { }
        protected override HashAlgorithm CreateHash() => SHA1.Create();
        protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
    }

    public sealed class BouncyCastleDESPrivacyProvider : DESPrivacyProvider
    {
        public BouncyCastleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }
    }

    public sealed class BouncyCastleAESPrivacyProvider : AESPrivacyProvider
    {
        public BouncyCastleAESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }
    }

    public sealed class BouncyCastleAES192PrivacyProvider : AES192PrivacyProvider
    {
        public BouncyCastleAES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }
    }

    public sealed class BouncyCastleAES256PrivacyProvider : AES256PrivacyProvider
    {
        public BouncyCastleAES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth) { }
    }
}
