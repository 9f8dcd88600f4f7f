/*
 * Answers the user actions the status provider has pending, each one named by the contract's Id.
 * Two generic bases do the work. ActivateContractLogic finds the action of the wanted type, lets
 * Fill copy the UI's answer into it and activates it. DeactivateContractLogic declines whatever
 * action has that id. The many small classes only bind a contract type to an action type and,
 * where needed, override Fill. The last few handle the message of the day, app triggers and a
 * state push.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Accepts the pending user action named by the contract's id, after filling in the UI's answer.
/// </summary>
public class ActivateContractLogic<TContract, TAction>(TContract contract) : ContractLogicBase<TContract>(contract)
    where TContract : RespondGenericContract
    where TAction : class, IUserAction
{
    public override void Execute(StatusProvider statusProvider)
    {
        var action = Pending<TAction>(statusProvider, Contract.Id);
        // If no action is found, Execute ends here with nothing done and no error set.
        if (action == null)
        {
            return;
        }
        // Fill runs first so the answer is already on the action when Activate acts on it.
        Fill(action);
        action.Activate();
    }

    /// <summary>
    /// Empty by default, so classes that only confirm, such as the message and back responses,
    /// activate without adding anything.
    /// </summary>
    protected virtual void Fill(TAction action)
    {
    }
}

/// <summary>
/// Declines the pending user action named by the contract's id; an unsupported one leaves the list.
/// </summary>
public class DeactivateContractLogic<TContract>(TContract contract) : ContractLogicBase<TContract>(contract)
    where TContract : RespondGenericContract
{
    public override void Execute(StatusProvider statusProvider)
    {
        // The lookup uses IUserAction, so a pending action of any kind with this id can be
        // declined; an unknown id does nothing.
        if (Pending<IUserAction>(statusProvider, Contract.Id) != null)
        {
            // The action is declined by id through the ActionCenter, not on the object that was
            // found.
            statusProvider.ActionCenter.DeactivateAction(Contract.Id);
        }
    }
}

/// <summary>
/// Bound to IUserAction, so whatever action carries the id is activated or declined.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract)
    : ActivateContractLogic<UserActionContract, IUserAction>(contract);

public class DeactivateActionContractLogic(UserActionContract contract)
    : DeactivateContractLogic<UserActionContract>(contract);

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract)
    : DeactivateContractLogic<RespondGenericContract>(contract);

public class RespondMessageContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, DisplayMessageAction>(contract);

/// <summary>
/// Back and the fallback reconnect also activate any action with the id, with nothing filled in.
/// </summary>
public class RespondUserActionBackLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, IUserAction>(contract);

public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, ProfileConfigurationUpdateAction>(contract);

public class RespondReconnectFallbackProfile(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, IUserAction>(contract);

public class RespondCancelReconnectFallbackProfile(RespondGenericContract contract)
    : DeactivateContractLogic<RespondGenericContract>(contract);

public class RespondClientUpdateContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, NewClientUpdateAction>(contract)
{
    /// <summary>
    /// IsDownloading is set before Activate, so activation sees the update as downloading.
    /// </summary>
    protected override void Fill(NewClientUpdateAction action) => action.IsDownloading = true;
}

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract)
    : ActivateContractLogic<RespondCredentialsContract, EnterPasswordCredentialsAction>(contract)
{
    /// <summary>
    /// The password stays a plain string here and is copied straight from the contract.
    /// </summary>
    protected override void Fill(EnterPasswordCredentialsAction action) => action.Password = Contract.Password;
}

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, EnterPasswordCertificateAction>(contract);

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract)
    : ActivateContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>(contract)
{
    /// <summary>
    /// The certificate-PIN variant fills Pin; the plain certificate and external variants confirm
    /// with nothing filled in.
    /// </summary>
    protected override void Fill(EnterPasswordCertificatePinAction action) => action.Pin = Contract.Pin;
}

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, EnterPasswordExternalAction>(contract);

public class RespondReasonContractLogic(RespondReasonContract contract)
    : ActivateContractLogic<RespondReasonContract, ReasonAction>(contract)
{
    protected override void Fill(ReasonAction action) => action.Reason = Contract.Reason;
}

/// <summary>
/// RenewAction is answered by four classes that differ only in what they fill: a password, a PIN,
/// or nothing for the certificate and external kinds.
/// </summary>
public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract)
    : ActivateContractLogic<RespondCredentialsContract, RenewAction>(contract)
{
    protected override void Fill(RenewAction action) => action.Password = Contract.Password;
}

public class RespondRenewCertificateContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, RenewAction>(contract);

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract)
    : ActivateContractLogic<RespondCertificatePinContract, RenewAction>(contract)
{
    protected override void Fill(RenewAction action) => action.Pin = Contract.Pin;
}

public class RespondRenewExternalContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, RenewAction>(contract);

/// <summary>
/// OtpAction is shared in the same way: a code goes into Otp, or a FIDO2 flag, a FIDO2 PIN or a
/// waiting-for-push flag is set.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract)
    : ActivateContractLogic<RespondMfaContract, OtpAction>(contract)
{
    protected override void Fill(OtpAction action) => action.Otp = Contract.Pin;
}

public class RespondMfaFido2ContractLogic(RespondGenericContract contract)
    : ActivateContractLogic<RespondGenericContract, OtpAction>(contract)
{
    protected override void Fill(OtpAction action) => action.FIDO2 = true;
}

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract)
    : ActivateContractLogic<RespondMfaContract, OtpAction>(contract)
{
    protected override void Fill(OtpAction action) => action.Fido2Pin = Contract.Pin;
}

/// <summary>
/// Unlike the other MFA responses, this one takes a UserActionContract, but it still reads only Id.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract)
    : ActivateContractLogic<UserActionContract, OtpAction>(contract)
{
    protected override void Fill(OtpAction action) => action.WaitingPush = true;
}

/// <summary>
/// Confirms the message of the day; the UI hides a confirmed message.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogicBase<MessageOfTheDayContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // Only a pending MessageOfTheDayAction with this id is confirmed, and hideMessage is
        // always passed as true.
        if (Pending<MessageOfTheDayAction>(statusProvider, Contract.Id) != null)
        {
            statusProvider.ActionCenter.ConfirmMessageOfTheDay(Contract.Id, hideMessage: true);
        }
    }
}

public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogicBase<AppTriggeredContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // AppTriggered and AppCancelled need a session but do not look the id up among the pending
        // actions; the id goes straight to the ActionCenter.
        if (statusProvider.ActionCenter == null)
        {
            Contract.Error = "No session";
            return;
        }
        statusProvider.ActionCenter.AppTriggered(Contract.Id);
    }
}

public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogicBase<AppCancelledContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        if (statusProvider.ActionCenter == null)
        {
            Contract.Error = "No session";
            return;
        }
        statusProvider.ActionCenter.AppCancelled(Contract.Id);
    }
}

/// <summary>
/// The entitlements travel with the state, which this pushes at once.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        statusProvider.SendCurrentState();
    }
}
