/*
 * Callback signatures exchanged with the action center: app shortcuts, triggers and cancellations,
 * web and SAML links, state requests, auto-login cancellation, message-of-the-day confirmation,
 * processing done and action state changes.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool validShortcut);

    public delegate void PendingConsumerActionsUpdatedDelegate();

    public delegate void AppTriggeredDelegate(string id);

    public delegate void AppCancelledDelegate(string id);

    public delegate void WeblinkActivatedDelegate(string url);

    public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);

    public delegate void SendCurrentStateDelegate();

    public delegate void AutoLoginCancelledDelegate();

    public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);

    public delegate void ProcessingDoneDelegate();

    public delegate void StateChangeDelegate(ActionState state);
}
