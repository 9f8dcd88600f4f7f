/*
 * Drives the client logic on a fixed tick. StartAsync loops until Shutdown cancels the token, and
 * each pass hands one timestamp first to setup processing and then to awaited session processing.
 * WaitForReady can run one setup pass on the thread pool before the loop starts.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;

namespace Shared.Client.Logic;

/// <summary>
/// Runs the logic loop: each tick processes the setup and then the sessions on one time, until
/// Shutdown. Ready once the stored setup has been loaded.
/// </summary>
public class BusinessLogic : IDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly TimeSpan _tick;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Lazy<Task> _ready;

    public BusinessLogic(SetupLogic setupLogic, SessionCollectionLogic sessionCollectionLogic, bool waitForReady, TimeSpan tick)
    {
        _setupLogic = setupLogic;
        _sessionCollectionLogic = sessionCollectionLogic;
        _tick = tick;
        // Because of Lazy, the first WaitForReady call starts the pass and later calls get the
        // same task. With waitForReady false the task is already complete.
        _ready = new Lazy<Task>(() => waitForReady
            ? Task.Run(() => _setupLogic.Process(Time.GetTimeInSecondsSinceStart()))
            : Task.CompletedTask);
    }

    public Task WaitForReady() => _ready.Value;

    public async Task StartAsync()
    {
        Log.Info("Business logic started");
        while (!_shutdown.IsCancellationRequested)
        {
            var now = Time.GetTimeInSecondsSinceStart();
            try
            {
                _setupLogic.Process(now);
                await _sessionCollectionLogic.ProcessAsync(now);
            }
            catch (Exception e)
            {
                Log.Error($"Logic tick failed: {e}");
            }

            try
            {
                // Shutdown cancels this delay, so the loop ends at once rather than after a full
                // tick. The cancellation exception is swallowed and the while condition then
                // exits.
                await Task.Delay(_tick, _shutdown.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
        Log.Info("Business logic stopped");
    }

    public void Shutdown()
    {
        _shutdown.Cancel();
    }

    public void Dispose()
    {
        _sessionCollectionLogic.Dispose();
    }
}
