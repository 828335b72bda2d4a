/*
 * Adapts the framework Stopwatch to IStopwatch, with explicit members that forward to the
 * inherited Start, Stop and ElapsedMilliseconds.
 */
using System.Diagnostics;

namespace ValviRex.Extensions.Logging
{
	internal sealed class DefaultStopwatch : Stopwatch, IStopwatch
	{
		void IStopwatch.Start()
		{
			this.Start();
		}

		void IStopwatch.Stop()
		{
			this.Stop();
		}

		long IStopwatch.ElapsedMilliseconds
		{
			get
			{
				return this.ElapsedMilliseconds;
			}
		}
	}
}
