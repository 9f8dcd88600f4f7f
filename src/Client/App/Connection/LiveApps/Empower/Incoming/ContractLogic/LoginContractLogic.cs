/*
 * Turns incoming login contracts into answers on the pending login action. Each concrete class
 * binds a contract type to the kind of LoginAction it answers and only writes fields in Fill. The
 * shared Execute finds the pending action of that kind, lets Fill set it and then submits it. The
 * cancel, auto-login and error-clearing classes work on the status provider directly and submit
 * nothing.
 */
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers the pending login step of the given kind and submits it.
/// </summary>
public abstract class SubmitLoginContractLogic<TContract, TAction>(TContract contract) : ContractLogicBase<TContract>(contract)
    where TContract : Contract
    where TAction : LoginAction
{
    /// <summary>
    /// Fill always runs before SubmitWithLinks, so the submitted action already carries the answer,
    /// and subclasses never submit themselves.
    /// </summary>
    public override void Execute(StatusProvider statusProvider)
    {
        var action = Pending<TAction>(statusProvider);
        // With no pending action of this kind it returns quietly and leaves Contract.Error unset,
        // so a late or repeated contract does nothing.
        if (action == null)
        {
            return;
        }
        Fill(action, statusProvider);
        action.SubmitWithLinks();
    }

    protected abstract void Fill(TAction action, StatusProvider statusProvider);
}

/// <summary>
/// The password is kept as secure bytes from here on; the process key is not needed for that.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey)
    : SubmitLoginContractLogic<LoginCredentialsContract, CredentialsLoginAction>(contract)
{
    protected override void Fill(CredentialsLoginAction action, StatusProvider statusProvider)
    {
        action.Username = Contract.Username;
        action.Password = new SecureBytes(Contract.Password);
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
    }
}

public class LoginSamlContractLogic(LoginSamlContract contract)
    : SubmitLoginContractLogic<LoginSamlContract, ExternalLoginAction>(contract)
{
    protected override void Fill(ExternalLoginAction action, StatusProvider statusProvider)
    {
        action.SwitchUser = Contract.SwitchUser;
        action.LiveAppInstance = Contract.LiveAppInstance;
    }
}

public class LoginCertificateContractLogic(LoginCertificateContract contract)
    : SubmitLoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider)
    {
        action.SetCertificateThumbprint(Contract.Thumbprint);
        // Pin caching is taken from the app settings, not from the contract, so the login request
        // cannot change it.
        action.UsePinCaching = statusProvider.AppSettings.PinCaching;
    }
}

public class LoginCertificatePinContractLogic(LoginCertificateContract contract)
    : SubmitLoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider)
    {
        // A cancel wins over any PIN in the same contract: SetCancelPin is called, and the return
        // skips reading Pin.
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
            return;
        }
        // NetworkCredential is used here only to turn the string PIN into a SecureString; the
        // empty user name plays no part.
        action.Pin = new NetworkCredential("", Contract.Pin).SecurePassword;
    }
}

public class LoginCertificateRefreshLogic(LoginCertificateContract contract)
    : SubmitLoginContractLogic<LoginCertificateContract, CertificateLoginAction>(contract)
{
    /// <summary>
    /// The contract only selects this class; Fill reads none of its fields and just asks the action
    /// to refresh.
    /// </summary>
    protected override void Fill(CertificateLoginAction action, StatusProvider statusProvider) => action.Refresh = true;
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract)
    : SubmitLoginContractLogic<LoginMfaCodeContract, OnBoardingOtpAction>(contract)
{
    /// <summary>
    /// The code class and the FIDO2 PIN class share LoginMfaCodeContract; they differ only in
    /// whether its Pin goes into Otp or into Fido2Pin.
    /// </summary>
    protected override void Fill(OnBoardingOtpAction action, StatusProvider statusProvider) => action.Otp = Contract.Pin;
}

public class LoginMfaFido2ContractLogic(EmptyContract contract)
    : SubmitLoginContractLogic<EmptyContract, OnBoardingOtpAction>(contract)
{
    protected override void Fill(OnBoardingOtpAction action, StatusProvider statusProvider) => action.FIDO2 = true;
}

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract)
    : SubmitLoginContractLogic<LoginMfaCodeContract, OnBoardingOtpAction>(contract)
{
    protected override void Fill(OnBoardingOtpAction action, StatusProvider statusProvider) => action.Fido2Pin = Contract.Pin;
}

public class LoginMfaPushContractLogic(EmptyContract contract)
    : SubmitLoginContractLogic<EmptyContract, OnBoardingOtpAction>(contract)
{
    protected override void Fill(OnBoardingOtpAction action, StatusProvider statusProvider) => action.WaitingPush = true;
}

/// <summary>
/// Cancels the pending login; its handler ends the attempt.
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // With no pending login, the null-conditional skips the call and no error is set.
        Pending<LoginAction>(statusProvider)?.Cancel();
    }
}

public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogicBase<EmptyContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // An absent ActionCenter means there is no session, so the contract's error is set and
        // nothing is thrown.
        if (statusProvider.ActionCenter == null)
        {
            Contract.Error = "No session";
            return;
        }
        statusProvider.ActionCenter.CancelAutoLogin();
    }
}

/// <summary>
/// Clears the errors that the pending login steps show.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogicBase<RespondGenericContract>(contract)
{
    public override void Execute(StatusProvider statusProvider)
    {
        // Every pending login action is cleared, not just the latest, and both its shown error and
        // its logout error are removed.
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<LoginAction>())
        {
            action.RemoveErrorMessage();
            action.LogoutErrorMessage = null;
        }
        // The state is pushed once after the loop, so the UI gets all the cleared errors in one
        // update.
        statusProvider.SendCurrentState();
    }
}
