/*
 * Base for login handlers. Each instance owns one ILoginAction, publishes it through the action
 * center, and reports the outcome through a TaskCompletionSource. A caller starts with StartAsync
 * or AutoLoginAsync and awaits a LoginHandlerResult. A NeedsProcessing result means it should call
 * ProcessAsync, which replaces the completion source and runs the subclass's HandleInputAsync.
 * Finish ends the cycle: it unhooks the action events, runs CleanUp, removes the request and
 * completes the current task. Subclasses supply the abstract hooks and call RequestNewInput,
 * RequireProcessing and Finish.
 */
using Shared.Extensions;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable
        where T : class, ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;
        private readonly T _consumerLoginAction;
        /// <summary>
        /// Replaced by ProcessAsync. Because results are set with TrySetResult, the first result on
        /// each source wins.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;
        /// <summary>
        /// While true, RequestNewInput drops every request that is not authenticating.
        /// </summary>
        protected bool AutoLoginOngoing;

        protected LoginHandler(IActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
            _consumerLoginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// The action events are not subscribed here, so only the direct HandleInputAsync call
        /// drives the login. Success means the task completed with any state other than
        /// NeedsProcessing.
        /// </summary>
        public async Task<(bool success, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin)
        {
            LoginHandlerResult loginResult = null;
            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return (false, loginResult);
            }
            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
            RequestNewInput(_consumerLoginAction, true);
            await HandleInputAsync(_consumerLoginAction);
            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

            // Example: HandleInputAsync starts a browser flow and returns without Finish; the task
            // stays pending, so the result is (false, Login with the action's error).
            if (!_taskSource.Task.IsCompleted)
            {
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
                return (false, loginResult);
            }

            try
            {
                loginResult = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{loginResult.LoginState}'");
                return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
            }
            catch (TaskCanceledException)
            {
                // In this case the returned result is null.
                return (false, loginResult);
            }
        }

        public Task<LoginHandlerResult> StartAsync()
        {
            DefaultActionData(_consumerLoginAction);
            // Finish unsubscribes both handlers.
            _consumerLoginAction.OnUserInput += HandleInputLoginAction;
            _consumerLoginAction.OnCancel += HandleCancelLoginAction;
            RequestNewInput(_consumerLoginAction, false);
            // Cleared after the request has been issued, so later requests carry no logout
            // message.
            _consumerLoginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            Log.Info($"User input required for '{GetType().Name}'.");
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_consumerLoginAction);
            // The new source is created before HandleInputAsync runs, so any Finish or
            // RequireProcessing during the call completes this source.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();

            await HandleInputAsync(_consumerLoginAction);
            return await _taskSource.Task;
        }

        private void HandleInputLoginAction()
        {
            // GoToLogin bypasses the subclass and finishes with Login.
            if (_consumerLoginAction.GoToLogin)
            {
                Finish(LoginState.Login);
                return;
            }
            Log.Debug("Process new action data");
            RequestNewInput(_consumerLoginAction, true);
            RequireProcessing();
        }

        protected void RequireProcessing()
        {
            // Has no effect if the current source is already completed, for example after Finish.
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleCancelLoginAction()
        {
            Log.Debug("Process cancel for action");
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);

        protected abstract Task HandleInputAsync(T action);

        protected abstract void HandleCancel(T action);

        protected abstract void DefaultActionData(T action);

        protected abstract void RemoveErrorMessages(T action);

        public virtual void Dispose()
        {
            // If the task has already completed, its earlier result stays.
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        /// <summary>
        /// Unhooks the events before CleanUp and removing the request; the result is set last.
        /// </summary>
        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            _consumerLoginAction.OnUserInput -= HandleInputLoginAction;
            _consumerLoginAction.OnCancel -= HandleCancelLoginAction;
            CleanUp(_consumerLoginAction);
            ActionCenter.RemoveRequest(_consumerLoginAction);
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action)
        {
        }

        protected void RequestNewInput(T action, bool authenticating = false)
        {
            // During auto-login, only authenticating requests reach the action center.
            if (AutoLoginOngoing && !authenticating)
            {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");
            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            // The base clears ErrorMessage; subclasses reset any further fields.
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }

    /// <summary>
    /// Immutable result; ErrorMessage is null unless a caller passes one.
    /// </summary>
    public class LoginHandlerResult
    {
        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }
        public LoginState LoginState { get; }
        public ErrorMessage ErrorMessage { get; }
    }
}
