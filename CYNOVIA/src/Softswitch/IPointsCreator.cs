/*
 * Declares how points are created at a media processor location through an asynchronous Begin/End
 * pair. BeginCreatePoint starts the creation and reports through userCallback, and EndCreatePoint,
 * given the IAsyncResult from BeginCreatePoint, returns the new point.
 */
using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Creates points at a given media processor location.
    /// </summary>
    public interface IPointsCreator
    {
        IAsyncResult BeginCreatePoint(
            string newPointName,
            Point.ReferenceHolder initialReferenceHolder,
            AsyncWaiting.IClockSource asyncWaitingClockSource,
            IMediaProcessorLocation location,
            PlayerDescription playerDescription,
            RecorderDescription recorderDescription,
            PayloadType forcedCodec, PayloadType desiredCodec,
            AsyncCallback userCallback);

        /// <returns>allways returns non-null</returns>
        Point EndCreatePoint(IAsyncResult ar);
    }
}
