/*
 * Keeps the client's list of pending actions and relays user decisions about them as events.
 * Session code calls RequestNewInput to add an action and wait for input, and RemoveRequest to
 * drop it together with every action that shares one of its group ids. UI calls such as
 * ActivateAction, DeactivateAction, AppCancelled and ConfirmMessageOfTheDay find a user action by
 * id and change its state. Changes to the list raise OnPendingConsumerActionsUpdated, and state
 * changes raise OnSendCurrentState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        /// <summary>
        /// Holds every pending action; user actions in it are found by their Id through
        /// GetUserActionFromId.
        /// </summary>
        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;
        private AppShortcutStore _appShortcutStore;

        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            // Replacing the store pushes the current state at once, so listeners see the new
            // shortcuts without another call.
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }

        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCancelledDelegate OnAppCancelled;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event SamlLinkDelegate OnSendSamlLink;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
        public event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            // Weblinks that the shortcut handler recognises go out through OnSendWeblink, the same
            // as links sent from the UI.
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        public void CleanUp()
        {
            // Walks a copy of the list, so stopping an OTP task cannot change the list while the
            // loop runs.
            foreach (var action in _actions.ToList())
            {
                if (action is OtpAction otpAction) otpAction.StopTask();
            }
            _actions.Clear();
            _appShortcutStore.Clear();
            // Listeners are told the list is now empty; OnSendCurrentState is not raised here.
            NotifyOnPendingConsumerActionsUpdated();
        }

        // IAppLauncher

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            var validShortcut = _shortcutHandler.HandleUrl(uri);
            // The handler's result is passed on, so subscribers learn whether the URL was a valid
            // shortcut.
            OnAppShortcutLaunched?.Invoke(uri, source, validShortcut);
        }

        // IActionCenter

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCancelled(string id)
        {
            // The event fires before the lookup, so subscribers hear of the cancel even when no
            // action has this id.
            OnAppCancelled?.Invoke(id);

            var userAction = GetUserActionFromId(id);

            if (userAction == null)
            {
                return;
            }

            userAction.Deactivate();

            // Only dismissable actions leave the list on cancel; the others stay, deactivated.
            if (userAction.Dismissable)
            {
                RemoveRequest(userAction);
            }

            SendCurrentState();
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }


        // IActionCenterSession

        public void ActivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);

            if (userAction == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }

            userAction.Activate();
        }

        public void DeactivateAction(string id)
        {
            var userAction = GetUserActionFromId(id);

            if (userAction == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            userAction.Deactivate();

            // A declined action leaves the list only when it is not supported; supported ones
            // stay, deactivated.
            if (userAction.NotSupported)
            {
                RemoveRequest(userAction);
            }

            SendCurrentState();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            // Returns the first user action with a matching Id, or null when there is none.
            return _actions.Where(action => action is IUserAction)
                .Cast<IUserAction>()
                .FirstOrDefault(ua => ua.Id == id);
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            // Returns a copy, so callers can change the result without changing the pending list.
            return new List<IAction>(_actions);
        }

        public void RequestNewInput(IAction action)
        {
            // An action already in the list is not added again, but it is still asked for input
            // and listeners are still notified.
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Log.Debug($"Request new input for '{action.PrintClassName()}'");

            action.WaitForUserInput();

            NotifyActionUpdated(action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var verbose = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {verbose}");    
            }


            // Ends early, without Finish or notification, when the action is not in the list.
            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            try
            {
                var relatedActions = new List<IAction>();

                // Collects every action that shares any group id with this one. Example: removing
                // an action with groups [A] also removes the actions in [A] and [A, B], but not
                // one in [B] only.
                foreach (var groupId in action.GroupIds)
                {
                    relatedActions.AddRange(_actions
                        .Where(a => a.GroupIds.Contains(groupId))
                        .Distinct());
                }

                foreach (var relatedAction in relatedActions)
                {
                    _actions.Remove(relatedAction);
                }

                // Removes the action itself too, since an action without group ids gathers nothing
                // above.
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed.");
                return; // If action was already removed.
            }

            // Finish runs only after a removal that did not throw.
            action.Finish();

            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private void AddAction(IAction action)
        {
            // A grouped user action whose Id is already listed is merged into the existing one.
            // Example: existing groups [A] and incoming [A, B] leave one action with [A, B].
            if (action is IUserAction userAction && userAction.GroupIds.Count > 0)
            {
                var existingAction = GetUserActionFromId(userAction.Id);

                if (existingAction != null)
                {
                    // don't add duplicate & merge the groups
                    userAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                        {
                            existingAction.GroupIds.Add(e);
                        }
                    });
                    return;
                }
            }

            // Earlier update actions are removed, so at most one NewClientUpdateAction is in the
            // list at a time.
            if (action is NewClientUpdateAction)
            {
                var existingActions = _actions.FindAll(a => a is NewClientUpdateAction);

                foreach (var existingAction in existingActions)
                {
                    _actions.Remove(existingAction);
                }
            }


            _actions.Add(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            // Ungrouped actions are matched with List.Contains.
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }

            var existingAction = _actions.Find(a => a.Equals(action));

            if (existingAction == null)
            {
                return false;
            }

            // Grouped actions also need their GroupIds to compare equal through Equals; otherwise
            // the action counts as new.
            return action.GroupIds.Equals(existingAction.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CancelAutoLogin()
        {
            // Clears the auto-login and processing flags on every login action before listeners
            // hear of the cancel.
            foreach (var action in _actions.ToList())
            {
                if (action is AuthenticationLoginAction authenticationLoginAction)
                {
                    authenticationLoginAction.AutoLoginOngoing = false;
                    authenticationLoginAction.Processing = false;
                }
            }

            OnAutoLoginCancelled?.Invoke();
        }

        public void ConfirmMessageOfTheDay(string id, bool hideMessage)
        {
            // Does nothing unless the id belongs to a message-of-the-day action.
            if (GetUserActionFromId(id) is MessageOfTheDayAction action)
            {
                RemoveRequest(action);

                if (hideMessage)
                {
                    // The event is raised only when the user asked to hide the message; otherwise
                    // the action is just removed.
                    OnMessageOfTheDayConfirmed?.Invoke(action.Collective, action.Message);
                }
            }
        }

        private void NotifyActionUpdated(IAction action)
        {
            // A null action triggers no notification.
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}
