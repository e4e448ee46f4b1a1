/*
 * Contract for a disposable logger that writes one entry asynchronously and returns a bool result.
 */
using System;
using System.Threading.Tasks;
using ProtobufMessage.Interfaces;

namespace com.honeywell.usp.common.applicationlogger.Interfaces
{
  // ReSharper disable once InconsistentNaming
  public interface IDbLogger : IDisposable
  {
    Task<bool> WriteLogAsync(ILogEntry logEntry);
  }
}
