using System;

namespace CYNOVIA
{
    /// <summary>
    /// represents an asynchronous operation
    /// </summary>
    public class Operation : IAsyncResult
    {
        /// <summary>
        /// Free slot for the caller to attach its own state; this class never reads it.
        /// </summary>
        public object tag;
        public readonly string name = null;

        /// <summary>
        /// The format string is expanded once here, so ToString and log lines reuse the same text
        /// without formatting it again.
        /// </summary>
        public Operation(AsyncCallback userCallback, string format, params object[] args)
            : this(userCallback)
        {
            name = string.Format(format, args);
        }

        public Operation(AsyncCallback userCallback)
        {
            this.userCallback = userCallback;
        }

        public override string ToString()
        {
            if (name != null) return name;
            return base.ToString();
        }

        /// <summary>
        /// Passes this operation as the log object, so the entry is labelled with its name when one
        /// was given.
        /// </summary>
        public void WriteMessageToLog(LogModule module, string format, params object[] args)
        {
            Logs.WriteToLog(module, this, LogLevel.Debug, format, args);
        }

        private AsyncCallback userCallback;
        private Exception exception;
        public object returnedValue;

        /// <summary>
        /// gets the exception that occurred during async operation or NULL if there is no error
        /// </summary>
        public Exception Exception { get { return exception; } }

        /// <summary>
        /// gets a value indicating whether the asynchronous operation has ended with exception
        /// </summary>
        public bool HasException { get { return exception != null; } }

        /// <summary>
        /// stores the exception that occurred during async operation
        /// </summary>
        public void OnException(Exception exception)
        {
            this.exception = exception;
        }

        /// <summary>
        /// The callback is cleared after it runs, so repeated calls invoke it at most once. If the
        /// callback throws, it stays set and a later call runs it again.
        /// </summary>
        public void DoCallback()
        {
            if (userCallback != null)
            {
                userCallback(this);
                userCallback = null;
            }
        }
        /// <summary>
        /// stores the returned value and invokes the user's callback
        /// </summary>
        public void DoCallback(object returnedValue)
        {
            // The value is stored before the callback runs, so a callback that calls End(ar) sees
            // it.
            this.returnedValue = returnedValue;
            DoCallback();
        }

        /// <summary>
        /// stores the exception and invokes the user's callback
        /// </summary>
        public void DoCallbackWithException(Exception exc)
        {
            OnException(exc);
            DoCallback();
        }

        /// <summary>
        /// throws exception that occurred during async operation or it does nothing if there was no error
        /// </summary>
        public void End()
        {
            // Wraps the stored exception instead of rethrowing it, which keeps its original stack
            // trace as the inner exception.
            if (exception != null)
                throw new Exception("asynchronous operation failed", exception);
        }

        /// <summary>
        /// associates ar with its concrete type and invokes the End method on this class, then extracts the return value
        /// and returns it. DO NOT END FOR CASES THAT ar IS NOT AN INSTANCE OF Operation
        /// </summary>
        public static object End(IAsyncResult ar)
        {
            // Any other IAsyncResult yields null and is not ended or checked for errors.
            if (ar is Operation)
            {
                (ar as Operation).End();
                return (ar as Operation).returnedValue;
            }
            return null;
        }

        object IAsyncResult.AsyncState
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        bool IAsyncResult.CompletedSynchronously
        {
            get { return completedSynchronously; }
        }
        /// <summary>
        /// Public field set by the producer; it defaults to false unless the result was delivered
        /// on the calling thread.
        /// </summary>
        public bool completedSynchronously;

        bool IAsyncResult.IsCompleted
        {
            // Always true, because callers only receive this object through the callback, after
            // completion.
            get { return true; }
        }
    }
}
