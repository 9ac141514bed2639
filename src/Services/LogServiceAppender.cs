/*
 * A rolling file appender that formats each event with its layout and copies the text into the
 * shared LogService's line list and warning buffer before the file write; while LogService is not
 * yet set, only the file is written.
 */
using System.IO;
using log4net.Appender;
using log4net.Core;
using synchronizer.Unity;

namespace synchronizer.Services
{
	public class LogServiceAppender : RollingFileAppender
	{
		protected override void Append(LoggingEvent loggingEvent)
		{
			LogService logService = UnityConfigurator.LogService;
			if (logService != null)
			{
				var writer = new StringWriter();
				Layout.Format(writer, loggingEvent);
				logService.Add(writer.ToString());
				logService.AddLogingEventToLogsBuffer(loggingEvent, writer.ToString());
			}

			base.Append(loggingEvent);
		}

		protected override void Append(LoggingEvent[] loggingEvents)
		{
			foreach (var loggingEvent in loggingEvents)
			{
				Append(loggingEvent);
			}

			base.Append(loggingEvents);
		}
	}
}
