using System;
using System.Collections;
using System.Collections.Generic;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// Represents the collection of URI prefixes handled by an HttpListener.
	/// </summary>
	public class HttpListenerPrefixCollection : ICollection<string>, IEnumerable<string>, IEnumerable
	{
		HttpListener listener;
		/// <summary>
		/// Not synchronized. Start reads this list once to open its endpoints, but connections read
		/// it again for each request, so removing a prefix after Start causes "Invalid host" errors
		/// while its port stays open.
		/// </summary>
		List<string> prefixes = new List<string>();
		
		internal HttpListenerPrefixCollection (HttpListener listener)
		{
			this.listener = listener;
		}
		
		#region ICollection and IEnumerable
		/// <summary>
		/// Gets the number of prefixes contained in the collection.
		/// </summary>
		public int Count {
			get {
				return prefixes.Count;
			}
		}

		/// <summary>
		/// Gets whether the collection is read-only. (always false)
		/// </summary>
		public bool IsReadOnly {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets whether access to the collection is synchronized. (always false)
		/// </summary>
		public bool IsSynchronized {
			get {
				return false;
			}
		}

		/// <summary>
		/// Adds the given HTTP prefix. If the specified prefix exists already, nothing is done.
		/// </summary>
		public void Add(string uriPrefix)
		{
			ListenerPrefix.CheckUri(uriPrefix); //Raise exception when invalid
			
			// Duplicates are found by exact, case-sensitive string comparison, so prefixes that
			// differ only in case are both kept.
			if (prefixes.Contains(uriPrefix)) {
				return;
			}
			
			prefixes.Add(uriPrefix);
		}

		/// <summary>
		/// Removes all prefixes from the collection.
		/// </summary>
		public void Clear()
		{
			prefixes.Clear();
		}

		/// <summary>
		/// Returns whether the given prefix is contained in this collection.
		/// </summary>
		public bool Contains(string uriPrefix)
		{
			return prefixes.Contains(uriPrefix);
		}

		/// <summary>
		/// Copies the collection to a given array at the given offset.
		/// </summary>
		public void CopyTo(string[] array, int offset)
		{
			prefixes.CopyTo(array, offset);
		}
		
		/// <summary>
		/// Copies the collection to a given array at the given offset.
		/// </summary>
		public void CopyTo(Array array, int offset)
		{
			((ICollection)prefixes).CopyTo(array, offset);
		}

		/// <summary>
		/// Gets an enumerator for the collection.
		/// </summary>
		public IEnumerator<string> GetEnumerator()
		{
			return prefixes.GetEnumerator();
		}
		
		/// <summary>
		/// Gets an enumerator for the collection.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return prefixes.GetEnumerator();
		}

		/// <summary>
		/// Removes the specified prefix.
		/// </summary>
		public bool Remove(string uriPrefix)
		{
			// Remove rejects null with an exception, while Contains(null) just returns false.
			if (uriPrefix == null)
				throw new ArgumentNullException(nameof(uriPrefix));
			
			return prefixes.Remove(uriPrefix);
		}
		#endregion
	}

}
