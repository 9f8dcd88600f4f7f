using Shared.Debug;
using Xunit;

namespace Shared.Tests.App;

[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection
{
}

/// <summary>
/// The program as its command starts it. It takes the process's log folder, so it runs alone.
/// </summary>
[Collection("Program")]
public class ProgramTests
{
    [Fact]
    public async Task QuitFromTheUiEndsTheProgram()
    {
        var logFolder = Log.LogFolder;
        var folder = Directory.CreateTempSubdirectory("app-quit").FullName;
        var port = AppRun.FreePort();
        var main = Task.Run(() => Client.App.Program.Main(["--data", folder, "--ui-port", port.ToString(), "--driver-port", AppRun.FreePort().ToString()]));
        using (var ui = await UiClient.ConnectAsync(port))
        {
            // The program may close the link before its answer goes out.
            await ui.CallAsync("quit").ContinueWith(_ => { });
        }

        Assert.Equal(0, await main.WaitAsync(TimeSpan.FromSeconds(20)));
        // The log folder goes back to what the other tests write to; a first one stays in use.
        if (logFolder != null)
        {
            Log.SetLogFolder(logFolder);
            Directory.Delete(folder, true);
        }
    }
}
