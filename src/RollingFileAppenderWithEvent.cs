/*
 * Adds a change notification to log4net's rolling file appender: after each event is written to
 * the file, the event is kept on the appender and subscribers to Updated are told.
 */
using log4net.Appender;
using log4net.Core;
using System;

namespace com.honeywell.usp.common.applicationlogger
{
    public class RollingFileAppenderWithEvent : RollingFileAppender
    {
        public event EventHandler Updated;
        /// <summary>
        /// Holds only the most recent event, and is set only when Updated has subscribers; handlers
        /// read it from the sender.
        /// </summary>
        public LoggingEvent loggingEvent = null;
        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
            if (Updated != null)
            {
                this.loggingEvent = loggingEvent;
                Updated(this, new EventArgs());
            }
        }
    }
}
