/*
 * Declares a class implementing the IAsyncResult contract through its four properties: AsyncState,
 * AsyncWaitHandle, CompletedSynchronously and IsCompleted. Reading any of them throws
 * NotImplementedException, so none of them gives a value.
 */
using System;
using System.Threading;

namespace CYNOVIA.Mgcp.Implementation
{
    public class AsyncResult : IAsyncResult
    {
        public object AsyncState
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public WaitHandle AsyncWaitHandle
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public bool CompletedSynchronously
        {
            get
            {
                throw new NotImplementedException();
            }
        }
        public bool IsCompleted
        {
            get
            {
                throw new NotImplementedException();
            }
        }
    }
}
