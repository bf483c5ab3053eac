/*
 * Asynchronous Begin/End pair for fetching a Point; EndGetPoint takes the IAsyncResult that
 * BeginGetPoint returned.
 */
using System;

namespace CYNOVIA.Softswitch
{
    public interface ITermWithPoint
    {
        bool IsDisposed { get; }
        IAsyncResult BeginGetPoint(AsyncCallback userCallback);
        Point EndGetPoint(IAsyncResult ar);
        string ObjectName { get; }
    }
}
