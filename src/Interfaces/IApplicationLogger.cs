namespace com.honeywell.usp.common.applicationlogger.Interfaces
{
  /// <summary>
  /// The type ApplicationLogger is known by; nothing calls through it, so it declares no member.
  /// </summary>
  public interface IApplicationLogger
  {
  }
}
