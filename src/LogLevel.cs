namespace com.honeywell.usp.common.applicationlogger
{
  /// <summary>
  /// Higher values mean higher severity, e.g. Error (1000) outranks Warn (900); All and Off sit at
  /// the int extremes so they bound every other level.
  /// </summary>
  public enum LogLevel
  {
    Alert = 1300,

    ///<summary>
    ///Special value that can be used to capture all messages
    ///</summary>
    All = int.MinValue,

    Critical = 1200,
    Debug = 600,
    Emergency = 1500,
    Error = 1000,
    Fatal = 1400,
    Fine = 500,
    Finer = 300,
    Finest = 100,
    Info = 700,
    Notice = 800,

    ///<summary>
    ///Special value that turns off all log messages.
    ///</summary>
    Off = int.MaxValue,
    Severe = 1100,
    Trace = 400,
    Verbose = 200,
    Warn = 900

  }
}
