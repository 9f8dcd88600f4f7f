/*
 * Runs real POSIX tools through the process helpers and checks their results. The tests cover
 * output and exit code capture, timeouts that must end the whole process tree, trimmed output, and
 * opening a URL through a throwaway shell script. Each test gets a fresh TempFolder, disposed
 * after it.
 */
namespace Shared.Tests.Utility;

using System.Diagnostics;
using Shared.Utility;
using Xunit;

public sealed class ProcessTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ExecuteShellAsyncCapturesOutputsAndExitCode()
    {
        // The shell line writes one word to each stream and exits with 3, so the tuple below
        // proves the streams are kept apart.
        var result = await ConsoleExecutor.ExecuteShellAsync("echo out; echo err >&2; exit 3");

        Assert.Equal(("out", "err", 3, false), (result.StandardOutput, result.StandardError, result.ExitCode, result.TimedOut));
        Assert.EndsWith("Process has exited with code 3", result.FullOutput);
        // A name inside the fresh folder can never exist, so starting it must throw.
        await Assert.ThrowsAnyAsync<Exception>(() => ConsoleExecutor.ExecuteAsync(Path.Combine(_temp.Path, "missing"), ""));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExecuteTimesOutAndKillsTheTree(bool shell)
    {
        var watch = Stopwatch.StartNew();
        // Through the shell, the sleeping child holds the pipes: only a tree kill ends the reads.
        var result = shell
            ? await ConsoleExecutor.ExecuteShellAsync("echo started; sleep 30; echo late", 300)
            : await ConsoleExecutor.ExecuteAsync("sleep", "30", 300);

        Assert.True(result.TimedOut);
        Assert.Null(result.ExitCode);
        // Only the shell run echoes before sleeping, and plain sleep writes nothing.
        Assert.Equal(shell ? "started" : "", result.StandardOutput);
        Assert.EndsWith("[Process timed out]", result.FullOutput);
        // Five seconds is far below the 30-second sleep, so passing proves the process was killed
        // at the timeout.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
    }

    [Fact]
    public void RunProcessAndGetOutputReturnsTrimmedOutputOrNullOnTimeout()
    {
        // The stderr "b" is left out and the trailing empty echo is trimmed, leaving "a\nb".
        Assert.Equal("a\nb", ProcessExecution.RunProcessAndGetOutput("sh", "-c \"echo a; echo b >&2; echo b; echo\""));
        // The supplied ProcessStartInfo is what runs, not the "ignored" file name.
        Assert.Equal("given", ProcessExecution.RunProcessAndGetOutput("ignored", "", new ProcessStartInfo("echo", "given"), onlyLogError: true));

        var watch = Stopwatch.StartNew();
        Assert.Null(ProcessExecution.RunProcessAndGetOutput("sleep", "30", timeout: 200));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
    }

    [Fact]
    public void OpenUrlStartsTheHandlerWithTheUrl()
    {
        var marker = Path.Combine(_temp.Path, "opened");
        // The script writes to a temp name and then renames it, so the poll never reads a
        // half-written marker.
        var handler = _temp.File("handler", $"#!/bin/sh\necho \"$@\" > '{marker}.tmp' && mv '{marker}.tmp' '{marker}'\n");
        File.SetUnixFileMode(handler, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.True(ProcessExecution.OpenUrl(handler, "https://127.0.0.1/enroll?x=1", "--new-window"));
        Assert.Equal("https://127.0.0.1/enroll?x=1 --new-window", WaitForMarker(marker));

        File.Delete(marker);
        // A path that is an executable is started directly by the shell-execute route.
        Assert.True(ProcessExecution.OpenUrl(handler));
        Assert.Equal("", WaitForMarker(marker));
    }

    private static string WaitForMarker(string marker)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 20 ms for up to ten seconds; if the marker never appears, ReadAllText throws
        // and fails the test.
        while (!File.Exists(marker) && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(20);
        }
        return File.ReadAllText(marker).Trim();
    }
}
