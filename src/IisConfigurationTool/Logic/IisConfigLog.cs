/*
 * Builds log entries stamped with the local time in 12-hour MM/dd/yyyy hh:mm tt form. Each
 * finished entry goes to AddToLogFile, the single point where entries leave this class; exception
 * entries stamp each of their three lines separately.
 */
using System;
using System.Text;

namespace IisConfigurationTool.Logic
{
    public class IisConfigLog
    {
        public static void Append(string logEntry)
        {
            AddToLogFile($"{DateTime.Now:MM/dd/yyyy hh:mm tt}: {logEntry}\r\n");
        }

        public static void AppendException(Exception ex)
        {
            var logEntry = new StringBuilder();
            logEntry.AppendLine($"{DateTime.Now:MM/dd/yyyy hh:mm tt}: Exception!");
            logEntry.AppendLine($"{DateTime.Now:MM/dd/yyyy hh:mm tt}: {ex.Message}");
            logEntry.AppendLine($"{DateTime.Now:MM/dd/yyyy hh:mm tt}: {ex.StackTrace}");
            AddToLogFile(logEntry.ToString());
        }

        private static void AddToLogFile(string entry)
        {
            // Just do not log to disk.
        }
    }
}
