using System;
using System.Collections.ObjectModel;
using System.Security;
using System.Text;

namespace ElteLix.Library {
	/// <summary>
	/// Subclasses supply the algorithm through Encrypt(byte[]) and Decrypt(byte[]); every string
	/// overload here converts text as UTF-16 little-endian.
	/// </summary>
	public abstract class Crypter {
		/// <summary>
		/// Initialises a new instance of the Crypter class with the
		/// default key.
		/// </summary>
		protected Crypter() : this(GetDefaultKey()) { }
		
		/// <summary>
		/// Initialises a new instance of the Crypter class.
		/// </summary>
		/// <param name="key">
		/// The key to be used for encrypting and decrypting.
		/// </param>
		protected Crypter(byte[] key) {
			this.key = key;
		}
		
		/// <summary>
		/// The result is read-only, so callers cannot append to it afterwards.
		/// </summary>
		public SecureString DecryptToSecureString(byte[] dataToDecrypt) {
			var str = new SecureString();
			var enc = new UnicodeEncoding();
			// The decrypted bytes must be UTF-16, to match what Encrypt(string) produces.
			var chars = enc.GetChars(Decrypt(dataToDecrypt));
			foreach(var chr in chars) {
				str.AppendChar(chr);
			}
			str.MakeReadOnly();
			return str; 
		}

		public string DecryptToString(byte[] dataToDecrypt) {
			var enc = new UnicodeEncoding();			
			return enc.GetString(Decrypt(dataToDecrypt));
		}

		/// <summary>
		/// Decrypts the specified data.
		/// </summary>
		/// <param name="dataToDecrypt">
		/// The encrypted data to be decrypted.
		/// </param>
		/// <returns>
		/// The decrypted data.
		/// </returns>
		public abstract byte[] Decrypt(byte[] dataToDecrypt);

		public byte[] DecryptFromBase64String(string dataToDecrypt) {
			return Decrypt(Convert.FromBase64String(dataToDecrypt));
		}

		public SecureString DecryptFromBase64StringToSecureString(string dataToDecrypt) {
			return DecryptToSecureString(Convert.FromBase64String(dataToDecrypt));
		}

		public string DecryptFromBase64StringToString(string dataToDecrypt) {
			return DecryptToString(Convert.FromBase64String(dataToDecrypt));
		}

		public byte[] Encrypt(string dataToEncrypt) {
			var enc = new UnicodeEncoding();
			return Encrypt(enc.GetBytes(dataToEncrypt));
		}

		/// <summary>
		/// Encrypts the specified data.
		/// </summary>
		/// <param name="dataToEncrypt">
		/// The unencrypted data to encrypt.
		/// </param>
		/// <returns>
		/// The encrypted data.
		/// </returns>
		public abstract byte[] Encrypt(byte[] dataToEncrypt);

		public string EncryptToBase64String(byte[] dataToEncrypt) {
			return Convert.ToBase64String(Encrypt(dataToEncrypt));
		}

		public string EncryptToBase64String(string dataToEncrypt) {
			var enc = new UnicodeEncoding();
			return EncryptToBase64String(enc.GetBytes(dataToEncrypt));
		}

		protected static byte[] GetDefaultKey() {
			// Returns a fresh copy each time, so changing one Crypter's key never alters the
			// shared default.
			var key = new byte[DefaultKey.Count];
			DefaultKey.CopyTo(key, 0);
			return key;
		}
		
		static readonly ReadOnlyCollection<byte> DefaultKey = new ReadOnlyCollection<byte>(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
		
		public byte[] Key {
			get { return key; }
			set { key = value; }
		}
		byte[] key;
	}
}
