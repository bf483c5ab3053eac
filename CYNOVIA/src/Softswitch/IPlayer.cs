using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// A player created on a point; the stopped handler of BeginStart gets the end of the playback.
    /// </summary>
    public interface IPlayer : IDisposable
    {
        IAsyncResult BeginStart(PlayerDescription description, AsyncCallback userCallback, OperationCompletedEventHandler stoppedHandler);

        void EndStart(IAsyncResult ar);

        IAsyncResult BeginStop(AsyncCallback userCallback);

        void EndStop(IAsyncResult ar);
    }
}
