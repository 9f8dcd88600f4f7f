/*
 * Parses paired command-line options, prepares the data folder and logging, and builds the logic
 * factory and the app. It then runs the app in the background and asks it, on every check
 * interval, to restart its service listener if needed. When RunUntilExit finishes it returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.App
{
    /// <summary>
    /// Starts the service: --data &lt;folder&gt; --ui-port &lt;port&gt; --driver-port &lt;port&gt;
    /// --client-type Desktop|Web --vpn-mode driver|proxy --proxy-port &lt;port&gt; --pac-port &lt;port&gt;
    /// --check-interval &lt;seconds&gt;.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Arguments are read as name/value pairs. A trailing name with no value is ignored,
            // and a repeated name keeps its last value. Leading dashes are stripped and lookups
            // ignore case, so "--Data" and "data" match.
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            string Option(string name, string fallback) => options.GetValueOrDefault(name, fallback);

            var dataFolder = Path.GetFullPath(Option("data", Path.Combine(Environment.CurrentDirectory, "data")));
            Directory.CreateDirectory(dataFolder);
            Log.SetLogFolder(Path.Combine(dataFolder, "logs"));
            App.RegisterAppExceptionHandler();

            // An unknown client-type or non-numeric port text throws here, before anything runs.
            // Any vpn-mode other than "proxy" selects driver mode.
            var logicFactory = new LogicFactory(new LogicOptions(dataFolder,
                Enum.Parse<ClientType>(Option("client-type", nameof(ClientType.Desktop)), ignoreCase: true),
                Option("vpn-mode", "driver").Equals("proxy", StringComparison.OrdinalIgnoreCase),
                int.Parse(Option("driver-port", "9200")),
                ushort.Parse(Option("proxy-port", "3128")),
                ushort.Parse(Option("pac-port", "3198"))));
            using var app = new App(logicFactory, new ServiceListenerFactory(logicFactory, int.Parse(Option("ui-port", "47000"))));

            var checkInterval = TimeSpan.FromSeconds(double.Parse(Option("check-interval", "30")));
            var run = Task.Run(app.RunUntilExit);
            // Each pass waits for whichever comes first: the app finishing, or one check interval
            // (30 seconds by default). The listener is checked only when the delay wins.
            while (await Task.WhenAny(run, Task.Delay(checkInterval)) != run)
            {
                await app.RestartServiceListenerIfNeededAsync();
            }
            await run;
            return 0;
        }
    }
}
