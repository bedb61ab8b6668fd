namespace Stratus.WindowsClient.Updater.Service
{
	public interface IInstaller
	{
		/// <summary>
		/// True when the installer at the path was accepted and its installation started.
		/// </summary>
		bool RunFromPath(string path);
	}
}
