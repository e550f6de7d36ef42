/*
 * Remotable base with the dispose pattern: Dispose() and the finalizer both call the overridable
 * Dispose(bool).
 */
using System;

namespace ElteLix.Library
{
    public abstract class BaseRemotable : MarshalByRefObject, IDisposable
    {
        public BaseRemotable()
        {
        }

        ~BaseRemotable()
        {
            Dispose(false);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        } 
        #endregion

        /// <summary>
        /// Returning null gives remoted instances an infinite lease, so they are not disconnected
        /// after a lease runs out.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

    }
}
