/*
 * Decides whether the process on the client end of a named-pipe server connection may use the
 * updater. IsAuthorized resolves the client's process ID, maps it to an executable path, checks
 * that the file exists and then checks its signature. It returns false with a logged message at
 * the first failing step, and (true, null) otherwise. Each step is a delegate that defaults to the
 * Win32-backed helpers here or to Verification.VerifyCert. Whether the service's own executable is
 * signed is checked once in the constructor, and if it is not, the signature step is skipped.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Wmi;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'UpdaterPipeAuthorizer' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos', 'tvossimulator'

namespace Stratus.WindowsClient.Updater.Service
{
	internal class UpdaterPipeAuthorizer
	{
		/// <summary>
		/// This Win32 access right is enough for QueryFullProcessImageName on the caller's process.
		/// </summary>
		private const uint ProcessQueryLimitedInformation = 0x1000;
		/// <summary>
		/// This is the starting buffer size in characters, which GetProcessPath doubles as needed.
		/// </summary>
		private const int MaxProcessPathLength = 260;
		/// <summary>
		/// Win32 ERROR_INSUFFICIENT_BUFFER is the only error that makes GetProcessPath retry with a
		/// larger buffer.
		/// </summary>
		private const int ErrorInsufficientBuffer = 122;

		private readonly Func<NamedPipeServerStream, uint?> _tryGetClientProcessId;
		private readonly Func<uint, string> _getProcessPath;
		private readonly Func<string, bool> _verifyCert;
		/// <summary>
		/// The value is fixed for the object's lifetime. UpdaterPipeServer shares one static
		/// instance, so all its servers use a single result.
		/// </summary>
		private readonly bool _skipCallerVerification;

		public UpdaterPipeAuthorizer(
			Func<NamedPipeServerStream, uint?> tryGetClientProcessId = null,
			Func<uint, string> getProcessPath = null,
			Func<string, bool> verifyCert = null,
			Func<bool> isOwnExecutableSigned = null)
		{
			// Null arguments select the real implementations, so a caller can replace any single
			// step.
			_tryGetClientProcessId = tryGetClientProcessId ?? TryGetClientProcessId;
			_getProcessPath = getProcessPath ?? GetProcessPath;
			_verifyCert = verifyCert ?? Verification.VerifyCert;

			// In release the updater service runs from a signed binary, so signatures can
			// be verified reliably. On developer/debug builds the service exe is usually
			// unsigned, so the caller signature check cannot be expected to pass — there
			// the check is skipped in favour of the pipe-server-side access rule.
			var ownExecutableSigned = isOwnExecutableSigned ?? IsOwnExecutableSigned;
			_skipCallerVerification = !ownExecutableSigned();
		}

		public (bool Authorized, string Error) IsAuthorized(NamedPipeServerStream pipeServer)
		{
			var processId = _tryGetClientProcessId(pipeServer);
			if (!processId.HasValue)
			{
				var error = "Could not determine updater pipe caller process ID.";
				Log.Warn(error);
				return (false, error);
			}

			string processPath;
			try
			{
				// Exceptions from the path lookup become a denied result instead of propagating.
				// GetProcessPath, for example, throws when OpenProcess or the path query fails.
				processPath = _getProcessPath(processId.Value);
			}
			catch (Exception ex)
			{
				var error = $"Failed to resolve updater pipe caller path for process '{processId.Value}': {ex.Message}";
				Log.Warn(error);
				return (false, error);
			}

			// The caller is also denied when its resolved path does not name an existing file.
			if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
			{
				var error = $"Updater pipe caller process '{processId.Value}' does not have a valid executable path.";
				Log.Warn(error);
				return (false, error);
			}

			if (_skipCallerVerification)
			{
				Log.Warn($"Updater service executable is not signed by Evsatix, so skipping caller signature check for '{processPath}' (PID {processId.Value}). This should only happen on developer/debug builds.");
				// Authorization succeeds here without a signature check, so the existence check
				// above is the last check applied.
				return (true, null);
			}

			try
			{
				// An exception from the verifier is treated the same as a failed signature check.
				if (!_verifyCert(processPath))
				{
					var error = $"Updater pipe caller process '{processId.Value}' is not signed with an accepted Evsatix certificate.";
					Log.Warn(error);
					return (false, error);
				}
			}
			catch (Exception ex)
			{
				var error = $"Failed to verify caller signature for updater pipe caller process '{processId.Value}': {ex.Message}";
				Log.Warn(error);
				return (false, error);
			}

			Log.Info($"Authorized updater pipe caller '{processPath}' (PID {processId.Value}).");
			return (true, null);
		}

		// Checks the signature of the updater service (this process). When that cannot be
		// determined, it reports signed so that the caller signature check is not skipped.
		private static bool IsOwnExecutableSigned()
		{
			var servicePath = Environment.ProcessPath;
			if (string.IsNullOrWhiteSpace(servicePath))
			{
				Log.Warn("Updater service executable path could not be determined; not skipping caller signature check.");
				return true;
			}

			try
			{
				return Verification.VerifyCert(servicePath);
			}
			catch (Exception ex)
			{
				Log.Warn($"Failed to verify signature of updater service executable '{servicePath}': {ex.Message}. Not skipping caller signature check.");
				return true;
			}
		}

		private static uint? TryGetClientProcessId(NamedPipeServerStream pipeServer)
		{
			// Null is returned when the wrapper reports failure, and IsAuthorized turns that into
			// a denial.
			if (!PipeSystemWrapper.GetNamedPipeClientProcessId(pipeServer?.SafePipeHandle, out var processId))
			{
				return null;
			}

			return processId;
		}

		private static string GetProcessPath(uint processId)
		{
			// The process is opened with limited query rights only, which is enough to read its
			// image path.
			var processHandle = PipeSystemWrapper.OpenProcess(
				ProcessQueryLimitedInformation,
				false,
				processId);
			if (processHandle == IntPtr.Zero)
			{
				throw new InvalidOperationException($"Could not open updater pipe caller process '{processId}'. Win32 error: {Marshal.GetLastWin32Error()}.");
			}

			try
			{
				var capacity = MaxProcessPathLength;
				// The loop repeats until the query succeeds or fails with an error other than
				// insufficient buffer. Capacity grows 260 → 520 → 1040 characters and so on.
				while (true)
				{
					var buffer = new StringBuilder(capacity);
					var bufferLength = buffer.Capacity;
					if (PipeSystemWrapper.QueryFullProcessImageName(processHandle, 0, buffer, ref bufferLength))
					{
						// On success, bufferLength holds the number of characters written, so only
						// that part of the buffer is returned.
						return buffer.ToString(0, bufferLength);
					}

					var win32Error = Marshal.GetLastWin32Error();
					if (win32Error != ErrorInsufficientBuffer)
					{
						throw new InvalidOperationException($"Could not query updater pipe caller path for process '{processId}'. Win32 error: {win32Error}.");
					}

					capacity *= 2;
				}
			}
			finally
			{
				// The handle is closed on every exit, including the throws inside the loop.
				PipeSystemWrapper.CloseHandle(processHandle);
			}
		}
	}
}
#pragma warning restore CA1416
