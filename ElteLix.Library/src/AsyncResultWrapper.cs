using System;
using System.Threading;

namespace ElteLix.Library
{
    /// <summary>
    /// Defines an asynchronous result Implemented by BeginXXX methods.
    /// </summary>
    public class AsyncResultWrapper : AsyncResultBase
    {

        #region Fields

        private IAsyncResult innerAsyncResult;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize this instance with the user's callback and state.
        /// </summary>
        /// <param name="userCallback">The user's callback.</param>
        /// <param name="userState">The user's state.</param>
        public AsyncResultWrapper(AsyncCallback userCallback, object userState) : base (userCallback, userState)
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Lets a wrapper be passed straight into an inner Begin call as its callback. The inner
        /// completion is recorded, then the user's callback runs. ToAsyncCallback does the same
        /// explicitly.
        /// </summary>
        public static implicit operator AsyncCallback(AsyncResultWrapper wrapper)
        {
            return new AsyncCallback(wrapper.OnOperationCompleted);
        }

        #endregion

        #region Private Methods

        private void OnOperationCompleted(IAsyncResult result)
        {
            // The inner result is recorded before the callback runs because IsCompleted and the
            // other members forward to it.
            InnerAsyncResult = result;

            this.RunUserCallback();
        }

        public static AsyncCallback ToAsyncCallback(AsyncResultWrapper wrapper)
        {
            return new AsyncCallback(wrapper.OnOperationCompleted);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the wait handle.  
        /// </summary>
        /// <value>The wait handle.</value>
        public override WaitHandle AsyncWaitHandle
        {
            // This and the other forwarding members throw InvalidOperationException until
            // InnerAsyncResult is set.
            get { return this.InnerAsyncResult.AsyncWaitHandle; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation completed synchronously.
        /// </summary>
        /// <value><c>true</c> if [completed synchronously]; otherwise, <c>false</c>.</value>
        public override bool CompletedSynchronously
        {
            get { return this.InnerAsyncResult.CompletedSynchronously; }
        }

        /// <summary>
        /// Gets or sets the inner async result.
        /// </summary>
        /// <value>The inner async result.</value>
        /// <exception cref="InvalidOperationException">Underlying async operation did not complete.</exception>
        /// <exception cref="ArgumentNullException">The parameter is null.</exception>
        public IAsyncResult InnerAsyncResult
        {
            get
            {
                if (innerAsyncResult == null)
                {
                    throw new InvalidOperationException();
                }
                return this.innerAsyncResult;
            }

            set
            {
                // Only the first non-null value is kept and later sets are ignored.
                // CompareExchange makes the first writer win when two threads race.
                ArgumentValidator.ValidateArgumentNotNull("value", value);
                if (this.innerAsyncResult == null)
                {
                    Interlocked.CompareExchange(ref this.innerAsyncResult, value, null);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the operation completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public override bool IsCompleted
        {
            get { return this.InnerAsyncResult.IsCompleted; }
        }
        #endregion


    }
}
