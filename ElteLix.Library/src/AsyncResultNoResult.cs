using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Defines an asynchronous result Implemented by BeginXXX methods.
    /// </summary>
    public class AsyncResultNoResult : AsyncResultWrapper
    {
        #region Fields

        /// <summary>
        /// Written before the Interlocked state change, so a thread that observes completion also
        /// observes the error.
        /// </summary>
        private Exception exception;
        /// <summary>
        /// Starts at 0 and is set once by SetCompleted: 1 means completed synchronously and 2 means
        /// completed asynchronously.
        /// </summary>
        private int state;
        /// <summary>
        /// Created only when AsyncWaitHandle is first requested.
        /// </summary>
        private ManualResetEvent waitHandle;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize this instance with the user's callback and state.
        /// </summary>
        /// <param name="asyncCallback">The user's callback.</param>
        /// <param name="asyncState">The user's state.</param>
        public AsyncResultNoResult(AsyncCallback asyncCallback, object asyncState)
            : base(asyncCallback, asyncState)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Wait for the asynchronous operation to complete and throw any error the operation produced.
        /// </summary>
        public override bool EndInvoke()
        {
            bool safe = base.EndInvoke();
            if (safe == true)
            {
                // Only the first caller closes the handle and rethrows the stored error.
                if (this.waitHandle != null)
                {
                    this.waitHandle.Close();
                    this.waitHandle = null;
                }

                if (this.exception != null)
                {
                    throw this.exception;
                }
            }

            return safe;
        }

        public virtual void SetCompleted(Exception asyncError, bool completedSynchronously)
        {
            this.exception = asyncError;

            // Interlocked.Exchange makes completion one-shot, and any later call finds a completed
            // state and throws.
            CompletedState oldState = (CompletedState)Interlocked.Exchange(ref state, completedSynchronously ? 1 : 2);
            if (oldState != CompletedState.NotCompleted)
            {
                throw new InvalidOperationException(SR.AsyncOperationCompletedMultipleTimes);
            }

            // The handle is set only if it already exists, because a handle created afterwards
            // starts signaled from IsCompleted.
            if (this.waitHandle != null)
            {
                this.waitHandle.Set();
            }

            this.RunUserCallback();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the wait handle.
        /// </summary>
        /// <value>The wait handle.</value>
        public override WaitHandle AsyncWaitHandle
        {
            get
            {
                if (waitHandle == null)
                {
                    bool done = IsCompleted;
                    // The handle starts signaled if the operation has already completed.
                    ManualResetEvent tmp = new ManualResetEvent(done);
                    // Only one handle can be published, and a thread that loses the race closes
                    // its own.
                    ManualResetEvent previousRW = Interlocked.CompareExchange<ManualResetEvent>(ref waitHandle, tmp, null);
                    if (previousRW != null)
                    {
                        tmp.Close();
                    }
                    else if ((done == false) && IsCompleted == true)
                    {
                        waitHandle.Set();
                    }
                }

                return waitHandle;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [completed successfully].
        /// </summary>
        /// <value><c>true</c> if [completed successfully]; otherwise, <c>false</c>.</value>
        public bool CompletedSuccessfully
        {
            get
            {
                // A null error after completion counts as success.
                return this.IsCompleted && this.Error == null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [completed synchronously].
        /// </summary>
        /// <value><c>true</c> if [completed synchronously]; otherwise, <c>false</c>.</value>
        public override bool CompletedSynchronously
        {
            get
            {
                return Thread.VolatileRead(ref state) == 1;
            }
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        /// <value>The error.</value>
        public Exception Error
        {
            get
            {
                return this.exception;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the operation has completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public override bool IsCompleted
        {
            get
            {
                return Thread.VolatileRead(ref state) != (int)CompletedState.NotCompleted;
            }
        }


        #endregion
    }
}
