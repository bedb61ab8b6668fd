namespace Stratus.WindowsClient.Updater.Service
{
	public interface IEvsatixProcessController
	{
		/// <summary>
		/// Ends the running client so its files can be replaced.
		/// </summary>
		void CloseEvsatix();
	}
}
