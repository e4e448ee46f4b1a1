// Stand-in for the message library that the library stores and uploads its entries with: only the
// members that the library, its store and the log server stand-in use.
using System;
using System.Collections.Generic;
using ProtobufMessage.Interfaces;

namespace ProtobufMessage.Interfaces
{
    public interface ILogEntry
    {
        long Id { get; }
        string LogLevel { get; }
        string LogText { get; }
    }

    public interface IServerResponseMessage
    {
        bool TransmissionSuccess { get; }

        /// <summary>
        /// The ids of the entries that the server received.
        /// </summary>
        List<long> LogEntryIds { get; }
    }
}

namespace ProtobufMessage.Models
{
    public class SystemInfo
    {
        public string SystemId { get; set; }
        public string SystemType { get; set; }
        public bool Gateway { get; set; }
        public string GatewayId { get; set; }
        public string DeployedEnvironment { get; set; }
        public DateTime BuildDate { get; set; }
        public string ComputerName { get; set; }
        public string MacAddress { get; set; }
        public string CustomerName { get; set; }
        public string FirmwareVersion { get; set; }
        public string SiteName { get; set; }
    }

    /// <summary>
    /// One entry; it carries the system id and computer name of the SystemInfo it was made with.
    /// </summary>
    public class LogEntry : ILogEntry
    {
        public LogEntry(string logLevel, string logText, string methodName, string filePath, int sourceLineNumber,
            string caller, string callerLayer, SystemInfo systemInfo, Exception ex)
        {
            LogDate = DateTime.UtcNow;
            LogLevel = logLevel;
            LogText = logText;
            MethodName = methodName;
            FilePath = filePath;
            SourceLineNumber = sourceLineNumber;
            Caller = caller;
            CallerLayer = callerLayer;
            SystemId = systemInfo?.SystemId;
            ComputerName = systemInfo?.ComputerName;
            Exception = ex?.ToString();
        }

        public long Id { get; set; }
        public DateTime LogDate { get; set; }
        public string LogLevel { get; set; }
        public string LogText { get; set; }
        public string MethodName { get; set; }
        public string FilePath { get; set; }
        public int SourceLineNumber { get; set; }
        public string Caller { get; set; }
        public string CallerLayer { get; set; }
        public int ExecutionTime { get; set; }
        public string Exception { get; set; }
        public string SystemId { get; set; }
        public string ComputerName { get; set; }
    }

    public class LogMessage
    {
        public DateTime TransmitDate { get; set; }
        public SystemInfo SystemInfo { get; set; }
        public List<ILogEntry> LogEntries { get; set; }
    }

    public class ServerResponseMessage : IServerResponseMessage
    {
        public bool TransmissionSuccess { get; set; }
        public List<long> LogEntryIds { get; set; }
    }

    public class EncryptedMessage
    {
        public byte[] Iv { get; set; }
        public byte[] Data { get; set; }
    }
}
