/*
 * Wraps a T.38 fax library for SDP-negotiated calls. It checks whether a remote offer carries an
 * image stream, builds the local offer or answer with a fresh UDP port and fixed T.38 attributes,
 * and starts a fax session between the two. The library is created with this wrapper as its user,
 * so the library logs through WriteToLog. Each session is a Session object that polls the library
 * session on the shared one-second timer and reports the outcome to the caller's handler.
 */
using System;
using System.Collections.Generic;
using CYNOVIA.RFC2327;
using System.Runtime.InteropServices;
using CYNOVIA.T38Termination;

namespace CYNOVIA
{
    [ComVisible(false)]
    public class FaxServerWrapperNew : IDisposable, IFaxLibraryUser
    {
        /// <summary>
        /// Only the first stream is examined: it must be image media with a nonzero port, since
        /// port zero marks a rejected stream in SDP; an offer with no streams yields false.
        /// </summary>
        public static bool CanProcessSDPOffer(SessionDescription offer)
        {
            return offer.streams.Count > 0
                && offer.streams[0].MediaType == MediaType.image
                && offer.streams[0].port != 0;
        }

        private IFaxLibrary library;

        public FaxServerWrapperNew()
        {
            library = T38TerminationDll.CreateFaxLibrary(this);
        }

        public void Dispose()
        {
            if (library != null)
            {
                library.Destroy();
                // The reference is released only when the library is a COM wrapper; clearing the
                // field makes a second Dispose do nothing.
                if (library != null && Marshal.IsComObject(library)) Marshal.ReleaseComObject(library);
                library = null;
            }
        }

        public IAsyncResult BeginGetLocalSdpOfferOrAnswer(string faxSessionName, AsyncCallback userCallback)
        {
            // The offer is built inside this call and handed to op.DoCallback before returning;
            // EndGetLocalSdpOfferOrAnswer casts the stored result back.
            Operation op = new Operation(userCallback);
            op.DoCallback(new T38OfferOrAnswer(faxSessionName));
            return op;
        }

        public T38OfferOrAnswer EndGetLocalSdpOfferOrAnswer(IAsyncResult ar)
        {
            return (T38OfferOrAnswer)Operation.End(ar);
        }

        public class T38OfferOrAnswer : SessionDescription
        {
            static int MinPort { get { return StaticObjects.GetSettingsIntValue(SettingsNames.T38LocalMinPort, 12000); } }

            static int? localPortCounter;

            /// <summary>
            /// Hands out ports in rising order and rereads both limits on each call. With the
            /// defaults the first call returns 12000 and the next 12001; after 14000 the counter
            /// reaches 14001, exceeds the maximum and wraps to 12000.
            /// </summary>
            static int NewLocalPort
            {
                get
                {
                    if (!localPortCounter.HasValue)
                    {
                        localPortCounter = MinPort;
                    }
                    else
                    {
                        localPortCounter = localPortCounter + 1;
                    }

                    int maxPort = StaticObjects.GetSettingsIntValue(SettingsNames.T38LocalMaxPort, 14000);
                    if (localPortCounter.Value > maxPort)
                    {
                        localPortCounter = MinPort;
                    }

                    return localPortCounter.Value;
                }
            }

            readonly string text;

            public T38OfferOrAnswer(string name)
                : base(name)
            {
                // One image stream with no payload types, bound to the local address and the next
                // port; the attribute lines fix the T.38 parameters offered.
                MediaStreamDescription mediaStreamDescription
                  = new MediaStreamDescription(MediaType.image, new List<PayloadType>(),
                    SessionDescription.LocalIpAddress, NewLocalPort, false);
                streams.Add(mediaStreamDescription);

                mediaStreamDescription.AttributeLines.Add("a=T38FaxRateManagement:transferredTCF");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxVersion:0");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxTranscodingMMR:0");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxUdpEC:t38UDPRedundancy");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxFillBitRemoval:0");
                mediaStreamDescription.AttributeLines.Add("a=T38MaxBitRate:14400");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxMaxBuffer:400");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxMaxDatagram:400");
                mediaStreamDescription.AttributeLines.Add("a=T38FaxTranscodingJBIG:0");
            }
        }

        /// <summary>
        /// Only the first stream of each description supplies address and port, and sendOrReceive
        /// true sends the file while false receives into it. Disposing the returned Session
        /// destroys the library session and stops its polling.
        /// </summary>
        public IDisposable BeginFaxSession(
            T38OfferOrAnswer localSdpOffer, 
            bool sendOrReceive, 
            string faxFileName, 
            SessionDescription remoteSDP, 
            FaxSessionFinishedEventHandler faxSessionFinishedEventHandler)
        {
            if (faxFileName == null) throw new ArgumentNullException();

            // Created first because the library gets it as the event handler, and its constructor
            // subscribes to the timer.
            Session session = new Session(localSdpOffer.Name, faxSessionFinishedEventHandler);

            try
            {
                session.session = library.CreateT38Session(localSdpOffer.Name, session, 
                    sendOrReceive ? FaxSessionMode.Send : FaxSessionMode.Receive,
                    faxFileName,
                    localSdpOffer.streams[0].ConnectionData.Address, localSdpOffer.streams[0].port,
                    remoteSDP.streams[0].ConnectionData.Address, remoteSDP.streams[0].port,
                    null, /* localIdent */
                    null, /* remoteIdent */
                    false /* use ipv6 */
                );
            }
            catch
            {
                // the session is not handed out, so it leaves the one-second timer here
                session.Dispose();
                throw;
            }


            return session;
        }


        class Session : IT38SessionEventHandler, IDisposable
        {
            public IT38Session session;

            readonly FaxSessionFinishedEventHandler faxSessionFinishedEventHandler;
            readonly string name;

            public Session(string name, FaxSessionFinishedEventHandler faxSessionFinishedEventHandler)
            {
                this.name = name;
                this.faxSessionFinishedEventHandler = faxSessionFinishedEventHandler;
                StaticObjects.Processor.TimerOn1s += processor_TimerOn1s;

                Logs.WriteToLog(LogModule.fax, this, LogLevel.Debug, ">> FaxServerWrapper.Session.ctor()");
            }

            public override string ToString()
            {
                return name;
            }

            public void Dispose()
            {
                Logs.WriteToLog(LogModule.fax, this, LogLevel.Debug, ">> FaxServerWrapper.Session.Dispose()");
                if (session != null)
                {
                    session.Destroy();

                    if (session != null && Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
                    session = null;
                }
                // This also runs when no library session was assigned, as on the failure path of
                // BeginFaxSession.
                StaticObjects.Processor.TimerOn1s -= processor_TimerOn1s;
            }

            public void OnDestroyed(bool suceeded, string cause)
            {
                // Everything is released and the timer unsubscribed before the handler learns the
                // result.
                Dispose();
                faxSessionFinishedEventHandler(suceeded, cause);
            }

            void processor_TimerOn1s()
            {
                if (session != null)
                {
                    session.PollEvents();
                }
            }

        }

        public delegate void FaxSessionFinishedEventHandler(bool succeeded, string statusText);

        void IFaxLibraryUser.WriteToLog(string module, string objectName, string message, bool isError, bool isWarning)
        {
            // Error wins over warning when both flags are set, and trailing newlines from the
            // library's messages are trimmed.
            Logs.WriteToLog(module, objectName, isError ? LogLevel.Error : isWarning ? LogLevel.Warning : LogLevel.Debug, message.TrimEnd('\n'));
        }
    }
}
