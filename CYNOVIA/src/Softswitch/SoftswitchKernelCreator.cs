/*
 * Creates, publishes and tears down one SoftswitchKernel and exposes it to COM callers through
 * IMediaConnection. Creation and disposal run as delegates on the shared StaticObjects.Processor
 * queue, after StaticObjects is initialized from the settings file. Callers of BeginGetSSK are
 * parked in getSSKOperations until creation finishes, and the creation callback completes them.
 * CreateSync wraps BeginCreate for callers that must block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using CYNOVIA.KernelAbstractionLayer;
using System.Runtime.ExceptionServices;
using CYNOVIA.RFC2327;
using System.ServiceModel;

namespace CYNOVIA.Softswitch
{
    [ComVisible(true), Guid("F01D1B67-424B-49a6-A006-3A64D495BB5C")]
    public class SoftswitchKernelCreator : IMediaConnection, IDisposable
    {
        void IMediaConnection.Connect(IMediaEventSink eventSink)
        {
            // Starts creation with a fixed settings file, an empty log name, the callback queue
            // enabled and no user callback.
            BeginCreate(eventSink, null, false, "is_al_sip_settings.xml", "", true, null, null);
        }

        public IAsyncResult BeginCreate(IMediaEventSink eventSink, IMediaGatewayController optionalMgc, bool createAudioDevice, string settingsFileName, string logName, bool enableCallbackQueue, IGui gui, AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);

            // ssk is set only once creation completes, so this rejects only a kernel that already
            // exists.
            if (ssk != null)
            {
                throw new InvalidOperationException();
            }

            // Settings and logs must exist before the log line below and before anything is
            // queued.
            StaticObjects.Initialize(settingsFileName, logName);

            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info,
              "creating SoftswitchKernel...  enableCallbackQueue = {0}", enableCallbackQueue);

            StaticObjects.Processor.Enqueue(
                delegate
                {
                    try
                    {
                        ssk = new SoftswitchKernel(eventSink, optionalMgc, createAudioDevice, enableCallbackQueue, gui,

                          delegate(SoftswitchKernel ssk)
                          {
                              // With no user callback, op is not completed here; the kernel is
                              // then reached through BeginGetSSK.
                              if (userCallback != null)
                              {
                                  op.DoCallback(ssk);
                              }

                              // Callers of BeginGetSSK that arrived before the kernel existed are
                              // completed here, once, and then dropped. The kernel is published under
                              // the same lock, so a later BeginGetSSK completes at once.
                              List<Operation> waiting;
                              lock (getSSKOperations)
                              {
                                  this.ssk = ssk;
                                  waiting = new List<Operation>(getSSKOperations);
                                  getSSKOperations.Clear();
                              }
                              foreach (Operation aget in waiting)
                              {
                                  aget.DoCallback(ssk);
                              }
                          });
                    }
                    catch (Exception exc)
                    {
                        // a kernel that cannot be created is reported to the caller
                        op.DoCallbackWithException(exc);
                    }
                });

            return op;
        }

        /// <summary>throws exception to notify about unsuccessfull SSK create process.</summary>
        public SoftswitchKernel EndCreate(IAsyncResult ar)
        {
            return (SoftswitchKernel)Operation.End(ar);
        }

        static readonly TimeSpan creationTimeout = new TimeSpan(0, 0, 20);

        /// <summary>blocks invoking thread while trying to create and start SSK and all its modules and components</summary>
        public SoftswitchKernel CreateSync(
            string settingsFileName, 
            string logNamePrefix, 
            IMediaEventSink optionalEventSink,
            IMediaGatewayController optionalMgc, 
            bool createAudioDevice,
            IGui gui
            )
        {
            EventWaitHandle eventHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            SoftswitchKernel createdSSK = null;
            Exception creationException = null;
            // The callback queue is disabled here; the completion callback sets the wait handle,
            // also when EndCreate throws, so this blocks until creation reports back.
            BeginCreate(optionalEventSink, optionalMgc, createAudioDevice, settingsFileName, logNamePrefix, false,
                gui, ar => { try { createdSSK = EndCreate(ar); } catch (Exception exc) { creationException = exc; } eventHandle.Set(); });
            // WaitOne with no timeout only returns true, so this branch never throws; a failed
            // creation surfaces as the exception of EndCreate, thrown again here.
            if (!eventHandle.WaitOne())
            {
                throw new Exception("cannot create SSK");
            }
            if (creationException != null)
            {
                // A creation failure reaches the CreateSync caller as the exception from
                // EndCreate.
                throw creationException;
            }
            if (createdSSK == null)
            {
                throw new Exception();
            }

            return createdSSK;
        }


        public void Dispose()
        {
            // Disconnect is skipped when no kernel exists.
            if (ssk != null)
            {
                Disconnect();
            }
        }

        public void Disconnect()
        {
            Logs.WriteToLog(LogModule.ssk, this, LogLevel.Info,
              "destroying SoftswitchKernel...");

            try
            {
                if (ssk == null)
                {
                    throw new InvalidOperationException("softswitch is not created");
                }

                // The kernel is disposed on the processor queue, while StaticObjects.Dispose is
                // called right after enqueuing, without waiting for the delegate.
                StaticObjects.Processor.Enqueue(
                    delegate 
                    {
                        // Checked again because ssk can change between enqueuing and running.
                        if (ssk == null)
                        {
                            throw new InvalidOperationException();
                        }

                        ssk.Dispose();
                        ssk = null;    
                    }
                  );

                StaticObjects.Dispose();
            }
            catch (Exception ex)
            {
                // Failures, including a missing kernel, are logged rather than thrown.
                Logs.OnException(ex, null);
            }

        }

        void IMediaConnection.GetVersionInfo()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        IMediaControl IMediaConnection.GetMediaControl()
        {
            // Wraps whatever ssk holds now, which is null before creation completes.
            return new MediaControlWrapper(ssk);
        }

        SoftswitchKernel ssk;
        /// <summary>
        /// Also the lock under which ssk is published, so a waiter is either parked here or sees
        /// the kernel.
        /// </summary>
        readonly List<Operation> getSSKOperations = new List<Operation>();
        
        public IAsyncResult BeginGetSSK(AsyncCallback userCallback)
        {
            Operation op = new Operation(userCallback);

            lock (getSSKOperations)
            {
                if (ssk == null)
                {
                    getSSKOperations.Add(op);
                    return op;
                }
            }
            // Completed outside the lock, so the user callback never runs while the lock is held.
            op.DoCallback(ssk);

            return op;
        }

        public SoftswitchKernel EndGetSSK(IAsyncResult ar)
        {
            return (SoftswitchKernel)Operation.End(ar);
        }
    }
}
