/*
 * Times a block of code and logs the elapsed milliseconds when it is disposed. Start starts the
 * stopwatch and returns this struct boxed as IDisposable. Dispose always stops the stopwatch, but
 * logs only if the level is enabled and the condition accepts the elapsed time. The scope name is
 * included in the message when one was given.
 */
using System;
using Microsoft.Extensions.Logging;

namespace ValviRex.Extensions.Logging
{
	internal readonly struct TimedLogScope : IDisposable
	{
		/// <summary>
		/// Used in place of a null condition, so every duration is logged.
		/// </summary>
		private static readonly Predicate<long> AlwaysTrue = elapsed => true;

		private readonly string? _name;

		private readonly Predicate<long> _condition;

		private readonly ILogger _logger;

		private readonly LogLevel _logLevel;

		private readonly IStopwatch _stopwatch;

		public TimedLogScope(string? name, Predicate<long>? condition, ILogger logger, LogLevel logLevel, IStopwatch? stopwatch)
		{
			this._name = name;
			this._logger = logger;
			this._logLevel = logLevel;
			this._condition = condition ?? AlwaysTrue;
			this._stopwatch = stopwatch ?? new DefaultStopwatch();
		}

		public IDisposable Start()
		{
			this._stopwatch.Start();
			// The boxed copy shares the same stopwatch reference, so disposing it stops the
			// stopwatch started here.
			return this;
		}

		public void Dispose()
		{
			this._stopwatch.Stop();
			if (!this._logger.IsEnabled(this._logLevel))
			{
				return;
			}

			long elapsed = this._stopwatch.ElapsedMilliseconds;
			Predicate<long> condition = this._condition;
			bool shouldLog = condition != null && condition(elapsed);
			if (shouldLog)
			{
				if (this._name != null)
				{
					this._logger.Log(this._logLevel, "", this._name, elapsed);
					return;
				}

				this._logger.Log(this._logLevel, "", elapsed);
			}
		}
	}
}
