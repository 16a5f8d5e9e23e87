using System;
using System.Collections;


namespace EnterpriseDT.Util.Socks
{
	/// <summary>
	/// Encapsulates a collection of
	/// <a href="Socks5AuthMethod.html">Socks5AuthMethod</a>. The format of the collection is of
	/// a list of classes for authentication methods, each of which are respsonsible
	/// for negotiating the connection as per their authentication method.
	/// </summary>
	[System.Reflection.DefaultMember("Item")]
	public class Socks5AuthMethodCollection : IEnumerable
	{
		/// <summary>
		/// Keyed by method code, so there is at most one method per code. Enumeration order follows
		/// the Hashtable, not the order of insertion.
		/// </summary>
		private System.Collections.Hashtable methods =
			new Hashtable();

		/// <summary>
		/// Create a new Socks5AuthMethodCollection.
		/// </summary>
		public Socks5AuthMethodCollection()
		{
		}

		/// <summary>
		/// Removes all of the Socks5AuthMethods in the collection.
		/// </summary>
		public void Clear()
		{
			methods.Clear();
		}

		/// <summary>
		/// Get the count of the Socks5AuthMethods in the collection.
		/// </summary>
		public int Count
		{
			get
			{
				return methods.Count;
			}
		}

		/// <summary>
		/// Add a Socks5AuthMethod to the collection.
		/// </summary>
		/// <param name="authMethod">
		/// The Socks5AuthMethod to add to the collection. Must be unique.
		/// </param>
		public void Add(Socks5AuthMethod authMethod)
		{
			// A duplicate code throws instead of replacing the existing method.
			if (methods.Contains(authMethod.Code))
			{
                throw new SocksException("A Socks5AuthMethod with the code {0} already exists.",
					authMethod.Code);
			}

			methods[authMethod.Code] = authMethod;
		}

		/// <summary>
		/// Remove a Socks5AuthMethod from the collection.
		/// </summary>
		/// <param name="authMethod">
		/// The Socka5AuthMethod to remove from the collection.
		/// </param>
		public void Remove(Socks5AuthMethod authMethod)
		{
			object keyToRemove = null;
			// Methods are matched by reference, so an equal but different instance is not removed.
			// Removing a method that is not present does nothing.
			foreach (object key in methods.Keys)
			if ((Socks5AuthMethod)methods[key] == authMethod)
			{
				keyToRemove = key;
				break;
			}
			if (keyToRemove != null)
				methods.Remove(keyToRemove);
		}

		internal bool ContainsCode(byte code)
		{
			return methods.ContainsKey(code);
		}

		internal Socks5AuthMethod GetMethodByCode(byte code)
		{
			// Returns null for a code that is not in the collection.
			return (Socks5AuthMethod)methods[code];
		}

		/// <summary>
		/// Get an enumeration of the Socks5AuthMethod object
		/// in the collection.
		/// </summary>
		/// <returns>An enumeration of the Socks5AuthMethod objects
		/// in the collection.</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return methods.Values.GetEnumerator();
		}
	}
}
