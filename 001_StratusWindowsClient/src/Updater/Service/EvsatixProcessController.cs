using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Updater.Service
{
	/// <summary>
	/// Production <see cref="IEvsatixProcessController"/>. Delegates to the
	/// static <see cref="ProcessUtils.CloseEvsatix"/> helper, which is called
	/// before the installer runs.
	/// </summary>
	public class EvsatixProcessController : IEvsatixProcessController
	{
		/// <summary>
		/// Called before the installer runs so the running client does not hold files the installer
		/// replaces.
		/// </summary>
		public void CloseEvsatix()
		{
			ProcessUtils.CloseEvsatix();
		}
	}
}
