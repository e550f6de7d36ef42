using System;
using ElteLix.Library.Properties;

namespace ElteLix.Library
{
    /// <summary>
    /// Provides helper methods for the AsyncResult class.
    /// </summary>
    public static class AsyncResultHelper
    {
        /// <summary>
        /// Performs the necessary operations to end an asynchronous operation that is represented by an IAsyncResult instance.
        /// </summary>
        /// <typeparam name="TAsyncResult">The type of the async result object being ended.</typeparam>
        /// <param name="asyncResult">The IAsyncResult instance referring to the asynchronous operation.</param>
        /// <param name="timeout">The amount of time to wait before timing out.</param>
        /// <returns>The AsyncResult object associated with the <paramref name="asyncResult" /> object.</returns>
        public static TAsyncResult EndAsyncOperation<TAsyncResult>(IAsyncResult asyncResult, TimeSpan timeout) where TAsyncResult : AsyncResultBase
        {
            // The type is checked first, so an IAsyncResult of the wrong type fails without using
            // up the single allowed EndInvoke.
            TAsyncResult tAsyncResult = ValidateAsyncResult<TAsyncResult>(asyncResult);
            // A second end call returns false here and is reported as InvalidOperationException.
            if (tAsyncResult.EndInvoke(timeout) == false)
            {
                throw new InvalidOperationException(SR.EndAsyncMethodCanOnlyBeCalledOnce);
            }

            return tAsyncResult;
        }

        /// <summary>
        /// Performs the necessary operations to end an asynchronous operation that is represented by an IAsyncResult instance.
        /// </summary>
        /// <typeparam name="TAsyncResult">The type of the async result object being ended.</typeparam>
        /// <param name="asyncResult">The IAsyncResult instance referring to the asynchronous operation.</param>
        /// <returns>The AsyncResult object associated with the <paramref name="asyncResult" /> object.</returns>
        public static TAsyncResult EndAsyncOperation<TAsyncResult>(IAsyncResult asyncResult) where TAsyncResult : AsyncResultBase
        {
            // -1 ms means wait without a time limit.
            return EndAsyncOperation<TAsyncResult>(asyncResult, TimeSpan.FromMilliseconds(-1));	//-1 = Infinite
        }

        /// <summary>
        /// Validates the parameters for the EndXXX methods that are part of the asynchronous programming pattern. 
        /// </summary>
        /// <typeparam name="TAsyncResult">The type of the async result object being validated.</typeparam>
        /// <param name="asyncResult">The IAsyncResult instance referring to the asynchronous operation.</param>
        /// <returns>The AsyncResult object associated with the <paramref name="asyncResult" /> object.</returns>
        public static TAsyncResult ValidateAsyncResult<TAsyncResult>(IAsyncResult asyncResult) where TAsyncResult : class, IAsyncResult
        {
            ArgumentValidator.ValidateArgumentNotNull("asyncResult", asyncResult);
            // The class constraint allows "as", so a mismatch gives null instead of an
            // InvalidCastException.
            TAsyncResult tAsyncResult = asyncResult as TAsyncResult;
            if (tAsyncResult == null)
            {
                throw new ArgumentException(SR.WrongAsyncResult);
            }
            return tAsyncResult;
        }
    }
}
