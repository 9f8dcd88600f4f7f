/*
 * Forwards the setting contracts to the status provider, one value per contract, with no checks of
 * their own. The system-information class passes several fields in one call. The approval class
 * waits on the setup logic's returned task instead of returning at once. A repeated contract just
 * applies the same value again.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogicBase<SetAutoStartContract>(contract)
{
    /// <summary>
    /// Each of these setters hands the contract's single field straight to the matching
    /// status-provider setter.
    /// </summary>
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetAutoStart(Contract.AutoStart);
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogicBase<SetAutoSamlContract>(contract)
{
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetAutoSaml(Contract.AutoSaml);
}

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogicBase<SetKeepCredentialsContract>(contract)
{
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetKeepCredentials(Contract.KeepCredentials);
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogicBase<SetPinCachingContract>(contract)
{
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetPinCaching(Contract.PinCaching);
}

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogicBase<SetLocaleContract>(contract)
{
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetLocale(Contract.Locale);
}

/// <summary>
/// The browser's version stands for the version of the system the web client runs on.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogicBase<SetSystemInformationContract>(contract)
{
    /// <summary>
    /// A null Browser makes both the version argument and the browser argument null; the other
    /// fields pass as they arrived.
    /// </summary>
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetSystemInformation(
        Contract.Locale, Contract.Os, Contract.Browser?.Version, Contract.DeviceId, Contract.Browser, Contract.Host);
}

/// <summary>
/// The user gave the approval that the setup waits for; answers once the setup has taken it.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogicBase<VerifyUserApprovalContract>(contract)
{
    /// <summary>
    /// The contract has no fields, so its arrival alone is the approval.
    /// </summary>
    public override void Execute(StatusProvider statusProvider) => statusProvider.SetupLogic.AcceptUserApprovalAsync().GetResult();
}
