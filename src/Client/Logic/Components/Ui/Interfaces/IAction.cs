/*
 * Contracts for actions. All actions share state and group ids. User actions add an id, type and
 * message and can be activated or deactivated. Processing actions report through an event when
 * their processing is done.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IAction
    {
        List<string> GroupIds { get; }
        ErrorMessage ErrorMessage { get; set; }
        ActionState State { get; }
        void WaitForUserInput();
        void Finish();
    }

    public interface IUserAction : IAction
    {
        string Id { get; }
        string Type { get; }
        string Message { get; }
        bool Dismissable { get; }
        bool NotSupported { get; }
        void Activate();
        void Deactivate();
    }

    public interface IProcessingAction : IAction
    {
        bool Processing { get; set; }
        event ProcessingDoneDelegate OnProcessingDone;
    }
}
