/*
 * Routes application log calls through a process-wide singleton that hands each entry to
 * background tasks, so callers return before anything is written. Each task rereads the logging
 * settings and drops entries below the configured level. It stores the rest through DbLogger,
 * unless IsAdvanced is set or that store reports failure, in which case the entry goes to the
 * log4net rolling file. LogEntry also queues a second task that may copy the entry to the Windows
 * Application event log. The system identity set by SetSystemSettings is shared by every entry and
 * by the upload, which sends stored entries to the server and then deletes old uploaded ones.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using com.honeywell.usp.Fog.IniConfig;
using ProtobufMessage.Models;
using com.honeywell.usp.common.applicationlogger.Interfaces;
using com.honeywell.usp.common.applicationlogger.Classes;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace com.honeywell.usp.common.applicationlogger
{
    public class ApplicationLogger : IApplicationLogger
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ApplicationLogger));
        /// <summary>
        /// Static and public, so any caller can switch all writes away from DbLogger and straight
        /// to the rolling file. It is read when each queued entry is written, not when it is
        /// queued.
        /// </summary>
        public static bool IsAdvanced = false;
        private static ApplicationLogger _instance = null;
        private static readonly object Padlock = new object();
        /// <summary>
        /// Null until SetSystemSettings runs. WriteLogEntryAsync, the fallback text in its catch
        /// block and WebApiClient all read it, and the fallback text prints a placeholder while it
        /// is still null.
        /// </summary>
        private SystemInfo _systemInfo;

        /// <summary>
        /// Private, so Instance is the only way to get an object. Loading the log4net XML
        /// configuration from the application's config file here means it happens once per process.
        /// </summary>
        ApplicationLogger()
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        public static ApplicationLogger Instance
        {
            get
            {
                // Locks on every read, not only on first creation, so two threads arriving
                // together cannot each build an instance and configure log4net twice.
                lock (Padlock)
                {
                    if (_instance == null)
                    {
                        _instance = new ApplicationLogger();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Sets the log4net root logger threshold, which filters only what reaches log4net loggers.
        /// The ApplicationLogLevel setting checked in WriteLogEntryAsync is a separate gate in
        /// front of the database path.
        /// </summary>
        public void SetLogLevel(LogLevel level = LogLevel.Info)
        {
            var setLevel = Level.Info;

            switch (level)
            {
                case LogLevel.All:
                    setLevel = Level.All;
                    break;
                case LogLevel.Trace:
                    setLevel = Level.Trace;
                    break;
                case LogLevel.Verbose:
                    setLevel = Level.Verbose;
                    break;
                case LogLevel.Finest:
                    setLevel = Level.Finest;
                    break;
                case LogLevel.Debug:
                    setLevel = Level.Debug;
                    break;
                case LogLevel.Fine:
                    setLevel = Level.Fine;
                    break;
                case LogLevel.Finer:
                    setLevel = Level.Finer;
                    break;
                case LogLevel.Info:
                    setLevel = Level.Info;
                    break;
                case LogLevel.Alert:
                    setLevel = Level.Alert;
                    break;
                case LogLevel.Critical:
                    setLevel = Level.Critical;
                    break;
                case LogLevel.Emergency:
                    setLevel = Level.Emergency;
                    break;
                case LogLevel.Error:
                    setLevel = Level.Error;
                    break;
                case LogLevel.Fatal:
                    setLevel = Level.Fatal;
                    break;
                case LogLevel.Notice:
                    setLevel = Level.Notice;
                    break;
                case LogLevel.Off:
                    setLevel = Level.Off;
                    break;
                case LogLevel.Severe:
                    setLevel = Level.Severe;
                    break;
                case LogLevel.Warn:
                    setLevel = Level.Warn;
                    break;
                // Any value not listed keeps the Info set above, so an unknown level behaves like
                // the default argument.
                default:
                    break;
            }

            ((Hierarchy)LogManager.GetRepository()).Root.Level = setLevel;
        }

        /// <summary>
        /// Turns each byte into its decimal value followed by a space, so {1, 255} becomes "1 255
        /// ". The text goes to log4net at once and is also queued as an Info entry.
        /// </summary>
        public void LogINFOBytes(byte[] byteToLog,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0)
        {
            var sb = new StringBuilder();

            // A null array makes the foreach throw. That is recorded as Fatal, and the empty text
            // is still logged and queued.
            try
            {
                foreach (var b in byteToLog)
                {
                    sb.Append(b + " ");
                }
            }
            catch (Exception ex)
            {
                Logger.Fatal("Method -- LogINFOBytes", ex);
            }

            Logger.Info(sb.ToString());
            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(LogLevel.Info, sb.ToString(), methodName, filePath, sourceLineNumer));
        }

        public void LogDEBUGInformation(string logText,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0)
        {
            // Null or empty text is dropped silently here, whereas LogEntry throws for the same
            // input.
            if (string.IsNullOrEmpty(logText))
            {
                return;
            }

            // The returned task is not awaited, so queued entries can finish in any order and
            // failures inside them never reach the caller.
            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(LogLevel.Debug, logText, methodName, filePath, sourceLineNumer));
        }

        public void LogINFOString(string logText,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0)
        {
            if (string.IsNullOrEmpty(logText))
            {
                return;
            }

            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(LogLevel.Info, logText, methodName, filePath, sourceLineNumer));
        }

        public void LogFATALException(string logText, Exception ex,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0)
        {
            // Proceeds when either the text or the exception is present, so an exception with
            // empty text still produces an entry.
            if (string.IsNullOrEmpty(logText) && (ex == null))
            {
                return;
            }

            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(LogLevel.Fatal, logText, methodName, filePath, sourceLineNumer, ex));
        }

        public void LogERRORInformation(string logText,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0)
        {
            if (string.IsNullOrEmpty(logText))
            {
                return;
            }

            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(LogLevel.Error, logText, methodName, filePath, sourceLineNumer));
        }

        /// <summary>
        /// The caller-info attributes fill methodName, filePath and sourceLineNumer only when they
        /// are omitted. Because logText comes after them, callers must pass it by name (logText:
        /// ...) to avoid supplying those three by hand.
        /// </summary>
        public void LogEntry(
            LogLevel logLevel = LogLevel.Info,
            Exception ex = null,
            int executionTime = 0,
            string caller = "",
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int sourceLineNumer = 0,
            string logText = "",
            string callerLayer = "",
            params object[] args)
        {
            // Formatting runs only when both text and arguments are present, so text containing
            // braces is left untouched when no args are passed. With args, "Took {0} ms" and 12
            // becomes "Took 12 ms".
            if (!string.IsNullOrEmpty(logText) && (args != null && args.Length > 0))
            {
                logText = string.Format(logText, args);
            }

            // Checked after formatting and before anything is queued, so the exception reaches the
            // caller synchronously.
            if ((ex == null) && string.IsNullOrEmpty(logText))
            {
                throw new ArgumentNullException("Exception is NULL and log text is a NULL or empty string.");
            }

            Task.Factory.StartNew(() =>
                WriteLogEntryAsync(logLevel, logText, methodName, filePath, sourceLineNumer, ex, executionTime, caller, callerLayer));

            // Only LogEntry feeds the event log; the shorter Log* methods reach just the database
            // or the file.
            Task.Factory.StartNew(() =>
                WriteEventLogAsync(logLevel, logText, methodName, filePath, sourceLineNumer, ex, executionTime, caller, callerLayer));
        }

        /// <summary>
        /// Returns how many entries DbLogger supplied, zero included. On any exception it records
        /// the error through the AppLoggerAppender logger and returns 0, so to the caller a failed
        /// send looks the same as an empty queue.
        /// </summary>
        public async Task<int> UploadLogsToServer()
        {
            try
            {
                var logEntries = await DbLogger.GetLogEntriesForServer();

                if (logEntries.Any())
                {
                    using (var client = new WebApiClient(_systemInfo))
                    {
                        await client.SendLogs(logEntries);
                    }
                    // Runs only after SendLogs completes without throwing, so nothing is deleted
                    // when the send fails.
                    await DeleteUploadedOldLogs();
                }

                return logEntries.Count;
            }
            catch (Exception ex)
            {
                WriteToLogFile(LogLevel.Error, "[EldemexLoggingError] LogLevel::Error||" + ex.Message, ex,
                    "AppLoggerAppender");
            }

            return 0;
        }

        /// <summary>
        /// Returns DbLogger's result, or 0 after recording any exception to the AppLoggerAppender
        /// logger.
        /// </summary>
        public async Task<int> DeleteUploadedOldLogs()
        {
            try
            {
                return await DbLogger.DeleteUploadedOldLogs();
            }
            catch (Exception ex)
            {
                WriteToLogFile(LogLevel.Error, "[EldemexLoggingError] LogLevel::Error||" + ex.Message, ex,
                    "AppLoggerAppender");
            }

            return 0;
        }

        private async Task WriteLogEntryAsync(
            LogLevel logLevel,
            string logText,
            string methodName,
            string filePath,
            int sourceLineNumber,
            Exception ex = null,
            int executionTime = 0,
            string caller = "",
            string callerLayer = "")
        {
            var configLogLevel = "";
            // Read on every entry, so a change to the config file takes effect without a restart.
            // Names are matched in any letter case; an unknown name falls back to Error.
            ConfigData.GetConfigValue("EldemexLog", "ApplicationLogLevel", ref configLogLevel, "Error");
            LogLevel applicationLogLevel;
            if (!Enum.TryParse(configLogLevel, true, out applicationLogLevel))
            {
                applicationLogLevel = LogLevel.Error;
            }

            // Relies on the numeric order of the LogLevel enum: an entry whose value is lower than
            // the configured level is dropped before any entry object is built.
            if (logLevel < applicationLogLevel)
                return;

            // An empty byte array from LogINFOBytes arrives here with no text and no exception. A
            // new exception naming the call site is made so the entry still carries something.
            if ((ex == null) && string.IsNullOrEmpty(logText))
            {
                ex = new Exception($"Log text and Exception were Null. Params: MethodName:[{methodName}] FilePath:[{filePath}] SourceLineNumber:[{sourceLineNumber}] Caller:[{caller}]");

            }

            try
            {
                var logEntry = new LogEntry(Enum.GetName(typeof(LogLevel), logLevel), logText, methodName,
                    filePath, sourceLineNumber, caller, callerLayer, _systemInfo, ex);

                // Zero or negative times leave whatever value the LogEntry constructor set.
                if (executionTime > 0)
                {
                    logEntry.ExecutionTime = executionTime;
                }

                // When DbLogger reports that the entry was not stored, the same entry is written
                // to the rolling file instead, so it is not lost.
                if (!IsAdvanced)
                {
                    var isLogged = await DbLogger.WriteLogAsync(logEntry);
                    if (!isLogged)
                    {
                        WriteToLogFile(logLevel, logText, ex, "RollingFileAppender");
                    }
                }
                else
                {
                    WriteToLogFile(logLevel, logText, ex, "RollingFileAppender");
                }
            }
            catch (Exception senderEx)
            {
                // Anything thrown while building or storing the entry lands here. The entry is
                // flattened into one '||'-separated line prefixed with the system identity and
                // written to the rolling file, and the failure itself goes to the
                // AppLoggerAppender logger.
                var systemInfoText = _systemInfo == null
                    ? "SystemInfo is null"
                    : $"[EldemexLogInfo] ComputerName::{_systemInfo.ComputerName}||MacAddress::{_systemInfo.MacAddress}||FirmwareVersion::{_systemInfo.FirmwareVersion}||BuildDate::{_systemInfo.BuildDate}||SystemId::{_systemInfo.SystemId}||SystemType::{_systemInfo.SystemType}||Gateway::{_systemInfo.Gateway}||GatewayId::{_systemInfo.GatewayId}||DeployedEnvironment::{_systemInfo.DeployedEnvironment}";
                var entryText =
                    $"LogLevel::{logLevel}||LogText::{logText}||FilePath::{filePath}||MethodName::{methodName}||SourceLineNumber::{sourceLineNumber}||ExecutionTime::{executionTime}||Caller::{caller}";
                logText = systemInfoText + "||" + entryText;

                // The exception is folded into the text, which is why the rolling-file write below
                // passes null for it.
                if (ex != null)
                {
                    logText = $"{logText}||Exception::{ex}||StackTrace::{ex.StackTrace}";
                }

                WriteToLogFile(logLevel, logText, null, "RollingFileAppender");
                WriteToLogFile(LogLevel.Error, "[EldemexLoggingError] LogLevel::Error||" + senderEx.Message, senderEx,
                    "AppLoggerAppender");
            }
        }

        /// <summary>
        /// Any name other than exactly "AppLoggerAppender" (an ordinal, case-sensitive match) uses
        /// the class's own logger, so the default "RollingFileAppender" argument simply selects
        /// that logger.
        /// </summary>
        private void WriteToLogFile(LogLevel logLevel, string logText, Exception ex, string loggerName = "RollingFileAppender")
        {
            var appLogger = Logger;
            if (String.Equals(loggerName, "AppLoggerAppender"))
            {
                appLogger = LogManager.GetLogger(loggerName);
            }

            // Collapses the application levels onto log4net's five methods. Fine-grained levels
            // become Debug, the severe group becomes Fatal, and All, Notice, Off and any unlisted
            // value become Info.
            switch (logLevel)
            {
                case LogLevel.Finest:
                    appLogger.Debug(logText, ex);
                    break;
                case LogLevel.Trace:
                case LogLevel.Verbose:
                case LogLevel.Finer:
                case LogLevel.Debug:
                case LogLevel.Fine:
                    appLogger.Debug(logText, ex);
                    break;
                case LogLevel.All:
                case LogLevel.Info:
                    appLogger.Info(logText, ex);
                    break;
                case LogLevel.Alert:
                case LogLevel.Fatal:
                case LogLevel.Emergency:
                case LogLevel.Severe:
                case LogLevel.Critical:
                    appLogger.Fatal(logText, ex);
                    break;
                case LogLevel.Error:
                    appLogger.Error(logText, ex);
                    break;
                case LogLevel.Warn:
                    appLogger.Warn(logText, ex);
                    break;
                case LogLevel.Notice:
                default:
                    appLogger.Info(logText, ex);
                    break;
            }
        }

        /// <summary>
        /// Replaces the shared identity used by later writes; tasks already queued read the field
        /// when they run. CustomerName and SiteName join the computer name and MAC address, so
        /// "PC1" and "AA-BB" give "PC1-AA-BB" and "PC1_AA-BB_Site".
        /// </summary>
        public void SetSystemSettings(string systemId, string systemType, bool gateway, string gatewayId,
            string deployedEnvironment, message.models.systemsettings.SystemDetails systemDetails)
        {
            _systemInfo = new SystemInfo
            {
                SystemId = systemId,
                SystemType = systemType,
                Gateway = gateway,
                GatewayId = gatewayId,
                DeployedEnvironment = deployedEnvironment,
                BuildDate = Convert.ToDateTime(systemDetails.BuildDate),
                ComputerName = systemDetails.ComputerName,
                MacAddress = systemDetails.MacAddress,
                CustomerName = systemDetails.ComputerName + "-" + systemDetails.MacAddress,
                FirmwareVersion = systemDetails.SystemVersion,
                SiteName = systemDetails.ComputerName + "_" +  systemDetails.MacAddress + "_Site"
            };
        }

        private async Task WriteEventLogAsync(
            LogLevel logLevel,
            string logText,
            string methodName,
            string filePath,
            int sourceLineNumber,
            Exception ex = null,
            int executionTime = 0,
            string caller = "",
            string callerLayer = "")
        {
            var configEnableWindowsLog = "";
            // Read on every call, like the level setting. Any value that bool.TryParse rejects
            // counts as disabled.
            ConfigData.GetConfigValue("EldemexLog", "EnableWindowsEventLog", ref configEnableWindowsLog, "false");

            bool enableWindowsLog;
            if (bool.TryParse(configEnableWindowsLog, out enableWindowsLog) && enableWindowsLog)
            {
                var configWindowsEnableLogLevel = "";
                ConfigData.GetConfigValue("EldemexLog", "WindowsEventLogLevel", ref configWindowsEnableLogLevel, "Error");
                var eventLogEntryType = ConvertLogLevelToEventLogEntryType(logLevel);

                // Compares EventLogEntryType's numeric values (Error 1, Warning 2, Information 4,
                // SuccessAudit 8, FailureAudit 16). With the default "Error" only Error entries
                // pass, while "Information" admits Error, Warning and Information.
                if (eventLogEntryType <= ParseEventLogEntryType(configWindowsEnableLogLevel))
                {
                    // With no text, the exception's message becomes the text. With neither, a new
                    // exception naming the call site is made so the details block below has
                    // content.
                    if (string.IsNullOrEmpty(logText))
                    {
                        if (ex == null)
                        {
                            ex = new Exception(
                                $"Log text and Exception were Null. Params: MethodName:[{methodName}] FilePath:[{filePath}] SourceLineNumber:[{sourceLineNumber}] Caller:[{caller}] CallerLayer:[{callerLayer}]");
                        }
                        else
                        {
                            logText = ex.Message;
                        }
                    }

                    // The null-conditional reads leave Message and StackTrace blank when there is
                    // still no exception.
                    logText = logText + $"\n\nFile Path: {filePath}\n" +
                              $"Method Name: {methodName}\n" +
                              $"Line Number: {sourceLineNumber}\n" +
                              $"Message: {ex?.Message}\n" +
                              $"StackTrace: {ex?.StackTrace}";

                    try
                    {
                        using (var eventLog = new System.Diagnostics.EventLog("Application"))
                        {
                            eventLog.Source = "EldemexExpress";
                            // Any failure to open, register or write to the event log is caught
                            // below.
                            await Task.Run(() => { eventLog.WriteEntry(logText, eventLogEntryType); });
                        }
                    }
                    catch (Exception senderEx)
                    {
                        // The entry that failed to reach the event log goes down the normal path
                        // with the write failure as its exception, so it still reaches the
                        // database or the file.
                        await WriteLogEntryAsync(logLevel, logText, methodName, filePath, sourceLineNumber, senderEx,
                            executionTime, caller);
                    }
                }
            }
        }

        /// <summary>
        /// Maps application levels to event log types. Off and any unlisted value keep
        /// FailureAudit, the highest value, so they pass the threshold in WriteEventLogAsync only
        /// when the configured level is FailureAudit.
        /// </summary>
        private System.Diagnostics.EventLogEntryType ConvertLogLevelToEventLogEntryType(LogLevel logLevel)
        {
            var eventLogEntryType = System.Diagnostics.EventLogEntryType.FailureAudit;

            switch (logLevel)
            {
                case LogLevel.All:
                case LogLevel.Finest:
                    eventLogEntryType = System.Diagnostics.EventLogEntryType.SuccessAudit;
                    break;
                case LogLevel.Trace:
                case LogLevel.Finer:
                case LogLevel.Debug:
                case LogLevel.Fine:
                    eventLogEntryType = System.Diagnostics.EventLogEntryType.SuccessAudit;
                    break;
                case LogLevel.Verbose:
                case LogLevel.Info:
                case LogLevel.Notice:
                    eventLogEntryType = System.Diagnostics.EventLogEntryType.Information;
                    break;
                case LogLevel.Fatal:
                case LogLevel.Emergency:
                case LogLevel.Severe:
                case LogLevel.Critical:
                case LogLevel.Error:
                    eventLogEntryType = System.Diagnostics.EventLogEntryType.Error;
                    break;
                case LogLevel.Alert:
                case LogLevel.Warn:
                    eventLogEntryType = System.Diagnostics.EventLogEntryType.Warning;
                    break;
                case LogLevel.Off:
                    break;
                default:
                    break;
            }

            return eventLogEntryType;
        }

        /// <summary>
        /// Enum names are matched case-sensitively, so "error" is rejected and falls back to Error.
        /// A numeric string such as "4" is accepted as Information.
        /// </summary>
        private System.Diagnostics.EventLogEntryType ParseEventLogEntryType(string logLevel)
        {
            System.Diagnostics.EventLogEntryType eventLogEntryType;

            if (!Enum.TryParse(logLevel, out eventLogEntryType))
            {
                eventLogEntryType = System.Diagnostics.EventLogEntryType.Error;
            }

            return eventLogEntryType;
        }
    }
}
