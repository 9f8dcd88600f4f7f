namespace Shared.Utility;

using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using OperatingSystem = Shared.Debug.OperatingSystem;

public static class ConsoleExecutor
{
	/// <summary>
	/// The whole argument string is wrapped in double quotes and passed to cmd.exe /C on Windows,
	/// otherwise to /bin/sh -c.
	/// </summary>
	public static async Task<ProcessResult> ExecuteShellAsync(string arguments, int timeoutMilliseconds = 10_000)
	{
		// default to sh, if we don't know the platform
		var shell = "/bin/sh";
		var shellArgPrefix = "-c";
		if (PlatformInformation.DetectOs() == OperatingSystem.Windows)
		{
			shell = "cmd.exe";
			shellArgPrefix = "/C";
		}
		return await ExecuteAsync(shell, $@"{shellArgPrefix} ""{arguments}""", timeoutMilliseconds);
	}

	/// <summary>
	/// Runs a command with a hard timeout and captures its stdout and stderr as UTF-8. A process
	/// that cannot start throws instead of returning a result.
	/// </summary>
	public static async Task<ProcessResult> ExecuteAsync(string fileName, string arguments, int timeoutMilliseconds = 10_000)
	{
		Log.Debug($"Running '''{fileName} {arguments}''' with timeout {timeoutMilliseconds}ms.");

		var startInfo = new ProcessStartInfo
		{
			FileName = fileName,
			Arguments = arguments,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding = Encoding.UTF8,
		};

		using var process = new Process();
		process.StartInfo = startInfo;
		process.EnableRaisingEvents = false;

		if (!process.Start())
		{
			throw new InvalidOperationException("Failed to start process.");
		}

		// Final cancellation token source whose cancellation signals the completion of reading the
		// output. This is used to ensure that we don't wait indefinitely for the process to exit,
		// e.g. in case processes are still holding the stderr/stdout.
		// Note: this also waits for stdout/stderr to be closed, which is an additional 5 sec.
		using var finalCancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds + 5000);
		// Reading starts before the wait so that a child filling a pipe buffer cannot block its
		// own exit. With the default 10000 ms, these reads may run until 15000 ms. If they are
		// cancelled, the awaits below throw OperationCanceledException to the caller.
		var stdoutTask = process.StandardOutput.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
		var stderrTask = process.StandardError.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);

		// Our own cancellation token source that gets cancelled after the specified timeout.
		using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);

		var timedOut = false;
		try
		{
			await process.WaitForExitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			Log.Warn($"Process '''{fileName} {arguments}''' timed out after {timeoutMilliseconds} milliseconds.");

			timedOut = true;
			try
			{
				if (!process.HasExited)
				{
					Log.Debug($"Killing process '''{fileName} {arguments}'''.");
					// Passing true kills the whole process tree, so children still holding the
					// pipes are stopped too.
					process.Kill(true);
					await process.WaitForExitAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
				}
			}
			catch
			{
				// Ignored.
			}
		}

		var stdout = await stdoutTask;
		var stderr = await stderrTask;

		Log.Debug($"Process '''{fileName} {arguments}''' completed.\n" +
				  $"stdout: {stdout}\n" +
				  $"stderr: {stderr}\n" +
				  $"exit code: {process.ExitCode}\n" +
				  $"timed out: {timedOut}");

		// ExitCode is null exactly when the run timed out.
		return new ProcessResult
		{
			ExitCode = timedOut ? null : process.ExitCode,
			StandardOutput = stdout.Trim(),
			StandardError = stderr.Trim(),
			TimedOut = timedOut,
		};
	}

	public class ProcessResult
	{
		public int? ExitCode { get; set; }
		public string? StandardOutput { get; set; }
		public string? StandardError { get; set; }
		public bool TimedOut { get; set; }

		/// <summary>
		/// Example: stdout "ok", empty stderr and exit code 0 give "ok", four line breaks, then
		/// "Process has exited with code 0".
		/// </summary>
		public string FullOutput => $"{StandardOutput}{Environment.NewLine}{Environment.NewLine}{StandardError}{Environment.NewLine}{Environment.NewLine}" + (TimedOut ? "[Process timed out]" : $"Process has exited with code {ExitCode}");
	}
}
