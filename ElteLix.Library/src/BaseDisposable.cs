/*
 * Abstract dispose pattern: Dispose() and the finalizer both call the overridable Dispose(bool),
 * passing true only from an explicit call.
 */
using System;

namespace ElteLix.Library
{
    public abstract class BaseDisposable : IDisposable
    {
        public BaseDisposable()
        {
        }

        ~BaseDisposable()
        {
            Dispose(false);
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Skips finalization once disposed explicitly.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        } 
        #endregion
    }
}
