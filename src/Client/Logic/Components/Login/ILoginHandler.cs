/*
 * The steps a session drives a login through: trying to sign in without the user, starting a
 * prompt (optionally with errors), and processing further rounds.
 */
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

public interface ILoginHandler : IDisposable
{
    Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
