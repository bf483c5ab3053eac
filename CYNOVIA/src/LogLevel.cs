namespace CYNOVIA
{
    /// <summary>
    /// Level of a log line. A line is written when its level is not above the level set for its
    /// module. Names of other logger versions are kept as aliases of the level of the same meaning.
    /// </summary>
    public enum LogLevel
    {
        Error = 0,
        Urgent = Error,

        Warning = 1,
        Warn = Warning,

        Info = 2,
        Information = Info,
        Normal = Info,
        sip = Info,
        trace_normal = Info,

        Debug = 3,

        Trace = 4,
        FullDebug = Trace,
        Flood = Trace
    }
}
