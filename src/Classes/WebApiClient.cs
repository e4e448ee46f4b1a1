/*
 * Sends batches of log entries to a logging server as encrypted JSON. The constructor reads the
 * server URL and timeout from configuration and builds the HttpClient that every later SendLogs
 * call reuses. SendLogs wraps the entries with the system info and a UTC transmit time, encrypts
 * them, posts them, and decrypts the reply. When the reply reports success, it records the upload
 * time through DbLogger. Any failure is logged and rethrown, and Dispose releases the client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ProtobufMessage.Interfaces;
using ProtobufMessage.Models;


namespace com.honeywell.usp.common.applicationlogger.Classes
{
  internal sealed class WebApiClient : IDisposable
  {
    /// <summary>
    /// Each instance has its own client, disposed with the instance.
    /// </summary>
    private HttpClient _client;
    private bool _disposed = false;
    
    private SystemInfo systemInfo;

    public WebApiClient(SystemInfo systemInfo)
    {
      this.systemInfo = systemInfo;
      SetupClient();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer passes false, so the client is not touched on that path, and the _disposed
    /// flag makes repeated calls do nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }

      if (disposing && _client != null)
      {
        _client.Dispose();
        _client = null;
      }

      _disposed = true;
    }

    ~WebApiClient()
    {
      Dispose(false);
    }

    public async Task SendLogs(List<LogEntry> logEntries)
    {
      // A null list sends nothing, but an empty list is still posted.
      if (logEntries == null)
      {
        return;
      }
      try
      {
        LogMessage logMessage = new LogMessage
        {
          TransmitDate = DateTime.UtcNow,
          SystemInfo = systemInfo,
          LogEntries = new List<ILogEntry>(logEntries)
        };
        Encryption encryption = new Encryption();
        EncryptedMessage encryptedMessage = encryption.EncryptLogMessage(logMessage);
        HttpResponseMessage response = await _client.PostAsJsonAsync("api/logging", encryptedMessage);
        // A non-success status throws here, so the reply body is read only after a 2xx response.
        response.EnsureSuccessStatusCode();
        EncryptedMessage returnMessage = await response.Content.ReadAsAsync<EncryptedMessage>();
        IServerResponseMessage decryptedMessage = encryption.DecryptServerMessage(returnMessage);
        if (decryptedMessage.TransmissionSuccess)
        {
          await DbLogger.UpdateServerUploadedTime(decryptedMessage);
        }
      }
      catch (Exception e)
      {
        // The error is logged and then rethrown, so callers still see the failure.
        ApplicationLogger.Instance.LogEntry(LogLevel.Error, e);
        throw;
      }
    }

    /// <summary>
    /// Gets logging server API URL from configuration file and set up client.
    /// </summary>
    private void SetupClient()
    {
      string url = string.Empty;
      int timeOut = 0;
      ConfigData.GetConfigValue("EldemexLog", "LogServerApiUrl", ref url, string.Empty);
      ConfigData.GetConfigValue("EldemexLog", "LogServerTimeout", ref timeOut, 0);

      if (string.IsNullOrEmpty(url))
      {
        throw new ArgumentNullException("Logging server URL not set.");
      }

      // Zero or negative values become 1, which gives a one-minute timeout, while a configured 5
      // gives five minutes.
      if (timeOut <= 0)
      {
        timeOut = 1;
      }

      _client = new HttpClient { BaseAddress = new Uri(url) };
      _client.DefaultRequestHeaders.Accept.Clear();
      _client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
      _client.Timeout = new TimeSpan(0, 0, timeOut, 0); // days, hours, minutes, seconds (TimeOut given in minutes)
    }

  }
}
