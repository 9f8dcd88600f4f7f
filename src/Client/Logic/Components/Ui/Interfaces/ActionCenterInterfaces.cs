using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Entry points the GUI calls for app launches, link handling, auto-login cancellation and
    /// confirming the message of the day.
    /// </summary>
    public interface IActionCenter : IActionCenterSession, IActionCenterConsumer
    {
        AppShortcutStore AppShortcutStore { get; }

        List<IAction> GetPendingConsumerActions();

        void RequestNewInput(IAction action);

        void RemoveRequest(IAction action, bool silent = false);

        /// <summary>
        /// Called by <see cref="IGui"/> if app was triggered.
        /// </summary>
        /// <param name="id">The id.</param>
        void AppTriggered(string id);

        /// <summary>
        /// Called by <see cref="IGui"/> if app was canceled.
        /// </summary>
        /// <param name="id">The id.</param>
        void AppCancelled(string id);

        /// <summary>
        /// Called by <see cref="IGui"/> if we should handle a weblink.
        /// </summary>
        /// <param name="url">The URL to the weblink.</param>
        void SendWeblink(string url);

        /// <summary>
        /// Called by <see cref="IGui"/> if we should handle saml-link.
        /// </summary>
        /// <param name="url">The URL to the Saml link.</param>
        void SendSamlLink(string url, Guid? liveAppInstance);

        /// <summary>
        /// Called by <see cref="IGui"/> if we should cancel the AutoLoginAction.
        /// </summary>
        void CancelAutoLogin();

        /// <summary>
        /// Called by <see cref="IGui"/> when the message has been confirmed
        /// </summary>
        void ConfirmMessageOfTheDay(string id, bool hideMessage);
    }

    /// <summary>
    /// Entry points the GUI calls to accept or decline a pending input, and to look up a user
    /// action by id. The lookup returns null when the id is not pending.
    /// </summary>
    public interface IActionCenterSession
    {
        /// <summary>
        /// Called by <see cref="IGui"/> if user accepts the current input.
        /// </summary>
        /// <param name="id">The id.</param>
        void ActivateAction(string id);

        /// <summary>
        /// Called by <see cref="IGui"/> if user declines the current input.
        /// </summary>
        /// <param name="id">The id.</param>
        void DeactivateAction(string id);

        /// <summary>
        /// Gets the current user action.
        /// </summary>
        IUserAction GetUserActionFromId(string id);
    }

    /// <summary>
    /// Events the action center raises for whatever shows or processes pending actions. Subscribers
    /// are optional; each event is raised only if someone is attached.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        /// <summary>
        /// Should occur when the pending actions are updated.
        /// </summary>
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

        /// <summary>
        /// Should occur when a user accepted the current input.
        /// </summary>
        event AppTriggeredDelegate OnAppTriggered;

        /// <summary>
        /// Should occur when a user declined the current input.
        /// </summary>
        event AppCancelledDelegate OnAppCancelled;

        /// <summary>
        /// Should occur when we want to process a weblink.
        /// </summary>
        event WeblinkActivatedDelegate OnSendWeblink;

        /// <summary>
        /// Should occur when we want to handle a saml link.
        /// </summary>
        event SamlLinkDelegate OnSendSamlLink;

        /// <summary>
        /// Should occur when _useractions have been updated
        /// </summary>
        event SendCurrentStateDelegate OnSendCurrentState;

        /// <summary>
        /// Should occur when a user declines the AutoLoginAction.
        /// </summary>
        event AutoLoginCancelledDelegate OnAutoLoginCancelled;

        /// <summary>
        /// Should occur when a user confirms the message of the day and wants it hidden.
        /// </summary>
        event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;
    }
}
