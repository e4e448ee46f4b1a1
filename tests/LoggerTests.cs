/*
 * Tests the logger against a live PostgreSQL store, the settings file and the log4net log file.
 * Before each test the settings are rewritten and log_entry is truncated, and the table is
 * truncated again afterwards. Because entries reach the store in the background, checks read
 * through Store's polling helpers. Checks that something is absent first sleep half a second. Each
 * test tags its texts with a fresh id, and parallel runs are turned off because all tests share
 * the singleton logger, the settings file and the table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.honeywell.usp.common.applicationlogger;
using com.honeywell.usp.common.applicationlogger.Classes;
using com.honeywell.usp.common.applicationlogger.Extensions;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using message.models.systemsettings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// Port 1 keeps the connection string parseable while nothing is expected to listen there.
        /// Placed before the defaults, it replaces the working connection string.
        /// </summary>
        private const string BrokenStore = "LogDbConnectionString=Host=localhost;Port=1;Username=applog";
        private static ApplicationLogger Logger => ApplicationLogger.Instance;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own id.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");

        public LoggerTests()
        {
            Store.WriteSettings();
            Store.Execute("TRUNCATE log_entry");
            // IsAdvanced is static, so a value set by one test would otherwise carry into the
            // next.
            ApplicationLogger.IsAdvanced = false;
        }

        public void Dispose()
        {
            Store.Execute("TRUNCATE log_entry");
        }

        [Fact]
        public void InstanceIsOneAndConfiguresLog4netFromTheConfigFile()
        {
            Assert.Same(Logger, ApplicationLogger.Instance);
            Assert.Contains(LogManager.GetRepository().GetAppenders(), appender => appender is RollingFileAppenderWithEvent);
        }

        [Fact]
        public void LogEntryFormatsItsTextAndStoresEveryValue()
        {
            // null and 42 go by position after the level; 42 is read back as execution_time. The
            // method name, file path and line number are not passed, yet the row carries this
            // method and file. With args {1, 2}, "Entry {0} of {1} " becomes "Entry 1 of 2 " plus
            // the id, which is the text looked up.
            Logger.LogEntry(LogLevel.Warn, null, 42, "TheCaller", logText: "Entry {0} of {1} " + _id,
                callerLayer: "TheLayer", args: new object[] { 1, 2 });

            var row = Store.WaitForRow("Entry 1 of 2 " + _id);
            Assert.Equal("Warn", row["log_level"]);
            Assert.Equal(nameof(LogEntryFormatsItsTextAndStoresEveryValue), row["method_name"]);
            Assert.EndsWith("LoggerTests.cs", (string)row["file_path"]);
            Assert.True((int)row["source_line_number"] > 0);
            Assert.Equal("TheCaller", row["caller"]);
            Assert.Equal("TheLayer", row["caller_layer"]);
            Assert.Equal(42, row["execution_time"]);
        }

        [Fact]
        public void LogEntryWithNeitherTextNorExceptionThrows()
        {
            // An empty string counts as no text.
            Assert.Throws<ArgumentNullException>(() => Logger.LogEntry(LogLevel.Error, logText: ""));
        }

        [Fact]
        public void LevelMethodsStoreAtTheirLevelAndDropEmptyText()
        {
            Logger.LogINFOString("");
            Logger.LogDEBUGInformation(null);
            Logger.LogERRORInformation("");
            Logger.LogINFOString("Info " + _id);
            Logger.LogDEBUGInformation("Debug " + _id);
            Logger.LogERRORInformation("Error " + _id);

            Assert.Equal("Info", Store.WaitForRow("Info " + _id)["log_level"]);
            Assert.Equal("Debug", Store.WaitForRow("Debug " + _id)["log_level"]);
            Assert.Equal("Error", Store.WaitForRow("Error " + _id)["log_level"]);
            Thread.Sleep(500);
            // The table was truncated before the test, so exactly three rows proves that the empty
            // and null texts stored nothing.
            Assert.Equal(3, Store.Rows("TRUE").Count);
        }

        [Fact]
        public void LogFATALExceptionStoresAtFatalWithTextOrExceptionAlone()
        {
            Logger.LogFATALException("Fatal " + _id, null);
            // Here the text is null, so the row is found through the exception column, which holds
            // the exception's message.
            Logger.LogFATALException(null, new InvalidOperationException("Crash " + _id));

            Assert.Equal("Fatal", Store.WaitForRow("Fatal " + _id)["log_level"]);
            var row = Store.Poll(() => Store.Rows("exception LIKE @value", "%Crash " + _id + "%").FirstOrDefault());
            Assert.Equal("Fatal", row["log_level"]);
        }

        [Fact]
        public void LogINFOBytesWritesTheFileAtOnceAndTheStore()
        {
            // Only output appended after this length is searched. The file is read without
            // polling, so the file write must happen within the call. The bytes appear as decimals
            // followed by spaces: {1, 255} gives "1 255 ".
            var before = Store.LogFile().Length;
            Logger.LogINFOBytes(new byte[] { 1, 255 });

            Assert.Contains(" - 1 255 " + Environment.NewLine, Store.LogFile().Substring(before));
            Assert.Equal("Info", Store.WaitForRow("1 255 ")["log_level"]);
        }

        [Fact]
        public void ApplicationLogLevelDropsEntriesBelowIt()
        {
            // Set ahead of the default All, Error takes precedence.
            Store.WriteSettings("ApplicationLogLevel=Error");
            Logger.LogINFOString("Info " + _id);
            Logger.LogERRORInformation("Error " + _id);

            Assert.NotNull(Store.WaitForRow("Error " + _id));
            // The Error row shows writes have gone through; the pause gives a wrongly kept Info
            // entry time to appear.
            Thread.Sleep(500);
            Assert.Empty(Store.Rows("log_text = @value", "Info " + _id));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EntryGoesToTheLogFileWhenTheStoreFailsOrIsAdvancedIsSet(bool advanced)
        {
            ApplicationLogger.IsAdvanced = advanced;
            // With IsAdvanced set the store stays reachable and still gets no row, so the flag
            // alone chooses the file. Without the flag, the broken store forces the fallback.
            Store.WriteSettings(advanced ? "" : BrokenStore);
            Logger.LogERRORInformation("To file " + _id);

            Assert.True(Store.LogFileHas("ERROR com.honeywell.usp.common.applicationlogger.ApplicationLogger - To file " + _id));
            Assert.Empty(Store.Rows("log_text = @value", "To file " + _id));
        }

        [Fact]
        public void EventLogTakesEntriesThatPassItsLevelAndFallsBackToTheStore()
        {
            var folder = Path.Combine(Path.GetTempPath(), _id);
            Func<string> events = () => Directory.Exists(folder)
                ? string.Concat(Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText))
                : "";
            Store.WriteSettings("EnableWindowsEventLog=true", "WindowsEventLogLevel=Error");
            try
            {
                // Mono's local event log type writes entries as files under the given folder, one
                // subfolder per log; events() concatenates them all.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
                Logger.LogEntry(LogLevel.Info, logText: "Info " + _id);
                Logger.LogEntry(LogLevel.Error, logText: "Error " + _id);

                // Poll needs a non-null value for success, so a match returns an empty string.
                Assert.NotNull(Store.Poll(() => events().Contains("Error " + _id) ? "" : null));
                Assert.True(Directory.Exists(Path.Combine(folder, "Application")));
                Thread.Sleep(500);
                Assert.DoesNotContain("Info " + _id, events());

                // With an unrecognized type the event log cannot be written. The entry is then
                // expected in the store, with a non-null exception and text that continues with a
                // File Path part.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "unknown");
                Logger.LogEntry(LogLevel.Error, logText: "Fallback " + _id);
                Assert.NotNull(Store.Poll(() => Store.Rows("log_text LIKE @value AND exception IS NOT NULL",
                    "Fallback " + _id + "%File Path:%").FirstOrDefault()));
            }
            finally
            {
                // The variable is process-wide, so it is cleared even when an assertion fails.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void SystemSettingsGoWithEntriesAndNeedAParsableBuildDate()
        {
            Assert.Throws<FormatException>(() =>
                Logger.SetSystemSettings("System", "Type", false, "", "Test", new SystemDetails { BuildDate = "someday" }));
            // The failed call must not block a later valid one.
            SetSystemSettings();
            Logger.LogINFOString("With system " + _id);

            var row = Store.WaitForRow("With system " + _id);
            Assert.Equal("System " + _id, row["system_id"]);
            Assert.Equal("Computer " + _id, row["computer_name"]);
        }

        [Fact]
        public void SetLogLevelSetsTheLog4netRootLevel()
        {
            try
            {
                Logger.SetLogLevel(LogLevel.Warn);
                // The root level is reached through the Hierarchy cast. The finally block restores
                // All so later tests are not filtered.
                Assert.Equal(Level.Warn, ((Hierarchy)LogManager.GetRepository()).Root.Level);
            }
            finally
            {
                Logger.SetLogLevel(LogLevel.All);
            }
        }

        [Fact]
        public async Task UploadSendsPendingEntriesToTheServerAndDeletesThemOnceConfirmed()
        {
            SetSystemSettings();
            var texts = new[] { "First ", "Second ", "Third " }.Select(text => text + _id).ToList();
            texts.ForEach(text => Logger.LogINFOString(text));
            // All three rows must exist before the upload, or a late one would miss it.
            texts.ForEach(text => Assert.NotNull(Store.WaitForRow(text)));
            var server = new LogServer.Server(Store.ServerUrl);
            var console = Console.Out;
            var output = new StringWriter();
            // The log server prints what it receives to Console, so output is captured to check
            // the entries that arrived.
            Console.SetOut(output);
            server.Start();
            try
            {
                Assert.Equal(3, await Logger.UploadLogsToServer());
                // Disposing one client leaves another that is still open able to send.
                using (var client = new WebApiClient(null))
                {
                    new WebApiClient(null).Dispose();
                    // The test passes as long as this send does not throw.
                    await client.SendLogs(new List<ProtobufMessage.Models.LogEntry>());
                }
            }
            finally
            {
                // Stopping in finally frees the port for later tests even when an assertion fails.
                server.Stop();
                Console.SetOut(console);
            }

            // No rows remain, so the upload also removed the confirmed entries.
            Assert.Empty(Store.Rows("TRUE"));
            Assert.Contains("Computer " + _id, output.ToString());
            // The server prints each entry as its level, a colon and its text.
            texts.ForEach(text => Assert.Contains("Info: " + text, output.ToString()));
        }

        [Fact]
        public async Task UploadFailureGivesZeroAndLeavesEntriesPending()
        {
            Logger.LogINFOString("Kept " + _id);
            Assert.NotNull(Store.WaitForRow("Kept " + _id));

            // First an empty URL, then port 18081, where no server runs. Both must give 0.
            Store.WriteSettings("LogServerApiUrl=");
            Assert.Equal(0, await Logger.UploadLogsToServer());
            Store.WriteSettings("LogServerApiUrl=http://127.0.0.1:18081/");
            Assert.Equal(0, await Logger.UploadLogsToServer());

            // The row already exists, so WaitForRow returns it at once; its null stamp shows it is
            // still pending.
            Assert.Null(Store.WaitForRow("Kept " + _id)["server_uploaded_time"]);
            // WebApiClient logs the failed send as an Error entry of its own.
            Assert.NotNull(Store.Poll(() => Store.Rows("log_level = 'Error'").FirstOrDefault()));
        }

        [Fact]
        public async Task DeleteUploadedOldLogsDeletesOnlyConfirmedEntries()
        {
            Logger.LogINFOString("Uploaded " + _id);
            Logger.LogINFOString("Pending " + _id);
            Assert.NotNull(Store.WaitForRow("Uploaded " + _id));
            Assert.NotNull(Store.WaitForRow("Pending " + _id));
            // Stamps one row directly, as the server's confirmation would.
            Store.Execute("UPDATE log_entry SET server_uploaded_time = now() WHERE log_text = @value", "Uploaded " + _id);

            Assert.Equal(1, await Logger.DeleteUploadedOldLogs());
            Assert.Equal(new object[] { "Pending " + _id }, Store.Rows("TRUE").Select(row => row["log_text"]));

            Store.WriteSettings(BrokenStore);
            // An unreachable store gives 0 here rather than an exception.
            Assert.Equal(0, await Logger.DeleteUploadedOldLogs());
        }

        [Fact]
        public void GetConfigValueReadsAStringOrAnIntElseTheDefault()
        {
            Store.WriteSettings("Name=Value", "Number=12");
            var text = "";
            var number = 0;

            ConfigData.GetConfigValue("EldemexLog", "Name", ref text, "Default");
            Assert.Equal("Value", text);
            ConfigData.GetConfigValue("EldemexLog", "Number", ref number, 5);
            Assert.Equal(12, number);
            // The missing key replaces the earlier "Value" with the default.
            ConfigData.GetConfigValue("EldemexLog", "Missing", ref text, "Default");
            Assert.Equal("Default", text);
        }

        [Fact]
        public void DbNullValueGivesTheSqlNullOfTheTypeAndPassesOtherValues()
        {
            // Each SQL null matches the declared type of its argument, except TimeSpan?, which
            // maps to SqlDateTime.Null. The empty string also becomes SqlString.Null.
            Assert.Equal(SqlString.Null, ((string)null).DbNullValue());
            Assert.Equal(SqlString.Null, "".DbNullValue());
            Assert.Equal("Text", "Text".DbNullValue());
            Assert.Equal(SqlInt32.Null, ((int?)null).DbNullValue());
            Assert.Equal(7, ((int?)7).DbNullValue());
            Assert.Equal(SqlDateTime.Null, ((TimeSpan?)null).DbNullValue());
            Assert.Equal(SqlBinary.Null, ((byte[])null).DbNullValue());
        }

        [Fact]
        public void RollingFileAppenderWithEventRaisesUpdatedWithTheEvent()
        {
            // Touching Logger first makes sure the instance exists and has configured log4net, so
            // the appender can be found.
            Assert.NotNull(Logger);
            var appender = LogManager.GetRepository().GetAppenders().OfType<RollingFileAppenderWithEvent>().Single();
            string message = null;
            // The handler reads the appender's loggingEvent field, so it sees the event being
            // appended when Updated fires.
            EventHandler updated = (sender, e) => message = ((RollingFileAppenderWithEvent)sender).loggingEvent.RenderedMessage;
            appender.Updated += updated;
            LogManager.GetLogger("Tests").Info("Appended " + _id);
            // Unsubscribing keeps later appends from overwriting message.
            appender.Updated -= updated;

            Assert.Equal("Appended " + _id, message);
        }

        private void SetSystemSettings()
        {
            // Tagging the system id and computer name with the test's id lets rows and server
            // output be matched to this test.
            Logger.SetSystemSettings("System " + _id, "Type", true, "Gateway", "Test", new SystemDetails
            {
                BuildDate = "2024-05-01", ComputerName = "Computer " + _id, MacAddress = "00-11-22-33-44-55",
                SystemVersion = "1.2.3"
            });
        }
    }
}
