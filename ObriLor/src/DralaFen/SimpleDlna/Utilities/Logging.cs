/*
 * Wraps a log4net logger in a few short calls that classes inherit or hold as a field. The logger
 * comes from GetType(), so a subclass such as BaseFile logs under its own name, while a plain new
 * Logging() logs under Logging.
 */
using System;
using log4net;

namespace DralaFen.SimpleDlna.Utilities
{
	/// <summary>
	/// log4net behind a few short calls; the logger is named after the concrete class.
	/// </summary>
	public class Logging
	{
		private readonly ILog log;

		public Logging()
		{
			log = LogManager.GetLogger(GetType());
		}

		/// <summary>
		/// Uses the exception's message as the log text, so a null exception throws here.
		/// </summary>
		public void Debug(Exception exception)
		{
			log.Debug(exception.Message, exception);
		}

		public void Info(string message)
		{
			log.Info(message);
		}

		public void InfoFormat(string format, params object[] args)
		{
			log.InfoFormat(format, args);
		}

		public void Warn(string message)
		{
			log.Warn(message);
		}

		public void Error(string message)
		{
			log.Error(message);
		}

		public void Error(string message, Exception exception)
		{
			log.Error(message, exception);
		}

		public void Error(Exception exception)
		{
			log.Error(exception.Message, exception);
		}
	}
}
