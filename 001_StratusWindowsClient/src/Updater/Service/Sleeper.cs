using System;
using System.Threading;

namespace Stratus.WindowsClient.Updater.Service
{
	/// <summary>
	/// Production <see cref="ISleeper"/> — wraps the static
	/// <see cref="Thread.Sleep(TimeSpan)"/>.
	/// </summary>
	public class Sleeper : ISleeper
	{
		/// <summary>
		/// Blocks the calling thread for the whole delay.
		/// </summary>
		public void Sleep(TimeSpan delay)
		{
			Thread.Sleep(delay);
		}
	}
}
