using System;
using System.Diagnostics.CodeAnalysis;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Provides a concrete implementation of AsyncResultNoResult.
    /// </summary>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    public class AsyncResult<TResult> : AsyncResultNoResult
    {
        #region Fields

        /// <summary>
        /// Written only by the TResult overload of SetCompleted and read only through Result.
        /// </summary>
        private TResult operationResult;

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize this instance with the user's callback and state.
        /// </summary>
        /// <param name="asyncCallback">The user's callback.</param>
        /// <param name="asyncState">The user's state.</param>
        public AsyncResult(AsyncCallback asyncCallback, object asyncState) : base(asyncCallback, asyncState)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Signals that the asynchronous operation failed with an error.
        /// </summary>
        /// <param name="asyncError">The exception to return.</param>
        /// <param name="completedSynchronously">A value indicating whether the operation completed synchronously.</param>
        [ExcludeFromCodeCoverage]
        public override void SetCompleted(Exception asyncError, bool completedSynchronously)
        {
            // A null error would mark the operation successful with no result stored, so success
            // must go through the TResult overload.
            if (asyncError == null)
            {
                throw new InvalidOperationException(SR.AsyncResultMustBeCompletedWithResultOrError);
            }

            base.SetCompleted(asyncError, completedSynchronously);
        }

        /// <summary>
        /// Signals that the asynchronous operation has completed successfully.
        /// </summary>
        /// <param name="result">The operation's result value.</param>
        /// <param name="completedSynchronously">A value indicating whether the operation completed synchronously.</param>
        public void SetCompleted(TResult result, bool completedSynchronously)
        {
            // The result is stored before the base call because that call signals waiters and runs
            // the user callback, either of which may read Result at once.
            operationResult = result;
            base.SetCompleted(null, completedSynchronously);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the result of the operation.
        /// </summary>
        /// <value>The result of the operation.</value>
        /// <exception cref="InvalidOperationException">The operation was not completed successfully.</exception>
        public TResult Result
        {
            get
            {
                // Throws both before completion and after a completion with an error.
                if (CompletedSuccessfully == false)
                {
                    throw new InvalidOperationException(SR.AsyncOperationNotCompletedSuccessfully);
                }

                return operationResult;
            }
        }
        #endregion
    }
}
