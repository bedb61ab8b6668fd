using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Updater.Service
{
	/// <summary>
	/// The progress window shown to the user while an update installs.
	/// </summary>
	public interface IInstallationUi : IDisposable
	{
		bool Start();

		void Show();

		void ShowProgress();

		/// <summary>
		/// Asks the user whether to try again; false when the user cancels.
		/// </summary>
		Task<bool> ShowRetryAndGetInputAsync();
	}
}
