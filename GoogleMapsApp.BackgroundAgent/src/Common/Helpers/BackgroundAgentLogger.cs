/*
 * Writes log lines to the console, each prefixed with the local time to the millisecond; Log
 * formats its arguments first.
 */
using System;

namespace GoogleMapsApp.Common.Helpers
{
    public static class BackgroundAgentLogger
    {
        public static void Log(string format, params object[] args)
        {
            LogString(string.Format(format, args));
        }

        public static void LogString(string text)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
        }
    }
}
