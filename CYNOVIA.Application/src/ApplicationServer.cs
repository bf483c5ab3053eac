using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    /// <summary>
    /// Runs the CallXML script of the called client for each incoming call of the softswitch,
    /// and the child sessions of &lt;run&gt;.
    /// </summary>
    public class ApplicationServer : IDisposable
    {
        const string defaultCsvFileName = "destinations.csv";

        public readonly SoftswitchKernel ssk;
        /// <summary>
        /// Null means CDRs are not written.
        /// </summary>
        public readonly CdrWriter cdrWriter;
        public readonly FileCache callXmlFileCache = new FileCache();
        readonly IDatabaseForCallXmlRuntime database;

        readonly List<Session> sessions = new List<Session>();
        int lastSessionId;

        /// <summary>
        /// One reader per CSV file, shared by all sessions, so each line is read once.
        /// </summary>
        readonly Dictionary<string, StreamReader> csvReaders = new Dictionary<string, StreamReader>();

        public ApplicationServer(SoftswitchKernel ssk)
        {
            this.ssk = ssk;
            Actions.Initialize();
            cdrWriter = new CdrWriter();
            database = new ClientFoldersDatabase(new LocalRegistrarRouter(ssk.sipModule.registerServer));
            ssk.sipModule.IncomingCallCreated += sipModule_IncomingCallCreated;
        }

        void sipModule_IncomingCallCreated(AbstractCall call)
        {
            Logs.WriteToLog(LogModule.ApplicationServer, call, LogLevel.Info, "incoming call from '{0}' to '{1}'", call.CallerId, call.CalledId);
            database.BeginGetInboundRoute(call.CallerId, call.CalledId, callXmlFileCache, ar =>
                StaticObjects.Processor.Enqueue(delegate
                {
                    OnInboundRoute(call, ar);
                }));
        }

        void OnInboundRoute(AbstractCall call, IAsyncResult ar)
        {
            AbstractClientDataForCallXmlRuntime data;
            try
            {
                data = database.EndGetInboundRoute(ar);
            }
            catch (Exception exc)
            {
                Logs.OnException(exc, call, "getting inbound route");
                if (!call.IsDisposed)
                    call.ReleaseAndDispose(StatusCode.ServerInternalError);
                return;
            }
            if (call.IsDisposed)
                return;
            if (data == null)
            {
                Logs.WriteToLog(LogModule.ApplicationServer, call, LogLevel.Info, "no client for called number '{0}': call refused", call.CalledId);
                call.ReleaseAndDispose(StatusCode.NotFound);
                return;
            }

            Session session = new Session(this, null, ++lastSessionId, new ClientRuntimeData(data), call);
            // The caller hanging up ends the session, unless the script handles "hangup".
            session.UnhandledEventRaised += (eventType, eventSubType) =>
            {
                if (eventType == "hangup")
                    session.Dispose();
            };
            call.DisposedByRemoteSide += delegate
            {
                if (!call.CallIsAnswered)
                    session.Dispose();
            };
            AddSession(session);
            ExecuteNodes(session, data.CallXml, data.CallXmlLocation);
        }

        /// <summary>
        /// Creates a child session that runs the children of runNode, and starts it after the
        /// caller returns.
        /// </summary>
        public Session CreateSession(Session parentSession, XElement runNode, Uri callXmlLocation)
        {
            Session session = new Session(this, parentSession, ++lastSessionId, parentSession.crd, null);
            AddSession(session);
            StaticObjects.Processor.Enqueue(delegate
            {
                ExecuteNodes(session, runNode, callXmlLocation);
            });
            return session;
        }

        void AddSession(Session session)
        {
            sessions.Add(session);
            session.Disposed += delegate
            {
                sessions.Remove(session);
            };
        }

        /// <summary>
        /// The session ends with its script.
        /// </summary>
        static void ExecuteNodes(Session session, XElement rootNode, Uri callXmlLocation)
        {
            try
            {
                session.ExecuteNodes(rootNode, callXmlLocation, ar =>
                {
                    try
                    {
                        session.EndExecuteNodes(ar);
                    }
                    catch (Exception exc)
                    {
                        session.OnException(exc, "executing callxml", false);
                    }
                    session.Dispose();
                });
            }
            catch (Exception exc)
            {
                session.OnException(exc, "starting callxml");
            }
        }

        /// <summary>
        /// Next line of a CSV file next to the script, split into its fields. Throws
        /// CsvEofException when the file has no more lines.
        /// </summary>
        public string[] ReadNextLineFromCsv(Uri callXmlLocation, string csvFileName)
        {
            if (String.IsNullOrEmpty(csvFileName))
                csvFileName = defaultCsvFileName;
            string path = Path.GetFullPath(Path.Combine(callXmlLocation.LocalPath, csvFileName));
            StreamReader reader;
            if (!csvReaders.TryGetValue(path, out reader))
            {
                reader = new StreamReader(path);
                csvReaders.Add(path, reader);
            }
            string line = reader.ReadLine();
            if (line == null)
                throw new CsvEofException(path);
            return line.Split(',');
        }

        /// <summary>
        /// SIP URI in the first field of the next line of a CSV file next to the script.
        /// </summary>
        public AbstractCallUri ReadNextSipUriFromCsv(Uri callXmlLocation, string csvFileName)
        {
            return AbstractCallUri.ParseUri(ReadNextLineFromCsv(callXmlLocation, csvFileName)[0]);
        }

        public void Dispose()
        {
            ssk.sipModule.IncomingCallCreated -= sipModule_IncomingCallCreated;
            foreach (Session session in sessions.ToArray())
            {
                if (session.currentAction != null)
                    session.currentAction.OnApplicationServerDisposing();
                session.Dispose();
            }
            foreach (StreamReader reader in csvReaders.Values)
                reader.Dispose();
            cdrWriter.Dispose();
        }
    }
}
