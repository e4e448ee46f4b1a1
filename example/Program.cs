/*
 * Runs the logger end to end. It sets the system settings and the log level, then logs six entries
 * through the generic LogEntry and the level-named helpers. It shows that an entry with neither
 * text nor exception is refused with ArgumentNullException. Finally it waits for the background
 * writes and prints how many entries the upload reports.
 */
using System;
using System.Threading;
using com.honeywell.usp.common.applicationlogger;
using message.models.systemsettings;

namespace Example
{
    /// <summary>
    /// Logs entries of several kinds, then uploads them to the log server that the settings name.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var logger = ApplicationLogger.Instance;
            // The tests expect FormatException when BuildDate does not parse as a date.
            logger.SetSystemSettings("Example-System", "Demo", false, "", "Development", new SystemDetails
            {
                BuildDate = "2024-05-01", ComputerName = Environment.MachineName, MacAddress = "00-11-22-33-44-55",
                SystemVersion = "1.0.0"
            });
            logger.SetLogLevel(LogLevel.Debug);

            logger.LogEntry(LogLevel.Info, logText: "Started {0} with {1} workers", args: new object[] { "the example", 4 });
            logger.LogEntry(LogLevel.Error, new InvalidOperationException("Disk quota exceeded"));
            logger.LogINFOString("Configuration loaded");
            logger.LogERRORInformation("Could not reach the printer");
            logger.LogFATALException("Unhandled failure", new ApplicationException("Out of paper"));
            logger.LogINFOBytes(new byte[] { 1, 255, 16 });
            try
            {
                logger.LogEntry(LogLevel.Warn, logText: "");
            }
            catch (ArgumentNullException ex)
            {
                Console.WriteLine("An empty LogEntry is refused: " + ex.Message);
            }

            Console.WriteLine("Logged 6 entries; waiting for the background writes");
            // The upload only sees entries already in the store. Any entry still being written
            // after this pause is not part of it.
            Thread.Sleep(3000);
            Console.WriteLine("Uploaded entries: " + logger.UploadLogsToServer().Result);
        }
    }
}
