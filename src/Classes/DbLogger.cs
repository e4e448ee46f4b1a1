/*
 * Keeps log entries in a PostgreSQL table named log_entry. Each entry is inserted with a null
 * server_uploaded_time and is read back, oldest id first, while that column stays null. Once a
 * server reply lists an entry's id, its column is stamped with the current time. Only stamped rows
 * are ever deleted, so an entry the server never confirmed stays pending. Each call opens and
 * disposes its own connection and reads the connection string from the settings again, so a
 * changed settings file takes effect on the next call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using com.honeywell.usp.common.applicationlogger.Extensions;
using Npgsql;
using ProtobufMessage.Interfaces;
using ProtobufMessage.Models;

namespace com.honeywell.usp.common.applicationlogger.Classes
{
    /// <summary>
    /// The local store: the table of Schema.sql in the PostgreSQL database that LogDbConnectionString
    /// names in the settings file.
    /// </summary>
    internal static class DbLogger
    {
        /// <summary>
        /// Returns false on any failure, so the caller can write the entry to the log file instead.
        /// </summary>
        public static async Task<bool> WriteLogAsync(LogEntry logEntry)
        {
            // The keys serve as both column and parameter names, so the INSERT built from them
            // always matches the values. For example, log_date and log_level give "INSERT INTO
            // log_entry (log_date, log_level, …) VALUES (@log_date, @log_level, …)". id and
            // server_uploaded_time are not set here. Through DbNullValue, a null or empty string
            // becomes a SQL null and is stored as NULL.
            var values = new Dictionary<string, object>
            {
                ["log_date"] = logEntry.LogDate,
                ["log_level"] = logEntry.LogLevel,
                ["log_text"] = logEntry.LogText.DbNullValue(),
                ["method_name"] = logEntry.MethodName.DbNullValue(),
                ["file_path"] = logEntry.FilePath.DbNullValue(),
                ["source_line_number"] = logEntry.SourceLineNumber,
                ["caller"] = logEntry.Caller.DbNullValue(),
                ["caller_layer"] = logEntry.CallerLayer.DbNullValue(),
                ["execution_time"] = logEntry.ExecutionTime,
                ["exception"] = logEntry.Exception.DbNullValue(),
                ["system_id"] = logEntry.SystemId.DbNullValue(),
                ["computer_name"] = logEntry.ComputerName.DbNullValue()
            };

            try
            {
                await ExecuteAsync($"INSERT INTO log_entry ({string.Join(", ", values.Keys)}) " +
                                   $"VALUES (@{string.Join(", @", values.Keys)})", values);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The entries that the log server has not confirmed yet, oldest first.
        /// </summary>
        public static async Task<List<LogEntry>> GetLogEntriesForServer()
        {
            var logEntries = new List<LogEntry>();

            // Every pending row is loaded into memory in one query; no limit is applied.
            using (var connection = await OpenAsync())
            using (var command = new NpgsqlCommand(
                       "SELECT * FROM log_entry WHERE server_uploaded_time IS NULL ORDER BY id", connection))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // Nullable text columns are read with "as string", which turns DBNull into
                    // null. log_level, id, log_date, source_line_number and execution_time are
                    // cast directly, so a NULL in any of them throws. The initializer fills the
                    // stored id, date, execution time, exception text and system fields, which the
                    // constructor arguments do not carry.
                    logEntries.Add(new LogEntry((string)reader["log_level"], reader["log_text"] as string,
                        reader["method_name"] as string, reader["file_path"] as string,
                        (int)reader["source_line_number"], reader["caller"] as string,
                        reader["caller_layer"] as string, null, null)
                    {
                        Id = (long)reader["id"],
                        LogDate = (DateTime)reader["log_date"],
                        ExecutionTime = (int)reader["execution_time"],
                        Exception = reader["exception"] as string,
                        SystemId = reader["system_id"] as string,
                        ComputerName = reader["computer_name"] as string
                    });
                }
            }

            return logEntries;
        }

        /// <summary>
        /// Marks the entries that the server's reply names as uploaded.
        /// </summary>
        public static Task<int> UpdateServerUploadedTime(IServerResponseMessage serverResponse)
        {
            // The long[] goes to Npgsql as an array, so ANY matches all listed ids in one
            // statement. Ids not in the table are skipped, and an empty list updates nothing and
            // returns 0.
            return ExecuteAsync("UPDATE log_entry SET server_uploaded_time = now() WHERE id = ANY(@ids)",
                new Dictionary<string, object> { ["ids"] = serverResponse.LogEntryIds.ToArray() });
        }

        /// <summary>
        /// Deletes the entries that the server confirmed and returns how many there were.
        /// </summary>
        public static Task<int> DeleteUploadedOldLogs()
        {
            // Rows qualify by the stamp alone; their age is not checked. An empty dictionary is
            // passed because ExecuteAsync always takes parameters.
            return ExecuteAsync("DELETE FROM log_entry WHERE server_uploaded_time IS NOT NULL",
                new Dictionary<string, object>());
        }

        private static async Task<NpgsqlConnection> OpenAsync()
        {
            var connectionString = "";
            // The default is an empty string. A missing or unusable connection string makes
            // OpenAsync throw here, before any command is built.
            ConfigData.GetConfigValue("EldemexLog", "LogDbConnectionString", ref connectionString, string.Empty);
            var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();
            return connection;
        }

        private static async Task<int> ExecuteAsync(string sql, Dictionary<string, object> parameters)
        {
            using (var connection = await OpenAsync())
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    // The SQL types' nulls from DbNullValue go to Npgsql as DBNull.
                    var value = parameter.Value is INullable nullable && nullable.IsNull ? DBNull.Value : parameter.Value;
                    command.Parameters.AddWithValue(parameter.Key, value);
                }

                // The result is the number of affected rows, which the update and delete methods
                // return.
                return await command.ExecuteNonQueryAsync();
            }
        }
    }
}
