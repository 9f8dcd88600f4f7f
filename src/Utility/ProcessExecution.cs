/*
 * Starts external processes in two ways: shell-executing a URL or a browser with arguments, or
 * running a command with its output captured. The capture path reads stdout and stderr through
 * events and waits on a two-count countdown for both streams to end. Runs that time out are killed
 * and give null.
 */
namespace Shared.Utility;

using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

    public static class ProcessExecution
    {
        /// <summary>
        /// Shell execution hands the URL to whatever the system has registered for it, with the
        /// user's profile as the working directory.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = url,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                };

                // True only when Process.Start hands back a process object; false when it returns
                // null, which can happen when no new process was started.
                return Process.Start(startInfo) != null;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
                // The native start failure is logged here, and callers receive a display-ready
                // error in its place.
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        public static bool OpenUrl(string browserPath, string url, params string[] arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = browserPath,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true
                };

                // ArgumentList quotes each entry separately, so the URL and every extra argument
                // reach the browser as distinct arguments.
                startInfo.ArgumentList.Add(url);
                foreach (var arg in arguments)
                {
                    startInfo.ArgumentList.Add(arg);
                }

                return Process.Start(startInfo) != null;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// Runs a command and returns its output as a string.
        /// </summary>
        /// <param name="path">The full path of the process being executed. This is ignored if <paramref name="processInfo"/> is not null.</param>
        /// <param name="args">The process arguments</param>
        /// <param name="timeout">Timeout in milliseconds for the command to execute.</param>
        /// <param name="onlyLogError">Will not log any stdout output captured from the process if set to true.</param>
        /// <returns>stdout output, or null if the process or its output did not end in time.</returns>
        public static string? RunProcessAndGetOutput(string path, string args, ProcessStartInfo? processInfo = null, int timeout = 5_000, bool onlyLogError = false)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // A caller-supplied ProcessStartInfo is changed in place below, and path and args are
            // then used only in log messages.
            if (processInfo == null)
            {
                processInfo = new ProcessStartInfo(path, args);
            }
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;


            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            using (Process process = new Process { StartInfo = processInfo })
            {
                // One count for each stream: each handler signals when it receives null Data,
                // which marks the end of its stream.
                CountdownEvent countdownEvent = new CountdownEvent(2);
                process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        stdout.AppendLine(e.Data);
                    else
                        countdownEvent.Signal();
                };

                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                        stderr.AppendLine(e.Data);
                    else
                        countdownEvent.Signal();
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // With the default 5000 ms, the process gets 5000 ms to exit, and then its streams
                // get a further 2500 ms to close.
                if (process.WaitForExit(timeout))
                {
                    // The timeout for stdout reading matched the one for execution
                    // Once the program exited we only want to wait for half of the timeout
                    // in case the data is not fully there yet
                    if (!countdownEvent.Wait(timeout / 2))
                    {
                        Log.Warn($"Output of '{path} {args}' did not end within {timeout / 2} milliseconds after the process exited.");
                        // The exit code is not reported here; an unfinished stream is treated the
                        // same as a timeout.
                        return null;
                    }

                    stopWatch.Stop();

                    string output = stdout.ToString().Trim();
                    // Only the logged copy has its line breaks turned into a literal \n; the
                    // returned output keeps them.
                    var outputOneLine = output.Replace(Environment.NewLine, "\\n").Trim();
                    if (!onlyLogError)
                        Log.Debug("Full stdout: " + outputOneLine);

                    // A 250-character line is logged as its first 100 characters followed by
                    // "...[250]".
                    if (outputOneLine.Length > 100)
                    {
                        var origOutputLength = outputOneLine.Length;
                        outputOneLine = $"{outputOneLine.Substring(0, 100)}...[{origOutputLength}]";
                    }

                    if (!onlyLogError)
                    {
                        // Stderr is logged in every case but never returned; callers get stdout
                        // only.
                        Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                 $"stdout: \"{outputOneLine}\", " +
                                 $"stderr: \"{stderr.ToString().Trim()}\", " +
                                 $"elapsed: {stopWatch.Elapsed.TotalMilliseconds}ms");
                    }
                    else
                    {
                        Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                 $"stderr: \"{stderr.ToString().Trim()}\", " +
                                 $"elapsed: {stopWatch.Elapsed.TotalMilliseconds}ms");
                    }
                    return output;
                }

                stopWatch.Stop();
                Log.Warn($"Process '{path} {args}' took longer ({stopWatch.Elapsed.TotalMilliseconds}ms) than the timeout of {timeout} milliseconds. Killing it.");
                try
                {
                    // Only this process is killed, not any children it started, and a failed kill
                    // is logged without being rethrown.
                    process.Kill();
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to kill process '{path}'. {e.Message}");
                }
                return null;
            }
        }
    }
