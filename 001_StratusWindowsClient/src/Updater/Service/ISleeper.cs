/*
 * Blocks the caller for a given TimeSpan, through an interface.
 */
using System;

namespace Stratus.WindowsClient.Updater.Service
{
	public interface ISleeper
	{
		void Sleep(TimeSpan delay);
	}
}
