/*
 * The transport's log. Each call writes one line to standard error: the time, the message type,
 * the source (a gate name and an operation label, for example) and the text.
 */
using System;

namespace obveza.Logs
{
    public enum LogMsgTypes
    {
        Trace,
        Warning,
        Error
    }

    public static class ObvezaLog
    {
        public static void Print(LogMsgTypes type, string source, string text)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, type, source, text);
        }

        public static void PrintArgs(LogMsgTypes type, string source, string format, params object[] args)
        {
            Print(type, source, string.Format(format, args));
        }
    }
}
