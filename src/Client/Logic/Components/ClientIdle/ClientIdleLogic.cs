using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Logs out every connected session whose network has been idle for longer than the inactivity
/// limit that its controller set at authentication, where the controller turned that limit on.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessions)
    {
        foreach (ISessionLogic session in sessions.Where(s => s.ConnectionStatus.IsConnected() &&
                     s.AuthenticationData is { NetworkInactivityTimeoutEnabled: true, InactivityTimeoutMinutes: { } minutes } &&
                     s.NetworkIdleSeconds > minutes * 60))
        {
            Log.Info($"Logging out {session.Profile.ToLogString()} after {session.NetworkIdleSeconds} seconds without traffic.");
            session.Logout(false, new ErrorMessage(DisplayMessages.IdleTimeout));
        }

        return Task.CompletedTask;
    }
}
