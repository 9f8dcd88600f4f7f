/*
 * Base for actions that are busy while a submit is being handled. Processing is set on submit, is
 * cleared when the action becomes Activated or Deactivated, and raises OnProcessingDone each time
 * it is set to false.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary> Provider action base </summary>
public abstract class ProcessingAction : Action, IProcessingAction
{
    public event ProcessingDoneDelegate OnProcessingDone;

    private bool _processing;
    public bool Processing
    {
        get => _processing;
        set
        {
            _processing = value;
            // Fires on every assignment of false, even if Processing was already false.
            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }

    protected ProcessingAction()
    {
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.Activated or ActionState.Deactivated)
        {
            Processing = false;
        }
    }

    protected void SubmitWithProcessing()
    {
        // Set before Submit, so a state change that Submit causes can clear it again.
        Processing = true;
        Submit();
    }
}
