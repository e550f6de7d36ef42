using System.Collections.Generic;
using System.DirectoryServices;

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// RDNList holds the RDNs of a distinguished name and gives indexed and enumerable access to them.
    /// </summary>
    public class RDNList : System.Collections.IEnumerable
    {
        #region Private data members

        private RDN[] rDNs;

        #endregion

        #region Constructors

        /// <summary>
        /// Hidden on purpose.
        /// </summary>
        internal RDNList(RDN[] rDNs)
        {
            // Keeps the caller's array by reference, so later changes to that array show through
            // this list.
            this.rDNs = rDNs;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Returns the number of RDNs in the array.
        /// </summary>
        public int Length
        {
            // Throws NullReferenceException if the list was built from a null array.
            get { return rDNs.Length; }
        }

        /// <summary>
        /// Returns the RDN at the specified index.
        /// </summary>
        public RDN this[int index]
        {
            // An index outside 0 to Length - 1 throws IndexOutOfRangeException.
            get { return rDNs[index]; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// IEnumerator support
        /// </summary>
        /// <returns>IEnumerator</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Yields RDNs in array order, typed as object.
            return rDNs.GetEnumerator();
        }
        #endregion
    }

    /// <summary>
    /// RDNComponentList holds the components of an RDN and gives indexed and enumerable access to them.
    /// </summary>
    public class RDNComponentList : System.Collections.IEnumerable
    {
        #region Private data members

        RDNComponent[] components;

        #endregion

        #region Constructors

        internal RDNComponentList(RDNComponent[] components)
        {
            // Stored by reference, not copied, as in RDNList.
            this.components = components;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Returns the number of RDNComponents in the array.
        /// </summary>
        public int Length
        {
            get { return components.Length; }
        }

        /// <summary>
        /// Returns the RDNComponent at the specified index.
        /// </summary>
        public RDNComponent this[int index]
        {
            // An index outside 0 to Length - 1 throws IndexOutOfRangeException.
            get { return components[index]; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// IEnumerator support
        /// </summary>
        /// <returns>IEnumerator</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Yields components in array order, typed as object.
            return components.GetEnumerator();
        }
        #endregion
    }
}
