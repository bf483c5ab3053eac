/*
 * Creates points either on a remote media server or in this process, completing an Operation with
 * the new Point either way.
 */
using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>creates terminations and connections</summary>
    public class PointsCreator : IPointsCreator
    {
        readonly SoftswitchKernel ssk;

        public PointsCreator(SoftswitchKernel ssk)
        {
            this.ssk = ssk;
        }

        public IAsyncResult BeginCreatePoint(
            string newPointName, 
            Point.ReferenceHolder initialReferenceHolder, 
            AsyncWaiting.IClockSource asyncWaitingClockSource,

            IMediaProcessorLocation location, 
            PlayerDescription playerDescription,
            RecorderDescription recorderDescription, 
            PayloadType forcedCodec, PayloadType desiredCodec, 
            AsyncCallback userCallback)
        {
            if (location == null) throw new ArgumentNullException("location");
            if (initialReferenceHolder == null) throw new ArgumentNullException("initialReferenceHolder");

            Operation op = new Operation(userCallback);

            StaticObjects.ReportMainThreadIsAlive();

            // A remote location is used only when useMediaServer is unset or true; otherwise even
            // a remote location gets an inprocess point.
            if ((location is RemoteMediaServerPoint.Location) && (StaticObjects.useMediaServer ?? true))
            {  // remote point

                RemoteMediaServerPoint.Location rmpl = (RemoteMediaServerPoint.Location)location;

                rmpl.BeginCreatePointOnThisMediaServer(
                    ssk, initialReferenceHolder, asyncWaitingClockSource,
                    newPointName, forcedCodec, desiredCodec,
                    delegate(IAsyncResult ar)
                    {
                        StaticObjects.ReportMainThreadIsAlive();
                        // A failure is recorded on op and logged, and op.DoCallback still runs, so
                        // the caller is always completed and learns of the error from
                        // EndCreatePoint.
                        try
                        {
                            Point remoteMediaServerPoint = rmpl.EndCreatePointOnThisMediaServer(ar);

                            op.returnedValue = remoteMediaServerPoint;
                        }
                        catch (Exception ex)
                        {
                          op.OnException(ex);
                          Logs.WriteError(ex.ToString());
                        }

                        StaticObjects.ReportMainThreadIsAlive();
                        op.DoCallback();
                    }
                );
            }
            else
            {   // inprocess point
                StaticObjects.ReportMainThreadIsAlive();
                // Built synchronously, so the operation completes before BeginCreatePoint returns.
                InprocessPoint termination = new InprocessPoint(
                  newPointName, initialReferenceHolder, ssk, StaticObjects.DefaultSettings, forcedCodec, desiredCodec,
                  null
                );

                op.returnedValue = termination;
                StaticObjects.ReportMainThreadIsAlive();
                op.DoCallback();
            }

            StaticObjects.ReportMainThreadIsAlive();
            return op;
        }

        /// <returns>allways returns non-null</returns>
        public Point EndCreatePoint(IAsyncResult ar)
        {
            try
            {
                return (Point)Operation.End(ar);
            }
            catch (Exception ex)
            {
                // Errors are logged here and rethrown to the caller.
                Logs.WriteError(ex.ToString());
                throw ex;
            }
        }
    }
}
