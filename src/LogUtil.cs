using System;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Writes each log line, with its level, to the console.
    /// </summary>
    public static class LogUtil
    {
        public static void LogInfo(string message)
        {
            Console.WriteLine("[INFO] " + message);
        }

        public static void LogError(string message)
        {
            Console.WriteLine("[ERROR] " + message);
        }

        public static void LogError(Exception ex)
        {
            LogError(ex.ToString());
        }
    }
}
