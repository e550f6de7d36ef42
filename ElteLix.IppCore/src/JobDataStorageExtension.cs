/*
 * Copies a storage's whole content to or from a byte array; a null storage reads as an empty array
 * and ignores writes, while null bytes throw.
 */
using System.IO;

namespace ElteLix.IppCore {
	public static class JobDataStorageExtension {
		public static byte[] GetBytes(this IJobDataStorage storage) {
			using (var stream = storage?.OpenRead() ?? Stream.Null) {
				using (var memoryStream = new MemoryStream()) {
					stream.CopyTo(memoryStream);
					return memoryStream.ToArray();
				}
			}
		}

		public static void PutBytes(this IJobDataStorage storage, byte[] bytes) {
			if (bytes == null) throw new System.ArgumentNullException(nameof(bytes));
			if (storage == null) return;
			using (var stream = storage.OpenWrite()) {
				stream.Write(bytes, 0, bytes.Length);
			}
		}
	}
}
