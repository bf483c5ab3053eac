/*
 * Thin wrappers that send formatted messages to the shared log under the isup module, at Debug
 * level or, through WriteError, at Error level; WriteLine also passes logObject along.
 */
namespace CYNOVIA.ISUP
{
    public class ISUPLog
    {
        public static void Write(string format, params object[] args)
        {
            Logs.WriteToLog(LogModule.isup, null, LogLevel.Debug, format, args);
        }

        public static void WriteLine(string logObject, string format, params object[] args)
        {
            Logs.WriteToLog(LogModule.isup, logObject, LogLevel.Debug, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Logs.WriteToLog(LogModule.isup, null, LogLevel.Error, format, args);
        }
    }
}
