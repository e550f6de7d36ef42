using System;
using System.Collections.Generic;
using System.Threading;

namespace ElteLix.Library
{
    /// <summary>
    /// Defines an asynchronous result Implemented by BeginXXX methods.
    /// </summary>
    public abstract class AsyncResultBase : IAsyncResult
    {
        #region ThreadContext

        // Callback recursion starts to happen when the AsyncResult is completed synchronously and
        // the caller chooses to complete the EndInvoke from the callback. To prevent recursion from
        // becoming a problem, we delegate the callback to a worker thread beyond a certain depth.
        // Additionally, we need to protect against cases when the AsyncResult completes synchronously 
        // but the EndInvoke is done from a different thread (odd, but legal).

        private class ThreadContext
        {
            /// <summary>
            /// Number of user callbacks currently nested on this thread's stack.
            /// </summary>
            public int CallbacksInProgress { get; set; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Each thread keeps its own depth, so deep nesting on one thread does not push other
        /// threads' callbacks to the pool.
        /// </summary>
        [ThreadStatic]
        private static AsyncResultBase.ThreadContext threadContext;
        /// <summary>
        /// Once more than 50 callbacks are nested on one thread, the next is queued to the thread
        /// pool to bound stack depth.
        /// </summary>
        private const int MaxSynchronousCallbacks = 50;
        private AsyncCallback asyncCallback;
        private object asyncState;
        private int endInvokeCalled;
        private Dictionary<string, object> state;
        private object stateLock = new object();


        #endregion

        #region Constructors

        /// <summary>
        /// Construct an instance.
        /// </summary>
        /// <param name="asyncCallback">The user's callback.</param>
        /// <param name="asyncState">The user's state.</param>
        protected AsyncResultBase(AsyncCallback asyncCallback, object asyncState)
        {
            this.asyncCallback = asyncCallback;
            this.asyncState = asyncState;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the first caller waits. The return value reports whether this was the first call,
        /// not whether the wait finished within the timeout.
        /// </summary>
        public virtual bool EndInvoke(TimeSpan timeout)
        {
            // Atomically moves endInvokeCalled from 0 to 1, so exactly one of several concurrent
            // callers sees true.
            bool safe = (1 == Interlocked.CompareExchange(ref endInvokeCalled, 1, 0)) == false;
            if (safe && this.IsCompleted == false)
            {
                AsyncWaitHandle.WaitOne(timeout);
            }

            return safe;
        }

        public virtual bool EndInvoke()
        {
            // -1 ms is the infinite timeout for WaitOne.
            return EndInvoke(TimeSpan.FromMilliseconds(-1)); //-1 = Infinite
        }

        #endregion

        #region Protected Methods

        protected void RunUserCallback()
        {
            // The increment happens before the check and the decrement in finally, so a throwing
            // user callback does not leave the depth raised.
            ++CurrentThreadContext.CallbacksInProgress;
            try
            {
                // With 50 callbacks already nested, the 51st runs on a pool thread, which starts
                // from its own counter.
                if (CurrentThreadContext.CallbacksInProgress > MaxSynchronousCallbacks)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunUserCallback));
                }
                else
                {
                    this.RunUserCallback(null);
                }
            }
            finally
            {
                --CurrentThreadContext.CallbacksInProgress;
            }
        }
        #endregion

        #region Private Methods

        void RunUserCallback(object ignored)
        {
            if (this.asyncCallback != null)
            {
                this.asyncCallback(this);
            }
        }
        #endregion

        #region Properties
  
        /// <summary>
        /// Returns the state object.
        /// </summary>
        /// <value>The state.</value>
        public object this[string stateKey]
        {
            get
            {
                lock (stateLock)
                {
                    // An unknown key throws KeyNotFoundException from the Dictionary indexer.
                    return State[stateKey];
                }
            }

            set
            {
                lock (stateLock)
                {
                    State[stateKey] = value;
                }
            }
        }

        /// <summary>
        /// Created on first use. Nested locking from the indexer works because Monitor locks are
        /// reentrant.
        /// </summary>
        private Dictionary<string, object> State
        {
            get
            {
                lock (stateLock)
                {
                    if (this.state == null)
                    {
                        this.state = new Dictionary<string, object>();
                    }

                    return this.state;
                }
            }
        }

        #endregion

        #region IAsyncResult Members

        /// <summary>
        /// Get the user's state. 
        /// </summary>
        /// <value>The asynchronous state.</value>
        public object AsyncState
        {
            get { return this.asyncState; }
        }

        /// <summary>
        /// Get the wait handle. 
        /// </summary>
        /// <value>The async wait handle.</value>
        public abstract WaitHandle AsyncWaitHandle
        {
            get;
        }
        /// <summary>
        /// Indicates whether the operation completed synchronously.
        /// </summary>
        /// <value><c>true</c> if [completed synchronously]; otherwise, <c>false</c>.</value>
        public abstract bool CompletedSynchronously
        {
            get;
        }

        /// <summary>
        /// Indicates whether the operation completed.
        /// </summary>
        /// <value><c>true</c> if this instance is completed; otherwise, <c>false</c>.</value>
        public abstract bool IsCompleted
        {
            get;
        }
        #endregion

        #region Private Properties

        /// <summary>
        /// Created lazily because a [ThreadStatic] initializer would run only on the first thread,
        /// and every other thread starts with null.
        /// </summary>
        private static AsyncResultBase.ThreadContext CurrentThreadContext
        {
            get
            {
                AsyncResultBase.ThreadContext context = threadContext;
                if (context == null)
                {
                    threadContext = context = new AsyncResultBase.ThreadContext();
                }
                return context;
            }
        }

        #endregion
    }
}
