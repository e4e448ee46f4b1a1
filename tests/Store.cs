/*
 * Opens a fresh Npgsql connection for each call. Every query binds exactly one parameter named
 * value, with null sent as DBNull, so a condition can use @value or ignore it. Poll drives all
 * waiting: WaitForRow and LogFileHas wrap a single read in it and return as soon as the read
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Appender;
using Npgsql;

namespace Tests
{
    /// <summary>
    /// The settings file, the store and the log file as the tests see them. The logger writes in the
    /// background, so reads poll, for 15 seconds at most.
    /// </summary>
    internal static class Store
    {
        public const string ConnectionString = "Host=localhost;Username=applog;Password=applog;Database=applog";
        public const string ServerUrl = "http://127.0.0.1:18080/";

        public static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Honeywell", "Eldemex", "Express", "Eldemex.dat");

        /// <summary>
        /// Writes the settings file; a key given here comes before its default and so wins.
        /// </summary>
        public static void WriteSettings(params string[] settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // For example, WriteSettings("ApplicationLogLevel=Error") writes [EldemexLog], then
            // ApplicationLogLevel=Error, then ApplicationLogLevel=All and the other defaults.
            // Calling it with no arguments gives just the section and the defaults.
            File.WriteAllLines(SettingsFile, new[] { "[EldemexLog]" }.Concat(settings).Concat(new[]
            {
                "ApplicationLogLevel=All", "LogDbConnectionString=" + ConnectionString,
                "EnableWindowsEventLog=false", "LogServerApiUrl=" + ServerUrl, "LogServerTimeout=1"
            }));
        }

        public static List<Dictionary<string, object>> Rows(string condition, object value = null)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand("SELECT * FROM log_entry WHERE " + condition, connection))
            {
                connection.Open();
                // The parameter is bound even when the condition does not mention it.
                command.Parameters.AddWithValue("value", value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(Enumerable.Range(0, reader.FieldCount)
                            .ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
                    }
                }
            }

            return rows;
        }

        public static Dictionary<string, object> WaitForRow(string text)
        {
            // Returns the first matching row, or null when none appears in time.
            return Poll(() => Rows("log_text = @value", text).FirstOrDefault());
        }

        public static void Execute(string sql, object value = null)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("value", value ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        public static string LogFile()
        {
            // Single throws unless exactly one RollingFileAppender is configured.
            var appender = LogManager.GetRepository().GetAppenders().OfType<RollingFileAppender>().Single();
            // FileShare.ReadWrite lets the file open while log4net still holds it for writing.
            using (var stream = new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool LogFileHas(string text)
        {
            return Poll(() => LogFile().Contains(text) ? text : null) != null;
        }

        public static T Poll<T>(Func<T> read) where T : class
        {
            // 150 tries with 100 ms pauses gives about 15 seconds, plus the time each read takes.
            for (var tries = 0; tries < 150; tries++)
            {
                var value = read();
                if (value != null)
                {
                    return value;
                }

                Thread.Sleep(100);
            }

            // Callers either assert not-null or index the result, so a timeout surfaces as a
            // failed assertion or a NullReferenceException.
            return null;
        }
    }
}
