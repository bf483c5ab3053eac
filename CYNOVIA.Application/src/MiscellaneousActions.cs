/*
 * Implements a set of CallXML actions, each class registered under the element name given in its
 * Action attribute: database lookup, call recording, raw SIP message, CSV reading, disconnect,
 * time-window branching and goto. Every class follows the same Begin/End pattern: BeginExecute
 * creates an Operation around the caller's callback, reads attributes through the Session, does
 * its work, and signals completion with DoCallback or DoCallbackWithException, while EndExecute
 * finishes through Operation.End. Results go back through session.SetUserVariable, with numbered
 * var0, var1, ... attributes naming the target variables. Some paths hand control elsewhere
 * instead of completing the operation, by raising a session event or executing another block's
 * nodes.
 */
using System;
using CYNOVIA.Softswitch;

namespace CYNOVIA.Application
{
    [Action(new string[] { "requestdb" })]
    public class RequestDbAction:Action
    {
        const string attr_connection = "connection";
        const string attr_command = "command";
        // Prefix for numbered attributes: var0 names the variable that receives column 0, var1
        // column 1, and so on.
        const string attr_var_prefix = "var";

        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            string connectionStr= session.GetOptionalAttribute(e, attr_connection),
                command = session.GetOptionalAttribute(e, attr_command);
            Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, ">> RequestDbAction.BeginExecute('{0}')", command);
            var cmd = new System.Data.SqlClient.SqlCommand(command);
            cmd.CommandType = System.Data.CommandType.Text;
            var conn = new System.Data.SqlClient.SqlConnection(connectionStr);
            cmd.Connection = conn;
            // The blocking open and execute work runs inside this delegate, which is started
            // asynchronously below, so BeginExecute returns the pending Operation at once.
            CYNOVIA.Action a = () =>
            {
                try
                {
                    Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "  RequestDbAction.BeginExecute('{0}'): opening connection", command);
                    conn.Open();
                    Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "  RequestDbAction.BeginExecute('{0}'): opened connection", command);
                    try
                    {
                        var rd = cmd.ExecuteReader();
                        // Only the first row is read and any further rows are ignored; an empty
                        // result leaves every variable unchanged and still completes successfully.
                        if (rd.Read())
                        {
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                var val = rd[i].ToString();
                                Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "SQL server returned field index = {0}, value = '{1}'", i, val );
                                // Columns without a matching var attribute are skipped. Example:
                                // var0="name" var2="balance" with three columns stores column 0 in
                                // name and column 2 in balance, and discards column 1.
                                var var = session.GetOptionalAttribute(e, attr_var_prefix + i.ToString());
                                if (var != null)
                                    session.SetUserVariable(var, val);
                            }
                        }
                        // Completion is queued on StaticObjects.Processor rather than invoked from
                        // the worker, and it is queued before the finally block closes the
                        // connection.
                        StaticObjects.Processor.Enqueue(() => op.DoCallback());
                    }
                    finally
                    {
                        // Runs on both success and failure, so the connection is closed before any
                        // exception reaches the outer catch.
                        conn.Close();
                        Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "  RequestDbAction.BeginExecute('{0}'): closed connection", command);
                    }
                }
                catch (Exception exc)
                {
                    // A failure from opening, executing, reading or closing is delivered through
                    // the operation instead of escaping the worker.
                    StaticObjects.Processor.Enqueue(() => op.DoCallbackWithException(exc));
                }
            };
            a.BeginInvoke(ar =>
            {
                // EndInvoke pairs with BeginInvoke to complete the delegate call; exceptions were
                // already caught inside the delegate.
                a.EndInvoke(ar);
            }, null);
            Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "<< RequestDbAction.BeginExecute()");
            return op;
        }
        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }

    [Action(new string[] { "recordcall" })]
    public class RecordCallAction:Action
    {
        const string attr_compressioncmd = "compressioncmd";
        const string attr_compressionextraargs = "compressionextraargs";

        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            // value is a percentage chance of recording: it is divided by 100 and compared with a
            // random number in [0,1). Example: value="25" gives d = 0.25, so a draw of 0.40 stops
            // recording and a draw of 0.10 starts it. double.Parse throws on non-numeric text.
            var v = session.GetAttribute(e, "value");
            double d = double.Parse(v) / 100.0;
            var rnd = new Random();
            var v2 = rnd.NextDouble();
            if (v2 >= d)
            {
                // On the stop path, a conference attribute targets that conference's recorder;
                // otherwise the call's own recording is stopped.
                var conf = session.GetOptionalAttribute(e, "conference");
                if(!string.IsNullOrEmpty(conf))
                    session.GetConferenceContext(conf).StopRecord();
                else
                    session.Call.BeginStopRecord();
            }
            else
            {
                RecorderDescription rd;
                var uri = session.GetOptionalAttribute(e, "uri");
                if (uri != null)
                {
                    // A mailto URI makes the recorder deliver the file by email, and a failure
                    // passed to the callback is forwarded to the client with
                    // PostExceptionToClient.
                    if (uri.StartsWith("mailto"))
                    {
                        var u = new Uri(uri);
                        rd = new RecorderDescription(u, exc =>
                        {
                            if (exc != null)
                                session.crd.PostExceptionToClient(session, exc, "sending recorded message by email");
                        });
                    }
                    else
                    {
                        // Any other uri is treated as a path relative to the client's recordings
                        // directory and is checked by CombineRecordingPath.
                        var path = CombineRecordingPath(Directories.GetApplicationRecordingsDirectory(session.ClientData.stringId), uri);
                        rd = new RecorderDescription(path);
                    }
                }
                else
                {
                    var now = DateTime.Now;
                    // Without a uri, the name is built from the current local time and the caller
                    // id: a year_month_day subfolder holding
                    // hour_minute_second_millisecond_callerid.wav, with milliseconds padded to
                    // three digits.
                    var path = CombineRecordingPath(Directories.GetApplicationRecordingsDirectory(session.ClientData.stringId), string.Format(@"{0:D2}_{1:D2}_{2:D2}\{3:D2}_{4:D2}_{5:D2}_{6:D3}_{7}.wav", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond, session.Call.CallerId));
                    rd = new RecorderDescription(path);
                }
                rd.CompressionCmd = session.GetOptionalAttribute(e, attr_compressioncmd);
                rd.CompressionExtraArgs = session.GetOptionalAttribute(e, attr_compressionextraargs);

                var conference=session.GetOptionalAttribute(e, "conference");
                // A conference starts recording at once; a direct call records now if it is
                // already answered, otherwise a handler waits for the CallAnswered event.
                if (!string.IsNullOrEmpty(conference))
                    session.GetConferenceContext(conference).StartRecord(rd);
                else if (session.Call.CallIsAnswered)
                {
                    Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "<recordcall/> recording to {0}", rd);
                    StartRecord(session, rd);
                }
                else
                {
                    Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "<recordcall/> waiting for call answered event");
                    // The handler captures rd, so a recording that begins later uses the settings
                    // chosen here.
                    session.Call.CallAnswered += () =>
                    {
                        Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "<recordcall/> recording to {0}", rd);
                        StartRecord(session, rd);
                    };
                }
            }
            // Completion is signalled here whether recording starts now or later; an asynchronous
            // start reports its errors to session.OnException rather than to this operation.
            op.DoCallback();
            return op;
        }

        // Resolves both paths to absolute form and rejects a relative part that escapes baseDir,
        // for example through .. segments or a rooted path. The combined path is returned
        // unresolved, and an empty baseDir is checked against the current directory.
        private static string CombineRecordingPath(string baseDir, string relative)
        {
            var path = System.IO.Path.Combine(baseDir, relative);
            var root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps a sibling such as C:\rec2 from passing as being inside
            // C:\rec.
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new CallXmlException(string.Format("recording path '{0}' is outside the recordings directory", relative));
            return path;
        }

        // Errors from EndStartRecord are routed to session.OnException, since no Operation is
        // waiting for this result.
        private void StartRecord(Session session, RecorderDescription rd)
        {
            session.Call.BeginStartRecord(rd, 
                new AsyncCallback(
                    ar => 
                    {
                        try
                        {
                            session.Call.EndStartRecord(ar);
                        }
                        catch(Exception exc)
                        {
                            session.OnException(exc, "recording call");
                        }
                    }));
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
    [Action(new string[] { "sendsipmessage" })]
    public class SendSipMessage : Action
    {
        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            // The message body is the element's text, passed through ProcessAttributeValue in the
            // same way as an attribute before it is sent.
            var r = e.Value;

            r = session.ProcessAttributeValue(r);

            Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, ">> SendSipMessage.BeginExecute(): {0}", r);

            session.applicationServer.ssk.sipModule.MG.SendCustomMessage(r);
            // Marked synchronous because the send returns before the callback fires.
            op.completedSynchronously = true;
            op.DoCallback();

            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
    [Action(new string[] { "readcsv" })]
    public class ReadCsv : Action
    {
        const string attr_var_prefix = "var";

        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            var csvFileName = session.GetOptionalAttribute(e, "value");
            // Fields come from applicationServer for the CSV file named by value, resolved against
            // the current root document's location, and are mapped to var0, var1, ... in the same
            // way as requestdb columns.
            var fields = session.applicationServer.ReadNextLineFromCsv(session.CurrentRootNodeCallXmlLocation, csvFileName);
            // A null result raises the session's error event, and the operation's callback is not
            // invoked on that path.
            if (fields != null)
            {
                for (int j = 0; j < fields.Length; j++)
                {
                    var fld = fields[j];
                    Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "read CSV field index = {0}, value = '{1}'", j, fld);
                    var var = session.GetOptionalAttribute(e, attr_var_prefix + j.ToString());
                    if (var != null)
                        session.SetUserVariable(var, fld);
                }
                op.completedSynchronously = true;
                op.DoCallback();
            }
            else
                session.RaiseEvent("error", "");
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
    [Action(new string[] { "disconnect" })]
    public class DisconnectAction : Action
    {
        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            // The call field is checked for null and disposal before the Call property is used, so
            // a call that was already released is left as it is.
            if (null != session.call && !session.call.IsDisposed)
                session.Call.ReleaseAndDispose();
            // Completes whether or not a call was released.
            op.DoCallback();
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
    [Action(new string[] { "checktime" })]
    public class CheckTimeAction : Action
    {
        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            // event is required; it is raised only when the winning span's value is true.
            var evt = session.GetAttribute(e, "event");
            var res=CheckSpan(session, e, DateTime.Now);
            // null, meaning no span matched, counts as false, and the operation completes
            // normally.
            if (res ?? false)
            {
                // When the event is raised, the operation's callback is not invoked; a missing
                // handler throws.
                if (!session.RaiseEvent(evt, null))
                    throw new CallXmlException(string.Format("cannot find handler for event '{0}'", evt));
            }
            else
                op.DoCallback();
            return op;
        }

        // Evaluates the direct span children of e and returns the value of the matching span with
        // the highest priority, or null if none matched. Because of <=, ties go to the later span.
        // A matching span without a priority is taken only while no priority has been recorded.
        // Example: span A (priority 1, true) and span B (priority 1, false) both match, so the
        // result is false.
        private bool? CheckSpan(Session session, System.Xml.Linq.XElement e, DateTime date)
        {
            bool? resToReturn=null;
            int? maxPriority=null;
            if(e.HasElements)
                foreach(var el in e.Elements())
                    if (el.Name == "span")
                    {
                        bool? value;
                        int? priority;
                        if (CheckSpan(session, el, date, out value, out priority))
                        {
                            if (!maxPriority.HasValue ||
                                (priority!=null && (maxPriority.Value <= priority.Value)))
                            {
                                resToReturn = value;
                                maxPriority = priority;
                            }
                        }
                    }
            return resToReturn;
        }

        // value and priority are set before the checks, so they are filled in even when this
        // returns false. value is true only for a case-insensitive "true", false for any other
        // text, and null when absent; a non-numeric priority makes int.Parse throw.
        private bool CheckSpan(Session session, System.Xml.Linq.XElement spanNode, DateTime date, out bool? value, out int? priority)
        {
            value=null;
            if (spanNode.Attribute("value") != null)
                value = spanNode.Attribute("value").Value.ToLower() == "true";
            priority=null;
            if (spanNode.Attribute("priority") != null)
                priority = int.Parse(spanNode.Attribute("priority").Value);
            if (!CheckSpanCondition_WeekDay(session, spanNode, date))
                return false;
            if (!CheckSpanCondition_DayStart(session, spanNode, date))
                return false;
            if (!CheckSpanCondition_DayStop(session, spanNode, date))
                return false;
            if (!CheckSpanCondition_Date(session, spanNode, date))
                return false;
            // Nested spans refine this one: it fails only when its children yield false, while
            // null (no child matched or there are none) passes.
            if (CheckSpan(session, spanNode, date) == false)
                return false;
            return true;
        }

        private bool CheckSpanCondition_WeekDay(Session session, System.Xml.Linq.XElement spanNode, DateTime date)
        {
            var v = session.GetOptionalAttribute(spanNode, "weekdays");
            if (v == null)
                return true;
            // Tokens are split on semicolon, comma or space, and a match on any listed day passes.
            // Example: "mon,Fri" accepts Monday and Friday.
            foreach (var e in v.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (date.DayOfWeek == DayOfWeekFromStr(e))
                    return true;
            return false;
        }

        // Both bounds are inclusive and compared with the full time of day including seconds:
        // daystart 9:00 and daystop 17:30 accept 17:30:00 but reject 17:30:01.
        private bool CheckSpanCondition_DayStart(Session session, System.Xml.Linq.XElement spanNode, DateTime date)
        {
            var v = session.GetOptionalAttribute(spanNode, "daystart");
            if (v != null)
                if (date.TimeOfDay < TimeOfDayFromStr(v))
                    return false;
            return true;
        }
        private bool CheckSpanCondition_DayStop(Session session, System.Xml.Linq.XElement spanNode, DateTime date)
        {
            var v = session.GetOptionalAttribute(spanNode, "daystop");
            if (v != null)
                if (date.TimeOfDay > TimeOfDayFromStr(v))
                    return false;
            return true;
        }
        private bool CheckSpanCondition_Date(Session session, System.Xml.Linq.XElement spanNode, DateTime date)
        {
            var v = session.GetOptionalAttribute(spanNode, "date");
            if (v == null)
                return true;
            int? year;
            int month, day;
            // TryParseString yields an optional year; without one, the span matches that month and
            // day in any year.
            if (!TimeConversionProcedures.TryParseString(v, out year, out month, out day))
                throw new CallXmlException(string.Format("invalid date '{0}'", v));
            if (year!=null)
            {
                if (date.Year != year || date.Month != month || date.Day != day)
                    return false;
            }
            else
            {
                if (date.Month != month || date.Day != day)
                    return false;
            }
            return true;
        }

        private DayOfWeek DayOfWeekFromStr(string str)
        {
            if (MatchesDayOfWeek(DayOfWeek.Monday, str))
                return DayOfWeek.Monday;
            if (MatchesDayOfWeek(DayOfWeek.Tuesday, str))
                return DayOfWeek.Tuesday;
            if (MatchesDayOfWeek(DayOfWeek.Wednesday, str))
                return DayOfWeek.Wednesday;
            if (MatchesDayOfWeek(DayOfWeek.Thursday, str))
                return DayOfWeek.Thursday;
            if (MatchesDayOfWeek(DayOfWeek.Friday, str))
                return DayOfWeek.Friday;
            if (MatchesDayOfWeek(DayOfWeek.Saturday, str))
                return DayOfWeek.Saturday;
            if (MatchesDayOfWeek(DayOfWeek.Sunday, str))
                return DayOfWeek.Sunday;
            throw new CallXmlException(string.Format("invalid day of week '{0}'", str));
        }

        private bool MatchesDayOfWeek(DayOfWeek d, string str)
        {
            // Compares only the first three letters, ignoring case, so "monday", "Mon" and
            // "MONxyz" all match Monday.
            return str.Substring(0, 3).ToLower() == d.ToString().Substring(0, 3).ToLower();
        }

        // Accepts H:MM or H.MM, trying ':' before '.'; "8.30" gives 8 hours 30 minutes with
        // seconds zero. Text with neither separator, or with non-numeric parts, throws
        // CallXmlException.
        private TimeSpan TimeOfDayFromStr(string str)
        {
            int i = str.IndexOf(':');
            if (i == -1)
                i = str.IndexOf('.');
            if (i != -1)
            {
                var h = str.Substring(0, i);
                var m = str.Substring(i + 1);
                int h_, m_;
                if (int.TryParse(h, out h_) && int.TryParse(m, out m_))
                    return new TimeSpan(h_, m_, 0);
            }
            throw new CallXmlException(string.Format("invalid time of day '{0}'", str));
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }
    }
    [Action(new string[] { "goto" })]
    public class GotoAction : Action
    {
        public override IAsyncResult BeginExecute(Session session, System.Xml.Linq.XElement e, AsyncCallback userCallback)
        {
            var op = new Operation(userCallback);
            var s = session.GetAttribute(e, "value");
            // value must have the form "#label"; for example, "#main" targets the block labelled
            // main.
            if (!s.StartsWith("#"))
                throw new ArgumentException(string.Format("invalid goto value '{0}'. must start with '#'", s));
            var label = s.Substring(1);
            var block = FindBlock(e, label, session);
            if (block == null)
                throw new CallXmlException(string.Format("cannot find block by label '{0}'", label));
            // A null test result counts as pass. On pass, the block's nodes run and this
            // operation's callback is not invoked; on fail, the operation completes without
            // jumping.
            if (session.Test(block) ?? true)
                session.ExecuteNodes(block, session.CurrentRootNodeCallXmlLocation, ar => session.EndExecuteNodes(ar));
            else
            {
                Logs.WriteToLog(LogModule.AppS_Runtime, session, LogLevel.Flood, "goto destination test result = false");
                op.DoCallback();
            }
            return op;
        }

        public override void EndExecute(IAsyncResult ar)
        {
            Operation.End(ar);
        }

        // Searches outward: first the siblings of currentNode, itself included, in document order,
        // for a block or on element with the label, then the siblings of each ancestor in turn, so
        // the nearest match wins. Returns null once it reaches the document's root element.
        private static System.Xml.Linq.XElement FindBlock(System.Xml.Linq.XElement currentNode, string label, Session session)
        {
            if (currentNode == null || currentNode.Parent == null)
                return null;
            foreach (var e in currentNode.Parent.Elements())
                if (e.Name == "block" || e.Name == "on")
                {
                    var lbl = session.GetOptionalAttribute(e, "label");
                    if (lbl == label)
                        return e;
                }
            return FindBlock(currentNode.Parent, label, session);
        }
    }
}
