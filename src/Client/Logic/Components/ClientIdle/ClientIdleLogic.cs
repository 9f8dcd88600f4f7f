using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Logs out every connected session whose network has been idle for longer than the limit; a
/// limit of zero turns this off.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    private readonly uint _idleTimeoutSeconds;

    public ClientIdleLogic(uint idleTimeoutSeconds)
    {
        _idleTimeoutSeconds = idleTimeoutSeconds;
    }

    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessions)
    {
        if (_idleTimeoutSeconds == 0)
        {
            return Task.CompletedTask;
        }

        foreach (ISessionLogic session in sessions.Where(s => s.ConnectionStatus.IsConnected() && s.NetworkIdleSeconds >= _idleTimeoutSeconds))
        {
            Log.Info($"Logging out {session.Profile.ToLogString()} after {session.NetworkIdleSeconds} seconds without traffic.");
            session.Logout(false, new ErrorMessage(DisplayMessages.IdleTimeout));
        }

        return Task.CompletedTask;
    }
}
